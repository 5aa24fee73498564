namespace AIAssistantClient.Services;

/// <summary>本机义体文件夹同步用到的服务端接口：绑定列表、关联、对账计划、上传一份文件。</summary>
public interface IPersonaLocalApi
{
    Task<PersonaLocalResult<PersonaBindingsList>> ListBindingsAsync(CancellationToken ct);
    Task<PersonaLocalResult<PersonaLocalBinding>> CreateBindingAsync(string rootPath, string deviceName, CancellationToken ct);
    Task<PersonaLocalResult<PersonaPlanResult>> PlanAsync(long bindingId, PersonaPlanBody body, CancellationToken ct);
    Task<PersonaLocalResult<bool>> PutFileAsync(long bindingId, string rel, byte[] data, CancellationToken ct);
}
