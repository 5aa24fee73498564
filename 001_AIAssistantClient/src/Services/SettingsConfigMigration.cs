/*
 * Rewrites an older settings JSON into the current key layout. When no legacy key is present, it
 * returns the input string untouched.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIAssistantClient.Services;

/// <summary>将旧版 AppSettings 配置字段迁移到当前 schema。</summary>
public static class SettingsConfigMigration
{
    /// <summary>仅迁移不兼容旧字段；保留已知字段，交给反序列化按当前默认值补齐缺失项。</summary>
    public static string Normalize(string json)
    {
        var root = JsonNode.Parse(json) as JsonObject
            ?? throw new JsonException("配置必须是对象");

        var changed = false;

        // A boolean tenant_code is the old form. Its value moves to web_chat_native_fallback
        // unless that key is already set. For example, {"tenant_code":true,"TenantCode":"abc"}
        // ends as {"web_chat_native_fallback":true,"tenant_code":"abc"}.
        if (root["tenant_code"] is JsonValue legacy && legacy.TryGetValue<bool>(out var connected))
        {
            changed = true;
            if (!root.ContainsKey("web_chat_native_fallback"))
            {
                root["web_chat_native_fallback"] = connected;
            }

            root.Remove("tenant_code");
        }

        if (!root.ContainsKey("tenant_code"))
        {
            var legacyUpper = root["TenantCode"] as JsonValue;
            if (legacyUpper != null && legacyUpper.TryGetValue<string>(out var legacyCode))
            {
                root["tenant_code"] = legacyCode;
            }
        }

        // TenantCode is dropped even if it was not a string. Removing it also marks the document
        // as changed.
        changed |= root.Remove("TenantCode");

        return changed ? root.ToJsonString() : json;
    }
}
