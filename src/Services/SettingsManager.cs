/*
 * Saves the API token and secret to settings.json as DPAPI-encrypted, Base64-encoded strings in an
 * AppSettings record, and reads them back. Save encrypts for the current Windows user, writes the
 * file atomically, then cuts the file ACL down to that user. Load reverses the encoding and
 * decryption, and Delete removes the file. Save, Load and Delete serialize on _settingsLock, while
 * HasSettings only checks that the file exists. Failures come back as false or null rather than as
 * exceptions.
 */
using SwitchBotWin.Models;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.Services;

public class SettingsManager : ISettingsManager
{
    private static string SettingsFilePath =>
        Path.Combine(AppConstants.AppDataDir, "settings.json");

    // JsonSerializerOptions は CA1869 警告を避けるため JsonOptionsProvider で共有
    private static readonly JsonSerializerOptions JsonOptions = JsonOptionsProvider.ReadWriteOptions;

    private readonly object _settingsLock = new();

    /// <summary>
    /// token と secret を Windows DPAPI で暗号化して保存する
    /// </summary>
    public bool Save(string token, string secret)
    {
        lock (_settingsLock)
        {
        try
        {
            // CurrentUser scope means only the same Windows account can decrypt; null entropy
            // means no extra value is needed to reverse it.
            var encryptedToken = ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(token),
                null,
                DataProtectionScope.CurrentUser);

            var encryptedSecret = ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(secret),
                null,
                DataProtectionScope.CurrentUser);

            var settings = new AppSettings
            {
                EncryptedToken = Convert.ToBase64String(encryptedToken),
                EncryptedSecret = Convert.ToBase64String(encryptedSecret)
            };

            var json = JsonSerializer.Serialize(settings, JsonOptions);
            // The ACL is applied only after a successful write, to the file that was just written.
            var saved = FileHelper.WriteAtomically(SettingsFilePath, json);

            if (saved)
            {
                RestrictFileAccess(SettingsFilePath);
            }

            return saved;
        }
        catch
        {
            return false;
        }
        }
    }

    /// <summary>
    /// 保存されたトークンとシークレットを読み込む
    /// </summary>
    public (string Token, string Secret)? Load()
    {
        lock (_settingsLock)
        {
        if (!File.Exists(SettingsFilePath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(SettingsFilePath, System.Text.Encoding.UTF8);
            var settings = JsonSerializer.Deserialize<AppSettings>(json);

            // A record missing either value is treated the same as having no settings.
            if (settings is null || string.IsNullOrEmpty(settings.EncryptedToken) ||
                string.IsNullOrEmpty(settings.EncryptedSecret))
            {
                return null;
            }

            // Bad Base64 throws a FormatException, which the general catch turns into null; data
            // that DPAPI can't decrypt, such as data from another user, lands in the
            // CryptographicException catch.
            var tokenBytes = ProtectedData.Unprotect(
                Convert.FromBase64String(settings.EncryptedToken),
                null,
                DataProtectionScope.CurrentUser);

            var secretBytes = ProtectedData.Unprotect(
                Convert.FromBase64String(settings.EncryptedSecret),
                null,
                DataProtectionScope.CurrentUser);

            return (
                System.Text.Encoding.UTF8.GetString(tokenBytes),
                System.Text.Encoding.UTF8.GetString(secretBytes)
            );
        }
        catch (CryptographicException)
        {
            // 暗号化データが壊れている場合
            return null;
        }
        catch (Exception)
        {
            return null;
        }
        }
    }

    /// <summary>
    /// 設定ファイルが存在するかチェック
    /// </summary>
    public bool HasSettings() => File.Exists(SettingsFilePath);

    /// <summary>
    /// 設定ファイルを削除（ログアウト時）
    /// </summary>
    public void Delete()
    {
        lock (_settingsLock)
        {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                File.Delete(SettingsFilePath);
            }
        }
        catch
        {
            // ファイル削除に失敗しても続行
        }
        }
    }

    /// <summary>
    /// 設定ファイルへのアクセス権を現在のユーザーに限定する。
    /// DPAPI で暗号化して保護しているが、予防的に ACL でも限定する。
    /// </summary>
    private static void RestrictFileAccess(string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            var acl = fileInfo.GetAccessControl();

            // Turns off inheritance and drops the inherited rules instead of copying them as
            // explicit ones.
            acl.SetAccessRuleProtection(true, false);

            // Explicit rules are removed too, so only the rule added below remains.
            var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
            {
                acl.RemoveAccessRule(rule);
            }

            // If no user SID is available, the ACL is saved with no allow rules at all.
            var currentUser = WindowsIdentity.GetCurrent().User;
            if (currentUser is not null)
            {
                var accessRule = new FileSystemAccessRule(
                    currentUser,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow);
                acl.AddAccessRule(accessRule);
            }

            fileInfo.SetAccessControl(acl);
        }
        catch
        {
            // ACL 設定に失敗しても続行（ファイル自体は DPAPI で保護済み）
        }
    }

}
