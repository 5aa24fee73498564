using System.Collections.Generic;

namespace AIAssistantClient.Models;

/// <summary>
/// enabledModels 按厂商聚合。
/// 由 SettingsWindow 的 VendorModelGroup 内部类搬出来，便于单元测试单独测加载 / 拖拽 / order。
/// </summary>
public record ModelVendorGroup(string Vendor, string Name, IReadOnlyList<string> Models);
