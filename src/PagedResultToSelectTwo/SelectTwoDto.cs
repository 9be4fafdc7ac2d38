using Volo.Abp.Application.Dtos;

namespace gardenor.lims.autovalidation.PagedResultToSelectTwo;

/// <summary>An entry of a select list: the value and the text shown.</summary>
public class SelectTwoDto<T>
{
    public T Id { get; set; } = default!;
    public string Text { get; set; } = "";

    public SelectTwoDto()
    {
    }

    public SelectTwoDto(T id)
    {
        Id = id;
    }
}

public class PagedResultSelectDto<T> : PagedResultDto<T>
{
    public PagedResultSelectDto(long totalCount, IReadOnlyList<T> items) : base(totalCount, items)
    {
    }
}
