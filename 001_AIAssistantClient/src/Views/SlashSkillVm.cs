using AIAssistantClient.Models;

namespace AIAssistantClient.Views;

/// <summary>
/// 输入框 `/` 面板的一行。scope 是当前会话的专家范围：别的专家的技能在行内标出专家名
/// （选中时会先新建该专家的会话，见 SelectSlashSkill）。
/// </summary>
public sealed class SlashSkillVm
{
    public SlashSkillVm(SceneHallItem item, string scope)
    {
        Item = item;
        ExpertTag = item.IsExpert && !string.IsNullOrEmpty(item.ExpertScope) && item.ExpertScope != scope
            ? item.Expert : "";
    }

    public SceneHallItem Item { get; }
    /// <summary>别的专家的技能 = 专家名；本会话可直接用的为空。</summary>
    public string ExpertTag { get; }
}
