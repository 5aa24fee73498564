/*
 * Turns JSON from audio tasks into immutable records: a subtitle tree of sentences and words with
 * start and end times, and history entries with a mapped status. Absent or non-numeric timings
 * become zero, and absent text becomes an empty string. The result record holds the parsed
 * subtitle alongside the output location and the speakers.
 */
using System.Text.Json;

namespace AIAssistantClient.Models
{
    public record AudioSentence(int StartMs, int EndMs, string Text, IReadOnlyList<AudioWord> Words);

    public record AudioSubtitle(string Text, IReadOnlyList<AudioSentence> Sentences)
    {
        /// <summary>
        /// Flattens the words of every sentence, in order, into a new list that is rebuilt on each
        /// access, so repeated reads allocate again.
        /// </summary>
        public IReadOnlyList<AudioWord> AllWords => Sentences.SelectMany(s => s.Words).ToList();

        public static AudioSubtitle? FromJson(JsonElement d)
        {
            // Null is returned only for a non-object root; an object with no sentences array still
            // yields a subtitle with an empty sentence list.
            if (d.ValueKind != JsonValueKind.Object) return null;
            var text = d.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
            var sentences = new List<AudioSentence>();
            if (d.TryGetProperty("sentences", out var sarr) && sarr.ValueKind == JsonValueKind.Array)
            {
                foreach (var sj in sarr.EnumerateArray())
                {
                    // A missing or non-numeric start_time becomes 0, so {"text":"hi"} gives a
                    // sentence spanning 0 to 0.
                    int sStart = sj.TryGetProperty("start_time", out var ss) && ss.ValueKind == JsonValueKind.Number ? ss.GetInt32() : 0;
                    int sEnd = sj.TryGetProperty("end_time", out var se) && se.ValueKind == JsonValueKind.Number ? se.GetInt32() : 0;
                    string sText = sj.TryGetProperty("text", out var stx) ? stx.GetString() ?? "" : "";
                    var words = new List<AudioWord>();
                    // A sentence without a words array gets an empty list, so AllWords contributes
                    // nothing for it.
                    if (sj.TryGetProperty("words", out var warr) && warr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var wj in warr.EnumerateArray())
                        {
                            int wStart = wj.TryGetProperty("start_time", out var ws) && ws.ValueKind == JsonValueKind.Number ? ws.GetInt32() : 0;
                            int wEnd = wj.TryGetProperty("end_time", out var we) && we.ValueKind == JsonValueKind.Number ? we.GetInt32() : 0;
                            string wText = wj.TryGetProperty("text", out var wtx) ? wtx.GetString() ?? "" : "";
                            words.Add(new AudioWord(wStart, wEnd, wText));
                        }
                    }
                    sentences.Add(new AudioSentence(sStart, sEnd, sText, words));
                }
            }
            return new AudioSubtitle(text, sentences);
        }
    }

    public record AudioTaskResult(
        string TaskId, string OutputUrl, string OutputFormat,
        double? AudioDurationS, AudioSubtitle? Subtitle,
        IReadOnlyList<string> Speakers);

    public record AudioHistoryItem(
        string Id, string Capability, string? Prompt,
        string? OutputUrl, string? OutputFormat, double? AudioDurationS,
        DesignTaskStatus Status, string? ErrorMessage, DateTime CreatedAt)
    {
        public static AudioHistoryItem? FromJson(JsonElement d)
        {
            // taskId is the only required property; without it the entry is dropped as null, while
            // every other field may be absent.
            if (!d.TryGetProperty("taskId", out var tid)) return null;
            string id = tid.GetString() ?? "";
            string? cap = d.TryGetProperty("capability", out var c) ? c.GetString() : null;
            string? prompt = d.TryGetProperty("userPrompt", out var p) ? p.GetString() : null;
            string? url = d.TryGetProperty("outputUrl", out var u) ? u.GetString() : null;
            string? fmt = d.TryGetProperty("outputFormat", out var f) ? f.GetString() : null;
            double? dur = d.TryGetProperty("audioDurationS", out var du) && du.ValueKind == JsonValueKind.Number ? du.GetDouble() : null;
            string? em = d.TryGetProperty("errorMessage", out var e) ? e.GetString() : null;
            string rawStatus = d.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
            // Matching is exact and case-sensitive, so "Succeeded", an empty string or a missing
            // status all map to Pending.
            DesignTaskStatus status = rawStatus switch
            {
                "succeeded" => DesignTaskStatus.Completed,
                "failed" => DesignTaskStatus.Failed,
                "running" => DesignTaskStatus.Processing,
                _ => DesignTaskStatus.Pending,
            };
            // RoundtripKind keeps the Kind of an ISO string ending in Z or carrying an offset; a
            // missing or unparsable value falls back to the current local time, so such entries
            // look just created.
            DateTime createdAt = d.TryGetProperty("createdAt", out var ca) ? (DateTime.TryParse(ca.GetString() ?? "", null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : DateTime.Now) : DateTime.Now;
            // A missing capability becomes an empty string, while the prompt, URL, format and
            // error message stay null.
            return new AudioHistoryItem(id, cap ?? "", prompt, url, fmt, dur, status, em, createdAt);
        }
    }
}
