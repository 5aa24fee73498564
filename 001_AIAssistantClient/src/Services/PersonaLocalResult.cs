namespace AIAssistantClient.Services;

/// <summary>本机义体文件夹接口的结果外壳：成功带 Value；失败带 http 状态码（0=网络不通）、
/// 服务端 reason（binding_not_found / wrong_device / binding_paused …）和给人看的 message。</summary>
public sealed class PersonaLocalResult<T>
{
    public bool Ok { get; init; }
    public T? Value { get; init; }
    public int Http { get; init; }
    public string? Reason { get; init; }
    public string? Message { get; init; }

    public static PersonaLocalResult<T> Fail(int http, string reason, string message)
        => new() { Ok = false, Http = http, Reason = reason, Message = message };
}

/// <summary>绑定列表：服务端的单文件上限（MB）和本账号的全部绑定。</summary>
public sealed class PersonaBindingsList
{
    public int MaxFileMb { get; init; }
    public IReadOnlyList<PersonaLocalBinding> Bindings { get; init; } = Array.Empty<PersonaLocalBinding>();
}

/// <summary>一条文件夹绑定；IsThisDevice 为 null 表示服务端没说。</summary>
public sealed record PersonaLocalBinding(long BindingId, string RootPath, bool? IsThisDevice);
