/*
 * Outgoing local-folder event with one factory per kind; each factory sets only that kind's
 * fields, and unset fields stay null so the payload leaves them out.
 */
namespace AIAssistantClient.Models;

public sealed record PersonaLocalFolderEvent(
    string Kind, long? BindingId = null, int? Done = null, int? Total = null,
    string? Message = null, string? Watching = null)
{
    public static PersonaLocalFolderEvent Bound(long id) => new("bound", id);
    public static PersonaLocalFolderEvent Cancelled() => new("cancelled");
    public static PersonaLocalFolderEvent Progress(long id, int done, int total) => new("progress", id, Done: done, Total: total);
    public static PersonaLocalFolderEvent Synced(long id) => new("synced", id);
    public static PersonaLocalFolderEvent Error(long? id, string message) => new("error", id, Message: message);
    /// <summary>
    /// Ids are de-duplicated and sorted, so { 5, 2, 5 } gives Watching "2,5".
    /// </summary>
    public static PersonaLocalFolderEvent Status(IEnumerable<long> watching) => new("status", Watching: PersonaLocalFolderBridge.WatchingCsv(watching));
}
