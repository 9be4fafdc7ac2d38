/*
 * Declares the shapes of a test's link to an instrument: output with the test's name and codes,
 * create and update input, and a list filter. Output links compare by their instrument and test
 * pair, so a set or Distinct treats two links to the same pair as one.
 */
using Volo.Abp.Application.Dtos;

namespace gardenor.lims.autovalidation.TestInstrument;

/// <summary>A test-instrument link; two links are equal when they join the same instrument and test.</summary>
public class TestInstrumentDto
{
    public Guid InstrumentId { get; set; }
    public Guid TestId { get; set; }
    public int GlabTestId { get; set; }
    public string? TestName { get; set; }
    public string? TestHisCode { get; set; }
    public bool IsActive { get; set; }
    public bool? AVActive { get; set; }
    public bool? QCActive { get; set; }
    public string? FlagsCheck { get; set; }
    public float? LinearityMin { get; set; }
    public float? LinearityMax { get; set; }

    /// <summary>
    /// Other fields are ignored, so links that differ only in settings count as equal; GetHashCode
    /// uses the same pair so hashing agrees with equality.
    /// </summary>
    public override bool Equals(object? obj) => obj is TestInstrumentDto other && other.InstrumentId == InstrumentId && other.TestId == TestId;

    public override int GetHashCode() => HashCode.Combine(InstrumentId, TestId);
}

public class CreateTestInstrumentDto
{
    /// <summary>
    /// There is no InstrumentId field; the input names only the test.
    /// </summary>
    public Guid TestId { get; set; }
    public bool IsActive { get; set; }
    public bool? AVActive { get; set; }
    public bool? QCActive { get; set; }
    public string? FlagsCheck { get; set; }
    public float? LinearityMin { get; set; }
    public float? LinearityMax { get; set; }
}

public class UpdateTestInstrumentDto : CreateTestInstrumentDto
{
}

public class TestInstrumentGetListDto : PagedAndSortedResultRequestDto
{
    public Guid? instrumentId { get; set; }
    public Guid? TestId { get; set; }
    public bool? IsActive { get; set; }
    public bool? AVActive { get; set; }
}
