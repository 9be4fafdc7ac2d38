/*
 * Stores one lab test definition with its sample type, active and auto-validation switches, and
 * delta check settings whose nullable values let each setting stay unset.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace gardenor.lims.autovalidation.Test;

/// <summary>A lab test, known to the lab system by GlabTestId.</summary>
public class TestEntity : AuditedAggregateRoot<Guid>
{
    /// <summary>
    /// The lab system's int id, kept apart from the Guid key.
    /// </summary>
    public int GlabTestId { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? HisCode { get; set; }
    public int SampleTypeId { get; set; }
    public bool IsActive { get; set; }
    public bool? AVActive { get; set; }
    public bool IsCalculated { get; set; }
    public bool? DeltaCheckOverrideHistory { get; set; }
    public bool? DeltaCheckOverrideExistance { get; set; }
    public int? DeltaCheckDayCount { get; set; }
    public bool? DeltaCheckIsPercentage { get; set; }
    public float? DeltaCheckValue { get; set; }
}
