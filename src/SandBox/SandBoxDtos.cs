/*
 * Declares the data shapes of the sandbox, where copies of stored results are kept for trial runs
 * of rules. A sandbox row is created from a list of stored result keys rather than from field
 * values. Rows are listed and filtered through SandBoxGetListDto and take the same auto-validate,
 * stop, comment and rerun calls as live results. The service can also export the filtered rows as
 * stream content.
 */
using gardenor.lims.autovalidation.ResultData;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace gardenor.lims.autovalidation.SandBox;

public class SandBoxDto : AuditedEntityDto<Guid>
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
    public List<PreviousResultDto> PreviousResults { get; set; } = new();
    /// <summary>
    /// Not nullable here, unlike the collection and received times on ResultDataDto.
    /// </summary>
    public DateTime SampleCollectionTime { get; set; }
    public DateTime SampleReceivedTime { get; set; }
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

public class SandBoxPreviousResultDto : PreviousResultDto
{
}

/// <summary>The stored results to copy into the sandbox.</summary>
public class CreateUpdateSandBoxDto
{
    /// <summary>
    /// These are Guids, so they hold the stored rows' Id keys, not the lab system's int ResultId.
    /// </summary>
    public List<Guid> ResultIds { get; set; } = new();
}

public class SandBoxGetListDto : PagedAndSortedResultRequestDto
{
    public bool WithDetails { get; set; }
    /// <summary>
    /// Each filter is nullable, so leaving one unset is distinct from asking for zero.
    /// </summary>
    public long? VisitId { get; set; }
    public int? SampleId { get; set; }
    public int? ResultId { get; set; }
    /// <summary>
    /// An array, so one request can ask for several tests.
    /// </summary>
    public int[]? TestId { get; set; }
    public int? InstrumentId { get; set; }
    public int? SampleTypeId { get; set; }
    public int? RangeFlagId { get; set; }
    public long? PatientId { get; set; }
    public int? PatientGenderId { get; set; }
    public int? PatientBloodTypeId { get; set; }
    public int? PatientLocationId { get; set; }
    public int? QCStatusId { get; set; }
    public int? PatientAge { get; set; }
    public int? TestStatusId { get; set; }
    public int? AVStatusId { get; set; }
    public string? Result { get; set; }
    public string? TextResult { get; set; }
    public string? InstrumentFlags { get; set; }
    public string? Comment { get; set; }
}

public interface ISandBoxAppService : ICrudAppService<SandBoxDto, Guid, SandBoxGetListDto, CreateUpdateSandBoxDto>
{
    Task DeleteAllAsync();
    Task<SandBoxDto> AutoValidateAsync(int resultId);
    /// <summary>
    /// Unlike the live service, no defaults are given, so callers pass all three ids, with null
    /// where one is unused.
    /// </summary>
    Task<List<SandBoxDto>> StopAsync(string comment, long? visitId, int? sampleId, int? resultId);
    Task<SandBoxDto> AddCommentAsync(int resultId, string comment);
    Task<SandBoxDto> RerunAsync(int resultId);
    Task<List<SandBoxDto>> GetByVisitIdAsync(long visitId);
    /// <summary>
    /// Takes the same filter type as listing.
    /// </summary>
    Task<IRemoteStreamContent> ExportStainsDataExcelAsync(SandBoxGetListDto input);
}
