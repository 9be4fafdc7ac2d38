/*
 * Declares the shapes that stored lab results take through the application service: ResultDataDto
 * for output, CreateUpdateResultDataDto for input, and PreviousResultDto for the earlier results
 * nested in both. IResultDataAppService adds lookups by the lab system's int ids to the standard
 * CRUD surface, whose key is the Guid Id. It also adds the auto-validate, stop, comment and rerun
 * calls. The DTOs mirror ResultDataEntity field for field, except that the input type lacks
 * ValidationClarity.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace gardenor.lims.autovalidation.ResultData;

/// <summary>
/// Output form of a stored result; its Guid Id is the CRUD key, separate from the int ResultId the
/// lab system uses.
/// </summary>
public class ResultDataDto : AuditedEntityDto<Guid>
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
    /// Starts as an empty list, so a result with no history gives Count 0 rather than null.
    /// </summary>
    public List<PreviousResultDto> PreviousResults { get; set; } = new();
    public DateTime? SampleCollectionTime { get; set; }
    public DateTime? SampleReceivedTime { get; set; }
    public int? QCStatusId { get; set; }
    public int TestStatusId { get; set; }
    public string? Comment { get; set; }
    public DateTime ResultDate { get; set; }
    /// <summary>
    /// Kept as byte to match the entity; the service compares it against AVStatusEnum values cast
    /// to int.
    /// </summary>
    public byte AVStatusId { get; set; }
    public float? LowRange { get; set; }
    public float? HighRange { get; set; }
    public float? PanicLowRange { get; set; }
    public float? PanicHighRange { get; set; }
    /// <summary>
    /// Exists on output and on the entity only; the input type has no such property.
    /// </summary>
    public string? ValidationClarity { get; set; }
}

/// <summary>
/// One type serves both create and update, so both take the same set of fields.
/// </summary>
public class CreateUpdateResultDataDto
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

/// <summary>A result as received from the lab system before it is stored.</summary>
public class ReceiveResultDataDto : CreateUpdateResultDataDto
{
}

/// <summary>
/// One earlier result nested inside a result; it has no test name or ranges of its own.
/// </summary>
public class PreviousResultDto
{
    public int ResultId { get; set; }
    public int TestStatusId { get; set; }
    public string? Result { get; set; }
    public string? TextResult { get; set; }
    public DateTime ResultDate { get; set; }
}

/// <summary>
/// CRUD calls are keyed by the Guid Id, while the added methods take the lab system's ResultId,
/// VisitId or SampleId.
/// </summary>
public interface IResultDataAppService : ICrudAppService<ResultDataDto, Guid, PagedAndSortedResultRequestDto, CreateUpdateResultDataDto>
{
    Task<Guid?> GetIdByResultIdAsync(int resultId);
    Task<ResultDataDto> AutoValidateAsync(int resultId);
    /// <summary>
    /// All three ids default to null, so a caller must set at least one; with none set, no row
    /// matches and the call fails.
    /// </summary>
    Task<List<ResultDataDto>> StopAsync(string comment, long? visitId = null, int? sampleId = null, int? resultId = null);
    /// <summary>
    /// A blank comment returns null instead of throwing.
    /// </summary>
    Task<ResultDataDto> AddCommentAsync(int resultId, string comment);
    Task<ResultDataDto> RerunAsync(int resultId);
    Task<List<ResultDataDto>> GetByVisitIdAsync(long visitId);
    /// <summary>True when every result of the visit, sample or result with this id has been resulted.</summary>
    Task<bool> CheckResultsAsync(CheckTypeEnum checkType, long id);
}
