/*
 * Keeps a JSON file that maps each key to its current session, plus history rows keyed key +
 * ":task:" + session. Every call takes the shared lock and reloads the whole file; changes rewrite
 * it in full.
 */
using System; using System.Collections.Generic; using System.IO; using System.Text.Json; using System.Linq;
namespace AIAssistantClient.Services;
internal static class OfficeConversationBindings{private static readonly object Gate=new();
private static Dictionary<string,string> Load(string file)=>File.Exists(file)?JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(file))??new():new();
/// <summary>
/// Writing to a unique temp file and then moving it over the target avoids a half-written file;
/// finally deletes the leftover temp file if the move failed.
/// </summary>
private static void Save(string file,Dictionary<string,string> rows){Directory.CreateDirectory(Path.GetDirectoryName(file)!);string t=file+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(t,JsonSerializer.Serialize(rows));File.Move(t,file,true);}finally{if(File.Exists(t))File.Delete(t);}}
internal static string? Find(string key,string file){lock(Gate)return Load(file).TryGetValue(key,out string? v)?v:null;}
/// <summary>
/// The current session comes first, and Distinct drops its matching history row: current s2 with
/// rows for s1 and s2 gives s2, then s1.
/// </summary>
internal static string[] History(string key,string file){lock(Gate){var rows=Load(file);return(rows.TryGetValue(key,out string? c)?new[]{c}:Array.Empty<string>()).Concat(rows.Where(p=>p.Key.StartsWith(key+":task:",StringComparison.Ordinal)).Select(p=>p.Value)).Distinct().ToArray();}}
/// <summary>
/// When renaming, oldKey's current session and history rows are moved under key and oldKey is
/// deleted.
/// </summary>
internal static void Bind(string key,string session,string file,string? oldKey=null){lock(Gate){var rows=Load(file);if(rows.TryGetValue(key,out string? previous))rows[key+":task:"+previous]=previous;if(oldKey!=null&&oldKey!=key){if(rows.TryGetValue(oldKey,out string? old))rows[key+":task:"+old]=old;foreach(var p in rows.Where(p=>p.Key.StartsWith(oldKey+":task:",StringComparison.Ordinal)).ToArray()){rows[key+":task:"+p.Value]=p.Value;rows.Remove(p.Key);}rows.Remove(oldKey);}rows[key]=session;rows[key+":task:"+session]=session;Save(file,rows);}}
/// <summary>
/// This also removes a key's current entry, so Find then returns null for it.
/// </summary>
internal static void RemoveSession(string session,string file){lock(Gate){var rows=Load(file);foreach(string k in rows.Where(p=>p.Value==session).Select(p=>p.Key).ToArray()){rows.Remove(k);} Save(file,rows);}}
}
