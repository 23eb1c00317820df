namespace ALDENO.Pagination;

/// <summary>The page asked for, and the total found when it was counted.</summary>
public class PageInfo
{
    public int CurrentPage { get; set; } = 1;
    public int PageSize { get; set; }
    public int? TotalCount { get; set; }
    public int? TotalPages => TotalCount is int count && PageSize > 0 ? (count + PageSize - 1) / PageSize : null;
}
