/*
 * Mutable project record whose strings default to empty.
 */
namespace AIAssistantClient.Models;

public record Project
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "project";
    public string Name { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public string? Icon { get; set; }
    public int SessionCount { get; set; }
    /// <summary>
    /// DateTime.MinValue is the default for unset timestamps.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.MinValue;
    public DateTime CreatedAt { get; set; } = DateTime.MinValue;
}
