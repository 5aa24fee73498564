using System.Collections.Generic;

namespace AIAssistantClient.Models;

/// <summary>自定义模特（image/model-library-list）。</summary>
public record ModelLibraryItem(string Id, string Name, string ImageUrl,
                               IReadOnlyList<string> Tags, string? ThumbnailUrl = null,
                               string? Scope = null)
{
    /// <summary>造型库条目来源：生成的 / 从相册导入的。</summary>
    public enum SourceType { GENERATED, ALBUM_IMPORT }

    /// <summary>造型库（client/creation/modelLibrary）的一条：带来源、人物设定与创建时间。</summary>
    public ModelLibraryItem(string id, string name, string thumbnailUrl, string imageUrl, IReadOnlyList<string> tags,
                            SourceType source, Dictionary<string, object>? character, DateTime? createdAt)
        : this(id, name, imageUrl, tags, thumbnailUrl)
    {
        Source = source;
        Character = character;
        CreatedAt = createdAt;
    }

    public SourceType Source { get; init; }
    public Dictionary<string, object>? Character { get; init; }
    public DateTime? CreatedAt { get; init; }
}
