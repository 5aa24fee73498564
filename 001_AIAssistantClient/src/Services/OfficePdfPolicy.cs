/*
 * Builds the PDF instructions for the assistant from the capabilities the host declares. The
 * read-only query guidance always comes first. The edit, preview and save workflow is appended
 * only when all of these hold: the version is "pdf-edit-1", the commands list includes both
 * preview_edit and apply_edit, and an operations object is present. Otherwise a read-only notice
 * is appended.
 */
using System.Text.Json.Nodes;

namespace AIAssistantClient.Services;

internal static class OfficePdfPolicy
{
    internal static string Guidance(JsonObject? capabilities)
    {
        // Null capabilities or any missing field leaves versioned false.
        var versioned = capabilities?["version"]?.ToString() == "pdf-edit-1" &&
            capabilities["commands"] is JsonArray commands &&
            new[] { "preview_edit", "apply_edit" }.All(name => commands.Any(c => c?.ToString() == name)) &&
            capabilities["operations"] is JsonObject;
        return "PDF：先 read_context(query=capabilities)，按当前能力使用 page/pages/text、text_items、annotations、fields/forms、operation_examples 查询；页码从 1 起，坐标为 PDF 磅且原点在页面左下。扫描件不代表已 OCR；不绕过密码或保护。" +
            (versioned ? "当前会话支持批注、高亮、填写表单和添加内容，严格以 capabilities 为准。使用 preview_edit({expectedRevision,operations:[...]})，确认后 apply_edit({expectedRevision,previewId})，修改立即显示在当前编辑器。保存单独预览 operations:[{type:save,saveAs:false}] 再应用；等待 get_state.saving=false 后检查 read_context(query=export_info).saveState，只有 status=saved 才能称已写盘。仅用户要求另存为才 saveAs:true；不要为每次修改新建文件。原正文替换以能力表限制为准，禁止 file_write/file_edit/officecli/shell 绕过当前缓冲。" :
                "当前宿主尚未声明 PDF 编辑能力；仅使用已支持的只读查询和 locate，不通过磁盘工具绕过当前会话修改。");
    }
}
