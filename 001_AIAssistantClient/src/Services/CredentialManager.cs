/*
 * Stores one device token on disk, encrypted with Windows DPAPI in CurrentUser scope, so only the
 * same Windows user account can decrypt it. Save, load and delete all use one fixed per-user path.
 * Each reports failure through its return value (false or null) rather than throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 凭据管理服务 — 保存 / 读取 / 删除设备令牌
    /// 使用 ProtectedData (DPAPI) 加密存储 token
    /// </summary>
    public class CredentialManager
    {
        /// <summary>
        /// Resolved once when the type initializes: the AIAssistantClient folder under the user's
        /// roaming application data, file token.dat.
        /// </summary>
        private static readonly string TokenFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AIAssistantClient",
            "token.dat"
        );

        /// <summary>
        /// 保存设备令牌（加密存储）
        /// </summary>
        public bool SaveDeviceToken(string token)
        {
            try
            {
                var dir = Path.GetDirectoryName(TokenFilePath)!;
                // Needed before the first save. CreateDirectory does nothing if the directory
                // already exists.
                Directory.CreateDirectory(dir);

                var plainBytes = Encoding.UTF8.GetBytes(token);
                // No extra entropy is passed, so the same user scope alone is enough to decrypt.
                var encryptedBytes = ProtectedData.Protect(
                    plainBytes,
                    null,
                    DataProtectionScope.CurrentUser
                );

                // Overwrites any previously stored token.
                File.WriteAllBytes(TokenFilePath, encryptedBytes);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("[CredentialManager] 保存 token 失败: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// 加载设备令牌（解密读取）
        /// </summary>
        public string? LoadDeviceToken()
        {
            try
            {
                if (!File.Exists(TokenFilePath))
                    return null;

                var encryptedBytes = File.ReadAllBytes(TokenFilePath);
                var plainBytes = ProtectedData.Unprotect(
                    encryptedBytes,
                    null,
                    DataProtectionScope.CurrentUser
                );

                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                // A missing file, an unreadable file and a blob that fails to decrypt (for example
                // one written by another Windows user) all become null. Callers cannot tell these
                // cases apart, and unlike a failed save, nothing is logged.
                return null;
            }
        }

        /// <summary>
        /// 删除设备令牌
        /// </summary>
        public bool DeleteDeviceToken()
        {
            try
            {
                if (File.Exists(TokenFilePath))
                {
                    File.Delete(TokenFilePath);
                }
                // Also returns true when there was no file to delete.
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
