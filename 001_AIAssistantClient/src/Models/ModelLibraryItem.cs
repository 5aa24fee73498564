using System.Collections.Generic;

namespace AIAssistantClient.Models;

/// <summary>自定义模特（image/model-library-list）。</summary>
public record ModelLibraryItem(string Id, string Name, string ImageUrl,
                               IReadOnlyList<string> Tags, string? ThumbnailUrl = null,
                               string? Scope = null);
