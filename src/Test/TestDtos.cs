/*
 * Declares the shapes of lab test definitions for the test service: output, create, update and
 * list filter. Its interface adds lookups by the lab system's int GlabTestId beside the Guid Id,
 * plus an autocomplete search.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using gardenor.lims.autovalidation.PagedResultToSelectTwo;

namespace gardenor.lims.autovalidation.Test;

public class TestDto : AuditedEntityDto<Guid>
{
    public int GlabTestId { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? HisCode { get; set; }
    public int SampleTypeId { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Nullable, so auto-validation can be unset as well as on or off.
    /// </summary>
    public bool? AVActive { get; set; }
    public bool IsCalculated { get; set; }
    public bool? DeltaCheckOverrideHistory { get; set; }
    public bool? DeltaCheckOverrideExistance { get; set; }
    public int? DeltaCheckDayCount { get; set; }
    public bool? DeltaCheckIsPercentage { get; set; }
    public float? DeltaCheckValue { get; set; }
}

public class CreateTestDto
{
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

/// <summary>
/// Carries every field of CreateTestDto and nothing more, so create and update take the same
/// fields.
/// </summary>
public class UpdateTestDto : CreateTestDto
{
}

public class TestGetListDto : PagedAndSortedResultRequestDto
{
    /// <summary>
    /// Lists, so one request can filter on several GlabTestId or SampleTypeId values.
    /// </summary>
    public List<int>? GlabTestId { get; set; }
    public List<int>? SampleTypeId { get; set; }
    public bool? IsCalculated { get; set; }
    public bool? IsActive { get; set; }
    public bool? AVActive { get; set; }
    public string? Name { get; set; }
}

public interface ITestAppService : ICrudAppService<TestDto, Guid, TestGetListDto, CreateTestDto, UpdateTestDto>
{
    Task<TestDto?> GetByGlabTestIdAsync(int glabTestId);
    Task<bool> IsGlabTestIdExistAsync(int glabTestId);
    Task<Guid?> GetIdByGlabTestIdAsync(int glabTestId);
    /// <summary>
    /// Looks the test up by its Guid Id and returns it in the update shape.
    /// </summary>
    Task<UpdateTestDto> GetUpdateTestDtoByIdAsync(Guid id);
    /// <summary>
    /// The items carry int keys rather than the Guid Id.
    /// </summary>
    Task<PagedResultSelectDto<SelectTwoDto<int>>> GetTestsForAutoComplete(string term);
}
