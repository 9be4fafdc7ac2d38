/*
 * Message types the lab system sends about tests, instruments, the links between them, and
 * results. Each one carries the tenant name through TenantEventArgs. Every edit message derives
 * from its add message and adds nothing, so any code that accepts an add message also accepts the
 * edit one; the instrument mapper relies on this. The test-instrument link messages build on the
 * delete message: its two external ids identify the link, and the add and edit messages add only
 * the active flag.
 */
using gardenor.lims.autovalidation.ResultData;

namespace gardenor.lims.autovalidation.av.EventArgs;

/// <summary>Messages of the lab system; each names the tenant it belongs to.</summary>
public abstract class TenantEventArgs
{
    /// <summary>
    /// Starts empty; RuleActionsAppService sets it to the current tenant name before it hands out
    /// an action, or to empty when that name is null.
    /// </summary>
    public string Tenant { get; set; } = "";
}

public class AddTestEventArgs : TenantEventArgs
{
    public int TestId { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public string? Description { get; set; }
    public string? HisCode { get; set; }
    public int SampleTypeId { get; set; }
    public bool? IsCalculated { get; set; }
}

public class EditTestEventArgs : AddTestEventArgs
{
}

public class DeleteTestEventArgs : TenantEventArgs
{
    public int TestId { get; set; }
}

public class AddInstrumentEventArgs : TenantEventArgs
{
    public int InstrumentId { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public string? Branch { get; set; }
}

public class EditInstrumentEventArgs : AddInstrumentEventArgs
{
}

public class DeleteInstrumentEventArgs : TenantEventArgs
{
    public int InstrumentId { get; set; }
}

public class DeleteTestInstrumentEventArgs : TenantEventArgs
{
    public int InstrumentId { get; set; }
    public int TestId { get; set; }
}

/// <summary>
/// Deriving from the delete message lets the add mapper reuse the delete mapper's id lookup and
/// then copy IsActive.
/// </summary>
public class AddTestInstrumentEventArgs : DeleteTestInstrumentEventArgs
{
    public bool IsActive { get; set; }
}

public class EditTestInstrumentEventArgs : AddTestInstrumentEventArgs
{
}

/// <summary>A result sent by the lab system, matched to a stored result by ResultId.</summary>
public class ResultDataEventArgs : TenantEventArgs
{
    public Guid EventId { get; set; }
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
    /// Starts as an empty list rather than null, so a new instance can be enumerated without a null
    /// check.
    /// </summary>
    public List<PreviousResultDto> PreviousResults { get; set; } = new();
    public DateTime? SampleCollectionTime { get; set; }
    public DateTime? SampleReceivedTime { get; set; }
    public int? QCStatusId { get; set; }
    public int TestStatusId { get; set; }
    public string? Comment { get; set; }
    public DateTime ResultDate { get; set; }
    public byte AVStatusId { get; set; }
    public float? LowRange { get; set; }
    public float? HighRange { get; set; }
    public float? PanicLowRange { get; set; }
    public float? PanicHighRange { get; set; }
}
