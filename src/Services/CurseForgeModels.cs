/*
 * Plain data shapes that System.Text.Json fills from the relay's JSON: a game record, and a
 * generic envelope whose data property holds the payload and whose optional pagination block
 * describes the page.
 */
using System.Text.Json.Serialization;

namespace ValnoVik.Services;

public sealed class CurseForgeGame
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("slug")]
    public string Slug { get; set; } = string.Empty;
}

public sealed class CurseForgeApiResponse<T>
{
    /// <summary>
    /// Null when the payload is absent; the service's listing methods substitute an empty list.
    /// </summary>
    [JsonPropertyName("data")]
    public T? Data { get; set; }

    [JsonPropertyName("pagination")]
    public CurseForgePagination? Pagination { get; set; }
}

public sealed class CurseForgePagination
{
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("pageSize")]
    public int PageSize { get; set; }

    [JsonPropertyName("resultCount")]
    public int ResultCount { get; set; }

    [JsonPropertyName("totalCount")]
    public long TotalCount { get; set; }
}
