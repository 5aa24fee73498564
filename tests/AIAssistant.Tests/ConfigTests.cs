using AIAssistantClient.Services;
using Xunit;

namespace AIAssistant.Tests;

public class ConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cfgtest").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Settings_are_kept_and_a_second_instance_reads_them()
    {
        var cfg = new ConfigManager(_dir);
        cfg.TenantCode = "t1";
        cfg.SidebarVisible = false;
        cfg.Set("panel.width", 320.5);
        cfg.SetWebOriginUrl("s1", "http://127.0.0.1/#/a");
        cfg.CloudPcConsent.Set(true, "s1");

        // A fresh instance over the same folder, so everything set above must have reached disk.
        var again = new ConfigManager(_dir);
        Assert.Equal("t1", again.TenantCode);
        Assert.False(again.SidebarVisible);
        Assert.Equal(320.5, again.Get<double>("panel.width"));
        Assert.Equal("http://127.0.0.1/#/a", again.GetWebOriginUrl("s1"));
        Assert.True(again.CloudPcConsent.IsOn("s1"));
    }

    [Fact]
    public void Server_addresses_come_from_the_shipped_file_and_the_user_config_overrides_them()
    {
        var cfg = new ConfigManager(_dir);
        // With no override, both addresses come from the shipped defaults.
        Assert.StartsWith("http://127.0.0.1:", cfg.ApiBaseUrl);
        Assert.StartsWith("http://127.0.0.1:", cfg.TaskApiBaseUrl);
        cfg.Set("api_base_url", "http://127.0.0.1:9999");
        // The override is written to the user config and wins over the shipped value in a new
        // instance.
        Assert.Equal("http://127.0.0.1:9999", new ConfigManager(_dir).ApiBaseUrl);
    }

    [Fact]
    public void Change_events_and_revisions_move_only_when_the_value_changes()
    {
        var cfg = new ConfigManager(_dir);
        int tenantEvents = 0, modeEvents = 0;
        cfg.TenantCodeChanged += () => tenantEvents++;
        cfg.WebChatModeChanged += () => modeEvents++;
        cfg.TenantCode = "a";
        cfg.TenantCode = "a";
        cfg.WebChatNativeFallback = true;
        cfg.WebChatNativeFallback = true;
        // The second assignment of the same value raises no event.
        Assert.Equal((1, 1), (tenantEvents, modeEvents));
        // Only one of the two changes moves GeneralSettingsRevision, and neither moves
        // IntegrationSettingsRevision.
        Assert.Equal(1, cfg.GeneralSettingsRevision);
        Assert.Equal(0, cfg.IntegrationSettingsRevision);
    }

    [Fact]
    public void Legacy_keys_are_migrated_and_unreadable_values_read_as_default()
    {
        // The old keys: a boolean under tenant_code becomes the native-fallback flag, and
        // TenantCode supplies the tenant code.
        File.WriteAllText(Path.Combine(_dir, "config.json"),
            """{"tenant_code": true, "TenantCode": "old", "BrowserBridgeExtensionIDs": 5}""");
        var cfg = new ConfigManager(_dir);
        Assert.True(cfg.WebChatNativeFallback);
        Assert.Equal("old", cfg.TenantCode);
        Assert.True(cfg.Has("BrowserBridgeExtensionIDs"));
        // The key stays present, but a number can't read as string[], so Get returns the default.
        Assert.Null(cfg.Get<string[]>("BrowserBridgeExtensionIDs"));
    }
}
