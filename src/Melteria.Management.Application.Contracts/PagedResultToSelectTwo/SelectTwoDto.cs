namespace Melteria.Management.PagedResultToSelectTwo;

/// <summary>An option of a select2 list.</summary>
public class SelectTwoDto<T>
{
    public SelectTwoDto(T id)
    {
        Id = id;
    }

    public T Id { get; set; }
    public string Text { get; set; }
}

/// <summary>A select2 page of options.</summary>
public class PagedResultSelectDto<T>
{
    public List<T> Results { get; set; } = new();
    public int TotalCount { get; set; }
}
