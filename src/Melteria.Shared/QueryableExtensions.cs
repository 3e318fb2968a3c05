using System.Linq.Dynamic.Core;

namespace System.Linq;

public static class MelteriaQueryableExtensions
{
    /// <summary>Orders by a dynamic expression such as "Name desc, Code"; no sorting leaves the query as it is.</summary>
    public static IQueryable<T> ApplySorting<T>(this IQueryable<T> query, string sorting)
    {
        return string.IsNullOrWhiteSpace(sorting) ? query : query.OrderBy(sorting);
    }

    public static IQueryable<T> ApplyPaging<T>(this IQueryable<T> query, int skipCount, int maxResultCount)
    {
        return query.Skip(skipCount).Take(maxResultCount);
    }
}
