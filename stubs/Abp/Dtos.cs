// Stand-in for Volo.Abp.Ddd.Application.Contracts (not served by the registry): the DTO bases the
// project's contracts use.
namespace Volo.Abp.Application.Dtos;

public class EntityDto<TKey>
{
    public TKey Id { get; set; } = default!;
}

public class CreationAuditedEntityDto<TKey> : EntityDto<TKey>
{
    public DateTime CreationTime { get; set; }
    public Guid? CreatorId { get; set; }
}

public class AuditedEntityDto<TKey> : CreationAuditedEntityDto<TKey>
{
    public DateTime? LastModificationTime { get; set; }
    public Guid? LastModifierId { get; set; }
}

public interface ILimitedResultRequest
{
    int MaxResultCount { get; set; }
}

public interface IPagedResultRequest : ILimitedResultRequest
{
    int SkipCount { get; set; }
}

public interface ISortedResultRequest
{
    string? Sorting { get; set; }
}

public class LimitedResultRequestDto : ILimitedResultRequest
{
    public virtual int MaxResultCount { get; set; } = 10;
}

public class PagedResultRequestDto : LimitedResultRequestDto, IPagedResultRequest
{
    public virtual int SkipCount { get; set; }
}

public class PagedAndSortedResultRequestDto : PagedResultRequestDto, ISortedResultRequest
{
    public virtual string? Sorting { get; set; }
}

public class ListResultDto<T>
{
    public IReadOnlyList<T> Items { get; set; }

    public ListResultDto(IReadOnlyList<T> items)
    {
        Items = items;
    }
}

public class PagedResultDto<T> : ListResultDto<T>
{
    public long TotalCount { get; set; }

    public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items)
    {
        TotalCount = totalCount;
    }
}
