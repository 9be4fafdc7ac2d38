/*
 * Instrument aggregate root that owns its links to tests. The links are changed through the
 * instrument, and saving the instrument saves them.
 */
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.Domain.Entities.Auditing;

namespace gardenor.lims.autovalidation.Instrument;

/// <summary>An analyser, known to the lab system by GlabInstrumentId, with the tests it runs.</summary>
public class InstrumentEntity : AuditedAggregateRoot<Guid>
{
    public int GlabInstrumentId { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public string? Branch { get; set; }
    public bool? AVActive { get; set; }
    /// <summary>
    /// The setter is protected, so outside code changes the links only through the list's own
    /// methods or AddOrUpdateTestInstrumentCollection.
    /// </summary>
    public List<TestInstrumentEntity> TestInstrumentCollection { get; protected set; } = new();

    /// <summary>
    /// Parameterless constructor for EF Core materialisation.
    /// </summary>
    protected InstrumentEntity()
    {
    }

    public InstrumentEntity(Guid id, int glabInstrumentId, string name, bool isActive, string? branch, bool? avActive) : base(id)
    {
        GlabInstrumentId = glabInstrumentId;
        Name = name;
        IsActive = isActive;
        Branch = branch;
        AVActive = avActive;
    }

    /// <summary>Adds the links to tests not linked yet and updates the settings of the others, matched by test.</summary>
    public InstrumentEntity AddOrUpdateTestInstrumentCollection(IEnumerable<TestInstrumentEntity> testInstruments)
    {
        foreach (var testInstrument in testInstruments)
        {
            // Links are matched on TestId. If the input holds the same test twice, the second
            // entry updates the link the first one added.
            var existing = TestInstrumentCollection.FirstOrDefault(x => x.TestId == testInstrument.TestId);
            if (existing == null)
            {
                TestInstrumentCollection.Add(testInstrument.SetInstrumentId(Id));
                continue;
            }
            // The matched link keeps its keys, and only GlabTestId and the settings are copied.
            existing.GlabTestId = testInstrument.GlabTestId;
            existing.IsActive = testInstrument.IsActive;
            existing.AVActive = testInstrument.AVActive;
            existing.QCActive = testInstrument.QCActive;
            existing.FlagsCheck = testInstrument.FlagsCheck;
            existing.LinearityMin = testInstrument.LinearityMin;
            existing.LinearityMax = testInstrument.LinearityMax;
        }
        // Returns the instrument itself so the caller can pass it straight to an update.
        return this;
    }
}
