/*
 * Carries a persona API outcome: Success sets Ok with a value, and Fail records the error text, an
 * optional HTTP code and whether the route is not wired.
 */
namespace AIAssistantClient.Models;

/// <summary>persona API 结果外壳：成功 value，或 Ok=false + 错误；
/// notWired=路由未挂，区别于一般失败。</summary>
public sealed class PersonaApiResult<T>
{
    public T? Value { get; init; }
    public bool Ok { get; init; }
    public bool NotWired { get; init; }
    public string? Error { get; init; }
    public int? HttpCode { get; init; }

    public static PersonaApiResult<T> Success(T value) => new() { Ok = true, Value = value };

    public static PersonaApiResult<T> Fail(string error, int? code = null, bool notWired = false)
        => new() { Ok = false, Error = error, HttpCode = code, NotWired = notWired };

    /// <summary>
    /// Re-types a result by copying only the failure fields; Ok stays false and Value stays
    /// default.
    /// </summary>
    public PersonaApiResult<TOut> As<TOut>() => new()
    {
        Error = Error, HttpCode = HttpCode, NotWired = NotWired
    };
}
