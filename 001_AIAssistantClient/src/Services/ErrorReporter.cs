namespace AIAssistantClient.Services;

/// <summary>
/// 故障上报：记一条 incident（recent-incidents.json），再以 error 级写进 AppLogger（会立即上报服务端）。
/// 只在后台线程做，调用方可以不等。
/// </summary>
public sealed class ErrorReporter
{
    public static ErrorReporter Instance { get; } = new();

    private ErrorReporter() { }

    public Task ReportAsync(string errorType, string message, string? stackTrace = null,
        Dictionary<string, string>? context = null)
        => Task.Run(() =>
        {
            var extra = context != null ? new Dictionary<string, string>(context) : new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(stackTrace)) extra["stack"] = stackTrace;
            IncidentRecorder.Shared.Record(errorType, "error", "client", errorType, message, context);
            AppLogger.Error("ErrorReporter", errorType + ": " + message, extra);
        });
}
