namespace AIAssistantClient.Models
{
    /// <summary>
    /// 可选模型条目：模型 id、显示名、标签、是否默认、厂商及思考控制形态。
    /// </summary>
    public record SelectableModel(
        string Model,
        string Name,
        string Tag,
        bool IsDefault,
        string Vendor,
        ThinkingControl ThinkingControl = AIAssistantClient.Models.ThinkingControl.Toggle);
}
