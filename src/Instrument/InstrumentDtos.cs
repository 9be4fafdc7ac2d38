/*
 * Data shapes for instruments and the contract of the instrument application service. They cover
 * the read DTO, separate create and update inputs and the paged list request. The service offers
 * lookups by the lab system's integer ids alongside the Guid keys.
 */
using gardenor.lims.autovalidation.PagedResultToSelectTwo;
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace gardenor.lims.autovalidation.Instrument;

public class InstrumentDto : AuditedEntityDto<Guid>
{
    public int GlabInstrumentId { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public string? Branch { get; set; }
    public bool? AVActive { get; set; }
    /// <summary>
    /// The read DTO names its link list TestInstrument and starts it non-null. The create and
    /// update inputs use TestInstrumentDtos instead, which may be null.
    /// </summary>
    public List<TestInstrumentDto> TestInstrument { get; set; } = new();
}

public class CreateInstrumentDto
{
    public int GlabInstrumentId { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public string? Branch { get; set; }
    public bool? AVActive { get; set; }
    public List<CreateTestInstrumentDto>? TestInstrumentDtos { get; set; }
}

public class UpdateInstrumentDto
{
    public int GlabInstrumentId { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public string? Branch { get; set; }
    public bool? AVActive { get; set; }
    public List<UpdateTestInstrumentDto>? TestInstrumentDtos { get; set; }
}

/// <summary>
/// Adds no filters, so a list request carries only paging and sorting.
/// </summary>
public class InstrumentGetListDto : PagedAndSortedResultRequestDto
{
}

public interface IInstrumentAppService : ICrudAppService<InstrumentDto, Guid, InstrumentGetListDto, CreateInstrumentDto, UpdateInstrumentDto>
{
    Task<TestInstrumentDto?> GetTestInstrumentByTestIdAndInstrumentIdAsync(Guid instrumentId, Guid testId);
    Task<List<TestInstrumentDto>> GetTestInstrumentsByInstrumentId(Guid instrumentId);
    /// <summary>
    /// Takes the instrument id first, although the name lists the test first.
    /// CreateUpdateResultCommandHandler passes its ids in this order.
    /// </summary>
    Task<TestInstrumentDto?> GetTestInstrumentByGlabTestIdAndGlabInstrumentIdAsync(int glabInstrumentId, int glabTestId);
    Task<bool> IsGlabInstrumentIdExistAsync(int glabInstrumentId);
    Task<InstrumentDto?> GetByGlabInstrumentIdAsync(int glabInstrumentId);
    /// <summary>
    /// Null stands for no instrument with that lab-system id.
    /// </summary>
    Task<Guid?> GetIdByGlabInstrumentIdAsync(int glabInstrumentId);
    Task<InstrumentDto> AddOrUpdateTestInstrumentAsync(Guid instrumentId, ICollection<UpdateTestInstrumentDto> input);
    Task<bool> DeleteTestInstrument(Guid instrumentId, Guid testId);
    Task<bool> IsTestInstrumentExistAsync(Guid instrumentId, Guid testId);
    Task<bool> UpdateAVActiveForAllAsync(bool enabled);
    /// <summary>
    /// The autocomplete lookups take a search term and return select options. The option ids are
    /// Guid here and int in GetTestListByGlabInstrumentIdAndTerm and
    /// GetSelectTwoInstrumentListAsync.
    /// </summary>
    Task<PagedResultSelectDto<SelectTwoDto<Guid>>> GetInstrumentsForAutoComplete(string term);
    Task<PagedResultDto<TestInstrumentDto>> GetTestInstrumentListAsync(TestInstrumentGetListDto input);
    Task<PagedResultSelectDto<SelectTwoDto<Guid>>> GetTestInstrumentsForAutoComplete(Guid instrumentId, string term);
    Task<PagedResultSelectDto<SelectTwoDto<int>>> GetTestListByGlabInstrumentIdAndTerm(string term, int glabInstrumentId);
    Task<UpdateTestInstrumentDto> GetUpdateTestInstrumentDtoByInstrumentIdAndTestIdAsync(Guid instrumentId, Guid testId);
    Task<TestInstrumentDto> UpdateTestInstrumentEntity(Guid instrumentId, UpdateTestInstrumentDto input);
    Task<UpdateInstrumentDto> GetUpdateInstrumentDtoAsync(Guid instrumentId);
    Task<List<SelectTwoDto<int>>> GetSelectTwoInstrumentListAsync();
}
