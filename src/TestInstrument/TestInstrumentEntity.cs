/*
 * Stores the link of a test to an instrument with its active, QC, flags and linearity settings. It
 * is keyed by the pair of ids through GetKeys rather than by a single id.
 */
using gardenor.lims.autovalidation.Test;
using Volo.Abp.Domain.Entities;

namespace gardenor.lims.autovalidation.TestInstrument;

/// <summary>The link of a test to an instrument, keyed by both ids, with its auto-validation settings.</summary>
public class TestInstrumentEntity : Entity
{
    public Guid InstrumentId { get; set; }
    public Guid TestId { get; set; }
    /// <summary>
    /// None of the constructors sets this value.
    /// </summary>
    public int GlabTestId { get; set; }
    public bool IsActive { get; set; }
    public bool? AVActive { get; set; }
    public bool? QCActive { get; set; }
    public string? FlagsCheck { get; set; }
    public float? LinearityMin { get; set; }
    public float? LinearityMax { get; set; }
    public TestEntity? Test { get; set; }

    /// <summary>
    /// Parameterless so the ORM can build rows from the database.
    /// </summary>
    protected TestInstrumentEntity()
    {
    }

    /// <summary>
    /// Leaves InstrumentId empty until SetInstrumentId is called; that method returns the entity,
    /// so calls can be chained.
    /// </summary>
    public TestInstrumentEntity(Guid testId)
    {
        TestId = testId;
    }

    public TestInstrumentEntity(Guid instrumentId, Guid testId)
    {
        InstrumentId = instrumentId;
        TestId = testId;
    }

    public TestInstrumentEntity SetInstrumentId(Guid instrumentId)
    {
        InstrumentId = instrumentId;
        return this;
    }

    public override object?[] GetKeys() => [InstrumentId, TestId];
}
