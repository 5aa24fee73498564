/*
 * Installs the client application: it creates the install folder, copies a source tree into it,
 * registers an uninstall entry under HKLM, creates desktop and Start menu shortcuts plus an
 * optional HKCU autostart value, re-points pinned taskbar icons and writes the install path to a
 * result file. Each public method is one independent step; they share only the read-only config
 * and an optional logger. The shortcut step reads Resources\whale_icon.ico from inside the install
 * folder, so it should run after the copy step, or shortcuts fall back to the exe's own icon.
 * Shortcut work uses the ShellLink COM object first, with PowerShell scripts driving WScript.Shell
 * as a fallback and for cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using AIAssistantSetup;
using Microsoft.Win32;

namespace AIAssistantSetup.Services;

public class InstallService
{
    /// <summary>
    /// Supplies every path and option; InstallDir is both the copy destination and the folder where
    /// AIAssistantClient.exe is expected.
    /// </summary>
    private readonly InstallConfig _cfg;
    /// <summary>
    /// Optional, so every log call is null-conditional and the installer still works with no
    /// logger.
    /// </summary>
    private readonly InstallLogger? _logger;

    /// <summary>
    /// Written into each shortcut created through COM as its app user model ID; the WScript.Shell
    /// fallback cannot set it.
    /// </summary>
    private const string ToastAumId = "SWork.AIAssistantClient";

    public InstallService(InstallConfig cfg, InstallLogger? logger = null)
    {
        _cfg = cfg;
        _logger = logger;
    }

    /// <summary>
    /// Makes sure the install folder exists, reporting 0 then 100 percent; CreateDirectory does
    /// nothing if the folder is already there.
    /// </summary>
    public async Task PrepareAsync(IProgress<InstallProgress> progress, CancellationToken ct)
    {
        _logger?.Section("Prepare install directory");
        _logger?.Info($"Creating install directory: {_cfg.InstallDir}");
        progress.Report(new InstallProgress(0, "检查安装目录..."));
        // The token is only passed to Task.Run, so it can stop the work from starting but not
        // interrupt CreateDirectory once it runs.
        await Task.Run(() => Directory.CreateDirectory(_cfg.InstallDir), ct);
        var dirInfo = new DirectoryInfo(_cfg.InstallDir);
        _logger?.Info($"Install directory ready. Exists={dirInfo.Exists} FullName={dirInfo.FullName}");
        progress.Report(new InstallProgress(100, ""));
    }

    /// <summary>
    /// Mirrors the whole source tree into InstallDir, overwriting existing files, and reports
    /// progress per file rather than per byte.
    /// </summary>
    public async Task CopyFilesAsync(IProgress<InstallProgress> progress, CancellationToken ct)
    {
        _logger?.Section("Copy files");
        _logger?.Info($"SourcePath={_cfg.SourcePath}");
        _logger?.Info($"InstallDir={_cfg.InstallDir}");

        // Fails before anything is touched if the source is null, empty or missing, so a bad path
        // never half-overwrites an existing install.
        if (string.IsNullOrEmpty(_cfg.SourcePath) || !Directory.Exists(_cfg.SourcePath))
        {
            throw new DirectoryNotFoundException($"Source directory does not exist: {_cfg.SourcePath}");
        }

        // 覆盖安装前：若旧版本的 AIAssistantClient.exe 仍在运行，先优雅关闭再覆盖。
        // 否则在安装目录顶层文件上 File.Copy 会因文件被锁 IOException 0x80070020 让整次安装失败。
        await EnsureTargetNotRunningAsync(ct);

        // Enumerated up front so the file count is known for the progress percentage; the byte
        // total below is used only for logging.
        var files = Directory.GetFiles(_cfg.SourcePath, "*", SearchOption.AllDirectories);
        var total = files.Sum(f => new FileInfo(f).Length);
        _logger?.Info($"Discovered {files.Length} files, total={InstallLogger.FormatBytes(total)}");

        // Progress is an integer file count ratio, e.g. with 3 files the reports are 1*100/3 = 33,
        // 66 and 100; the divisor is never below 1.
        var totalForPercent = Math.Max(files.Length, 1);
        var done = 0;
        long copiedBytes = 0;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // Keeps the subfolder layout, e.g. Source\Resources\a.ico becomes
            // InstallDir\Resources\a.ico.
            var rel = Path.GetRelativePath(_cfg.SourcePath, file);
            var dst = Path.Combine(_cfg.InstallDir, rel);
            var srcInfo = new FileInfo(file);
            // Creates the destination subfolder first, because File.Copy does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);

            _logger?.Info($"Copy start [{done + 1}/{files.Length}] {rel} size={InstallLogger.FormatBytes(srcInfo.Length)}");
            // Cancellation is checked between files only; a copy already under way finishes or
            // fails on its own.
            await CopyWithRetryAsync(file, dst, ct);
            copiedBytes += srcInfo.Length;
            var dstInfo = new FileInfo(dst);
            _logger?.Info($"Copy done  [{done + 1}/{files.Length}] {rel} dstSize={InstallLogger.FormatBytes(dstInfo.Length)}");

            done++;
            progress.Report(new InstallProgress(done * 100 / totalForPercent, rel));
        }

        _logger?.Info($"Copy completed. Files={done}, bytes={InstallLogger.FormatBytes(copiedBytes)}");
    }

    // 若目标 exe 已在运行（通常因用户第二次双击安装），优先调用 CloseMainWindow 让它优雅退出，必要时兜底 Kill。
    // 如果 5 秒内进程还没退干净，会继续 Kill，避免重复安装被占位。
    private async Task EnsureTargetNotRunningAsync(CancellationToken ct)
    {
        // A process counts as the target only if it runs from this exact path, so a client started
        // from another folder is left alone.
        var exePath = Path.Combine(_cfg.InstallDir, "AIAssistantClient.exe");
        // Returns an empty array rather than throwing, so a failure to enumerate processes never
        // stops the install.
        Process[] FindTargetProcesses()
        {
            try
            {
                return Process.GetProcessesByName("AIAssistantClient")
                    .Where(p =>
                    {
                        // Reading MainModule can throw for processes the installer may not
                        // inspect; those are treated as not matching.
                        try { return string.Equals(p.MainModule?.FileName, exePath, StringComparison.OrdinalIgnoreCase); }
                        catch { return false; }
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                _logger?.Warn("枚举 AIAssistantClient 进程失败：" + ex.Message);
                return Array.Empty<Process>();
            }
        }

        // Nothing runs from the install path, so no closing or waiting is needed.
        var procs = FindTargetProcesses();
        if (procs.Length == 0)
        {
            return;
        }

        _logger?.Warn($"覆盖前发现 {procs.Length} 个仍在运行的 AIAssistantClient.exe（{exePath}），尝试关闭…");
        // Asks each instance to close its main window first, which lets the client exit on its
        // own; a failure here is only logged.
        foreach (var p in procs)
        {
            try { p.CloseMainWindow(); } catch (Exception ex)
            {
                _logger?.Warn($"CloseMainWindow(pid={p.Id}) 失败：{ex.Message}");
            }
        }

        // Polls every 200 ms for up to 5 seconds, re-enumerating each time so processes that
        // already exited drop out.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        // The delay honours the token, so cancelling during the wait ends the install with a
        // cancellation exception.
        while (DateTime.UtcNow < deadline && FindTargetProcesses().Length > 0)
        {
            await Task.Delay(200, ct);
        }

        // Anything still alive after the grace period is killed; each kill waits up to 3 seconds
        // and errors are only logged so the copy can still try.
        foreach (var p in FindTargetProcesses())
        {
            try
            {
                _logger?.Warn($"进程 pid={p.Id} 未在 5 秒内正常退出，强制结束。");
                // Kill is not immediate, so WaitForExit gives the file locks time to be released
                // before the next copy attempt.
                p.Kill();
                p.WaitForExit(3000);
            }
            catch (Exception ex)
            {
                _logger?.Warn($"强制结束进程 pid={p.Id} 失败：{ex.Message}");
            }
        }
    }

    /// <summary>
    /// Copies one file, retrying only on IOException; other exceptions, such as
    /// UnauthorizedAccessException, propagate at once.
    /// </summary>
    private async Task CopyWithRetryAsync(string src, string dst, CancellationToken ct)
    {
        // Five failures are retried with waits of 350, 700, 1050, 1400 and 1750 ms (5250 ms in
        // total, plus process checks); a sixth failure no longer matches the filter above and
        // falls to the rethrowing handler.
        const int maxAttempts = 6;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // 交由线程池做 IO，主线程只做进度展示与等待。
                await Task.Run(() => File.Copy(src, dst, true), ct);
                return;
            }
            catch (IOException ex) when (attempt < maxAttempts)
            {
                // 0x80070020 = 文件被占用；每次重试前再补一道进程关闭（防止用户在两次重试间重新拉起进程）。
                _logger?.Warn($"复制 {Path.GetFileName(dst)} 第 {attempt} 次失败（{ex.Message}），重试前先再确认一次目标进程。");
                // Runs the full close-then-kill sequence again, so each retry can add up to about
                // 5 seconds of waiting before the delay.
                await EnsureTargetNotRunningAsync(ct);
                // Linear backoff: attempt n waits 350 × n milliseconds.
                await Task.Delay(350 * attempt, ct);
            }
            catch (IOException ex)
            {
                // Wraps the last IOException in a user-readable message while keeping the original
                // as the inner exception for the log.
                throw new IOException(
                    $"无法写入文件「{Path.GetFileName(dst)}」：目标可能仍被 SWork 客户端占用，且安装程序未能自动关闭它。请打开任务管理器手动结束 AIAssistantClient.exe 后，重新运行安装程序。\n\n原始错误：{ex.Message}",
                    ex);
            }
        }
    }

    /// <summary>
    /// Writes the uninstall entry synchronously and returns a completed task, so it fits the async
    /// step pattern without doing async work.
    /// </summary>
    public Task WriteRegistryAsync()
    {
        _logger?.Section("Write registry");
        _logger?.Info("Opening HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AIAssistantClient");
        // Needs write access to HKLM; a null key from CreateSubKey is turned into an exception
        // naming administrator rights.
        using var key = Registry.LocalMachine.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AIAssistantClient", true)
            ?? throw new InvalidOperationException("Cannot create uninstall registry key. Administrator permission is required.");

        key.SetValue("DisplayName", "SWork");
        key.SetValue("DisplayVersion", _cfg.Version);
        key.SetValue("Publisher", "AI Assistant");
        // Quoted so an install path containing spaces still parses as one command.
        key.SetValue("UninstallString", "\"" + Path.Combine(_cfg.InstallDir, "Uninstall.exe") + "\"");
        key.SetValue("InstallLocation", _cfg.InstallDir);
        // Stored as DWORD 1 to mark the entry as having no modify and no repair options.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        _logger?.Info("Registry write completed.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Order matters: old shortcuts are removed first so the cleanup script, which deletes any .lnk
    /// pointing at the exe, cannot delete the ones created next.
    /// </summary>
    public async Task CreateShortcutsAsync()
    {
        _logger?.Section("Create shortcuts");
        var exePath = Path.Combine(_cfg.InstallDir, "AIAssistantClient.exe");
        _logger?.Info($"Main executable path: {exePath}");
        _logger?.Info($"Options: desktop={_cfg.CreateDesktopShortcut}, startMenu={_cfg.CreateStartMenuShortcut}, autoStart={_cfg.AutoStart}");

        // Runs even when both shortcut options are off, so a reinstall without shortcuts still
        // clears the old ones.
        await RemoveExistingShortcutsAsync(exePath);

        if (_cfg.CreateDesktopShortcut)
        {
            var desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "SWork.lnk");
            _logger?.Info($"Creating desktop shortcut: {desktopLnk}");
            await MakeShortcutAsync(desktopLnk, exePath);
        }

        if (_cfg.CreateStartMenuShortcut)
        {
            var startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "SWork");
            Directory.CreateDirectory(startMenuDir);
            var startMenuLnk = Path.Combine(startMenuDir, "SWork.lnk");
            _logger?.Info($"Creating start menu shortcut: {startMenuLnk}");
            await MakeShortcutAsync(startMenuLnk, exePath);
        }

        if (_cfg.AutoStart)
        {
            _logger?.Info(@"Writing HKCU\Software\Microsoft\Windows\CurrentVersion\Run AIAssistantClient");
            // Per-user autostart; the path is quoted so spaces in InstallDir do not split the
            // command.
            using var runKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)!;
            runKey.SetValue("AIAssistantClient", $"\"{exePath}\"");
        }

        // 若用户曾把旧版 SWork 锁定到任务栏，旧快捷方式仍然保留原来的 TargetPath/IconLocation。
        // 这里主动刷新当前用户的 Quick Launch / TaskBar 快捷方式，否则 Win10 会一直沿用旧版图标。
        var taskbarDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
        // Only present once the user has pinned something; when it is missing, this step is
        // skipped.
        if (Directory.Exists(taskbarDir))
        {
            // Resolved once and shared by every pinned shortcut, so they all point at the same
            // icon file.
            var pinnedIconPath = ResolveShortcutIconPath(exePath);
            foreach (var lnk in Directory.GetFiles(taskbarDir, "*.lnk"))
            {
                try { RefreshPinnedShortcutIcon(lnk, exePath, pinnedIconPath); }
                catch (Exception ex) { _logger?.Warn($"Refresh pinned icon failed: {ex.Message}"); }
            }
        }

        NotifyShellIconChanged(exePath);
        _logger?.Info("Shortcut creation completed.");
    }

    /// <summary>
    /// Records InstallDir as the file's whole text, overwriting any earlier content; an empty
    /// ResultFile only logs a warning.
    /// </summary>
    public Task WriteResultFileAsync()
    {
        _logger?.Section("Write result file");
        if (!string.IsNullOrEmpty(_cfg.ResultFile))
        {
            _logger?.Info($"Writing result file: {_cfg.ResultFile}");
            File.WriteAllText(_cfg.ResultFile, _cfg.InstallDir);
        }
        else
        {
            _logger?.Warn("Result file path is empty.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes earlier shortcuts from the per-user and all-users desktop and Start menu Programs
    /// folders, both by known file name and by target path.
    /// </summary>
    private async Task RemoveExistingShortcutsAsync(string targetPath)
    {
        // Every value placed inside a single-quoted PowerShell literal is escaped, so a quote in a
        // path cannot end the string early.
        var escapedTargetPath = EscapePowerShellSingleQuotedString(targetPath);
        var desktopDir = EscapePowerShellSingleQuotedString(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        var publicDesktopDir = EscapePowerShellSingleQuotedString(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
        var startMenuDir = EscapePowerShellSingleQuotedString(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"));
        var commonStartMenuDir = EscapePowerShellSingleQuotedString(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"));
        // Only the first two fragments are interpolated, so their braces are doubled; the later
        // fragments are plain strings with single braces. Search and delete errors are silenced,
        // so one locked file does not fail the whole cleanup.
        var script = $"$shell=New-Object -COM WScript.Shell;$target='{escapedTargetPath}';$names=@('SWork.lnk','AI 工作助手.lnk','AI Assistant Client.lnk');" +
                     $"@('{desktopDir}','{publicDesktopDir}','{startMenuDir}','{commonStartMenuDir}') | ForEach-Object {{" +
                     "  if (Test-Path $_) {" +
                     "    foreach ($name in $names) {" +
                     "      Get-ChildItem -LiteralPath $_ -Filter $name -Recurse -ErrorAction SilentlyContinue | Remove-Item -Force -ErrorAction SilentlyContinue" +
                     "    }" +
                     "    Get-ChildItem -LiteralPath $_ -Filter *.lnk -Recurse -ErrorAction SilentlyContinue | ForEach-Object {" +
                     "      try {" +
                     "        $shortcut=$shell.CreateShortcut($_.FullName);" +
                     "        if ([string]::Equals($shortcut.TargetPath,$target,[System.StringComparison]::OrdinalIgnoreCase)) {" +
                     "          Remove-Item -LiteralPath $_.FullName -Force" +
                     "        }" +
                     "      } catch {}" +
                     "    }" +
                     "  }" +
                     "}";
        // Throws if PowerShell exits non-zero, which fails CreateShortcutsAsync before any new
        // shortcut is made.
        await RunPowerShellScriptAsync(script, "cleanup old shortcuts");
    }

    /// <summary>
    /// Tries the COM path first because only it writes the app user model ID; on any exception it
    /// rebuilds the shortcut through WScript.Shell with just target and icon.
    /// </summary>
    private async Task MakeShortcutAsync(string lnkPath, string targetPath)
    {
        // Also writes the hashed icon copy to disk, so it must run before either creation path
        // that references it.
        var iconPath = ResolveShortcutIconPath(targetPath);
        try
        {
            // On success it returns here, so the fallback script below runs only after the COM
            // attempt fails.
            await Task.Run(() => CreateShortcutWithAumid(lnkPath, targetPath, ToastAumId, iconPath));
            NotifyShellIconChanged(lnkPath);
            _logger?.Info($"Shortcut created with AUMID '{ToastAumId}': {lnkPath}");
            return;
        }
        catch (Exception ex)
        {
            // Logged at Info, not Warn, because the fallback is expected to succeed.
            _logger?.Info($"IShellLink shortcut failed ({ex.Message}), fallback to WScript.Shell.");
        }

        var lnkEscaped = EscapePowerShellSingleQuotedString(lnkPath);
        var targetEscaped = EscapePowerShellSingleQuotedString(targetPath);
        var iconEscaped = EscapePowerShellSingleQuotedString(iconPath);
        // The ",0" suffix selects icon index 0 in the icon file or exe.
        var script = $@"$s=(New-Object -COM WScript.Shell).CreateShortcut('{lnkEscaped}');" +
                     $"$s.TargetPath='{targetEscaped}';$s.IconLocation='{iconEscaped},0';$s.Save()";
        await RunPowerShellScriptAsync(script, "create shortcut");

        NotifyShellIconChanged(lnkPath);
    }

    /// <summary>
    /// Returns the path to use as a shortcut icon: the exe itself when no bundled icon exists,
    /// otherwise a content-named copy of the bundled icon.
    /// </summary>
    private static string ResolveShortcutIconPath(string targetPath)
    {
        var sourceIcon = Path.Combine(
            Path.GetDirectoryName(targetPath)!,
            "Resources",
            "whale_icon.ico");

        // Falling back to the exe makes shortcuts use its embedded icon.
        if (!File.Exists(sourceIcon))
        {
            return targetPath;
        }

        // 固定栏图标通常会在当前 Windows 会话里被 Shell 图标缓存保留。
        // 使用“图标内容指纹”命名缓存文件，可保证图标变化时生成新的文件名，避免旧缓存继续生效。
        var iconBytes = File.ReadAllBytes(sourceIcon);
        // Takes the first 16 hex characters (8 bytes) of the SHA-256, so changed icon content
        // yields a new name such as swork-app-<16 hex>.ico.
        var hash = Convert.ToHexString(SHA256.HashData(iconBytes))[..16].ToLowerInvariant();
        var brandDir = Path.Combine(Path.GetDirectoryName(sourceIcon)!, "Brand");
        Directory.CreateDirectory(brandDir);
        var freshIcon = Path.Combine(brandDir, $"swork-app-{hash}.ico");

        // The file is rewritten only when it is missing or its bytes differ, so an unchanged icon
        // keeps its timestamp across reinstalls.
        var existingBytes = File.Exists(freshIcon) ? File.ReadAllBytes(freshIcon) : null;
        if (!File.Exists(freshIcon) || !iconBytes.SequenceEqual(existingBytes!))
        {
            File.WriteAllBytes(freshIcon, iconBytes);
        }

        return freshIcon;
    }

    /// <summary>
    /// Points one pinned shortcut at the new icon, but only if its target is the installed exe;
    /// other apps' pins are left unchanged.
    /// </summary>
    private static void RefreshPinnedShortcutIcon(string lnkPath, string targetPath, string iconPath)
    {
        // 任务栏 TaskBar 目录里是用户固定的 SWork 快捷方式。
        var shell = (IShellLinkW)new CShellLink();
        // The finally block releases the COM object even when Load or Save throws; the caller logs
        // and skips that shortcut.
        try
        {
            ((IPersistFile)shell).Load(lnkPath, 0);

            // 32768 characters covers the longest extended-length Windows path, so GetPath cannot
            // truncate the target.
            var currentTarget = new System.Text.StringBuilder(32768);
            shell.GetPath(currentTarget, currentTarget.Capacity, IntPtr.Zero, 0);

            // Case-insensitive, matching how Windows compares file paths.
            if (!string.Equals(currentTarget.ToString(), targetPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Saved back to the same file, then the shell is told the item changed so the taskbar
            // can re-read it.
            shell.SetIconLocation(iconPath, 0);
            ((IPersistFile)shell).Save(lnkPath, true);
            NotifyShellIconChanged(lnkPath);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Used after each shortcut write so Explorer updates its cached icon for that path instead of
    /// showing the old one.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags, string path, nint item2);

    /// <summary>
    /// Frees memory owned by a PROPVARIANT; here it releases the string allocated for the ID.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int PropVariantClear(ref PROPVARIANT pvar);

    /// <summary>
    /// Passes the path as a wide string, which is what the PATHW part of the flags declares.
    /// </summary>
    private static void NotifyShellIconChanged(string path)
    {
        // SHCNE_UPDATEITEM | SHCNF_FLUSH | SHCNF_PATHW
        SHChangeNotify(0x00002000, 0x1005, path, (nint)0);
    }

    /// <summary>
    /// 直接用 COM IShellLinkW + IPropertyStore 设置 AppUserModelID。
    /// 仅调用 .Save() 不会把 System.AppUserModel.ID 写入快捷方式属性集。
    /// </summary>
    private static void CreateShortcutWithAumid(string lnkPath, string targetPath, string aumid, string iconPath)
    {
        // One COM object is both the link and its property store; the casts below just query other
        // interfaces on it.
        var shell = (IShellLinkW)new CShellLink();
        shell.SetPath(targetPath);
        shell.SetIconLocation(iconPath, 0);
        shell.SetWorkingDirectory(Path.GetDirectoryName(targetPath) ?? "");

        // The ID has to be committed to the property store before the file is saved, or the saved
        // link lacks it.
        var prop = (IPropertyStore)shell;
        var key = new PROPERTYKEY
        {
            fmtid = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"),
            pid = 5
        };
        // The string is allocated with CoTaskMem so PropVariantClear can free it in the finally
        // block.
        var value = new PROPVARIANT
        {
            vt = 31, // VT_LPWSTR
            p = Marshal.StringToCoTaskMemUni(aumid)
        };
        try
        {
            prop.SetValue(ref key, ref value);
            prop.Commit();
        }
        finally
        {
            PropVariantClear(ref value);
        }

        ((IPersistFile)shell).Save(lnkPath, true);
        // Released only after Save has written the file.
        Marshal.FinalReleaseComObject(shell);
    }

    /// <summary>
    /// Runs a script in a separate Windows PowerShell process, logs its output and throws if it
    /// exits non-zero; the temp script is always deleted afterwards.
    /// </summary>
    private async Task RunPowerShellScriptAsync(string script, string action)
    {
        var scriptPath = Path.ChangeExtension(Path.GetTempFileName(), ".ps1");
        // UTF-16 with a byte order mark lets Windows PowerShell read the non-ASCII shortcut names
        // in the cleanup script correctly.
        await File.WriteAllTextAsync(scriptPath, script, System.Text.Encoding.Unicode);
        _logger?.Info($"PowerShell action '{action}' script={scriptPath}");

        try
        {
            var powerShellPath = ResolvePowerShellPath();
            var workingDir = Environment.SystemDirectory;
            _logger?.Info($"PowerShell action '{action}' exe={powerShellPath} workingDir={workingDir}");

            // Bypass lets the script run whatever the machine's execution policy is; no window
            // opens and output is captured for the log.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = powerShellPath,
                Arguments = $"-ExecutionPolicy Bypass -NonInteractive -File \"{scriptPath}\"",
                WorkingDirectory = workingDir,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }) ?? throw new InvalidOperationException($"Failed to start PowerShell for {action}.");

            // Both streams are drained before waiting for exit, so a full output pipe cannot block
            // the child while the installer waits.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var output = await outputTask;
            var error = await errorTask;
            _logger?.Info($"PowerShell action '{action}' exitCode={process.ExitCode}");
            if (!string.IsNullOrWhiteSpace(output))
            {
                _logger?.Info($"PowerShell stdout: {output.Trim()}");
            }
            if (!string.IsNullOrWhiteSpace(error))
            {
                _logger?.Warn($"PowerShell stderr: {error.Trim()}");
            }
            // Checked after logging so stderr is already recorded when the step fails.
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"{action} failed, PowerShell exit code: {process.ExitCode}");
            }
        }
        finally
        {
            // Delete errors are only logged, so a leftover temp file never hides the real result
            // of the script.
            try
            {
                File.Delete(scriptPath);
                _logger?.Info($"Deleted temp PowerShell script: {scriptPath}");
            }
            catch (Exception ex)
            {
                _logger?.Warn($"Failed to delete temp PowerShell script {scriptPath}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Prefers an absolute path so a stray powershell.exe elsewhere on PATH or in the working
    /// directory is not used.
    /// </summary>
    private string ResolvePowerShellPath()
    {
        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // From a 32-bit process, sysnative reaches the 64-bit System32; in a 64-bit process it
        // does not exist and the next candidates apply.
        var candidates = new[]
        {
            Path.Combine(windowsDir, "sysnative", "WindowsPowerShell", "v1.0", "powershell.exe"),
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            Path.Combine(windowsDir, "System32", "WindowsPowerShell", "v1.0", "powershell.exe")
        };

        foreach (var path in candidates)
        {
            if (File.Exists(path))
            {
                return path;
            }
        }

        _logger?.Warn("无法定位 powershell.exe 绝对路径，回退使用裸名由系统解析。");
        return "powershell.exe";
    }

    /// <summary>
    /// PowerShell single-quoted strings escape a quote by doubling it, e.g. a'b becomes a''b.
    /// </summary>
    private static string EscapePowerShellSingleQuotedString(string value) => value.Replace("'", "''");

    /// <summary>
    /// Creating this class instantiates the shell link COM object named by the GUID; it is then
    /// cast to the interfaces below.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class CShellLink { }

    /// <summary>
    /// Method order must match the native vtable exactly, since calls are dispatched by position,
    /// not by name.
    /// </summary>
    [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyStore
    {
        void GetCount(out uint cProps);
        void GetAt(uint iProp, out PROPERTYKEY pkey);
        void GetValue(ref PROPERTYKEY key, out PROPVARIANT pv);
        void SetValue(ref PROPERTYKEY key, ref PROPVARIANT pv);
        void Commit();
    }

    /// <summary>
    /// Used to load and save the .lnk file behind the shell link object.
    /// </summary>
    [ComImport, Guid("0000010b-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid pClassID);
        [PreserveSig]
        int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, int dwMode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName,
            [MarshalAs(UnmanagedType.Bool)] bool fRemember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
    }

    /// <summary>
    /// Declared in native vtable order; reordering or dropping a member would make every later call
    /// hit the wrong method.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    /// <summary>
    /// Identifies a shell property by format GUID plus property id.
    /// </summary>
    private struct PROPERTYKEY
    {
        public Guid fmtid;
        public uint pid;
    }

    /// <summary>
    /// Laid out by hand: a type tag, three reserved words, then two pointer-sized fields so the
    /// struct matches the native size; only p is used here, holding the string pointer.
    /// </summary>
    private struct PROPVARIANT
    {
        public ushort vt;
        public ushort wReserved1;
        public ushort wReserved2;
        public ushort wReserved3;
        public IntPtr p;
        public IntPtr p2;
    }
}
