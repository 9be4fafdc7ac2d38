/*
 * Stores one lab result together with the patient, sample, instrument, reference and panic ranges
 * and auto-validation state it needs, plus the patient's earlier results of the test as a nested
 * list. Rows are found by the lab system's int ResultId, VisitId or SampleId rather than by the
 * Guid key.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace gardenor.lims.autovalidation.ResultData;

/// <summary>A result of the lab system as stored for auto-validation, matched to the lab system by ResultId.</summary>
public class ResultDataEntity : AuditedAggregateRoot<Guid>
{
    public string? Tenant { get; set; }
    public long VisitId { get; set; }
    public int SampleId { get; set; }
    public int ResultId { get; set; }
    public int TestId { get; set; }
    public string? TestName { get; set; }
    public int InstrumentId { get; set; }
    public string? InstrumentName { get; set; }
    public int SampleTypeId { get; set; }
    public int RangeFlagId { get; set; }
    public string? Result { get; set; }
    public string? TextResult { get; set; }
    public string? InstrumentFlags { get; set; }
    public long PatientId { get; set; }
    public int PatientAge { get; set; }
    public int PatientGenderId { get; set; }
    public int? PatientBloodTypeId { get; set; }
    public int PatientLocationId { get; set; }
    public DateTime? PatientDateOfBirth { get; set; }
    /// <summary>
    /// Starts empty, never null on a new entity; the rule visitor reads Count 0 as no history.
    /// </summary>
    public List<PreviousResult> PreviousResults { get; set; } = new();
    public DateTime? SampleCollectionTime { get; set; }
    public DateTime? SampleReceivedTime { get; set; }
    public int? QCStatusId { get; set; }
    public int TestStatusId { get; set; }
    public string? Comment { get; set; }
    public DateTime ResultDate { get; set; }
    /// <summary>
    /// Holds an AVStatusEnum value; the service writes it with a byte cast and compares it against
    /// int casts.
    /// </summary>
    public byte AVStatusId { get; set; }
    /// <summary>
    /// In the rule visitor, a null bound means no limit on that side, except for the normal check,
    /// which needs both bounds.
    /// </summary>
    public float? LowRange { get; set; }
    public float? HighRange { get; set; }
    public float? PanicLowRange { get; set; }
    public float? PanicHighRange { get; set; }
    public string? ValidationClarity { get; set; }
}

/// <summary>An earlier result of the same test for the patient.</summary>
public class PreviousResult
{
    public int ResultId { get; set; }
    public int TestStatusId { get; set; }
    public string? Result { get; set; }
    public string? TextResult { get; set; }
    public DateTime ResultDate { get; set; }
}
