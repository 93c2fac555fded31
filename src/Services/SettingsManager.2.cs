using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.Services;

/// <summary>
/// 設定の暗号化保存・復元を管理
/// </summary>
public class SettingsManager : ISettingsManager
{
    private readonly object _settingsLock = new();
    
    private static string SettingsFilePath => Path.Combine(AppConstants.AppDataDir, "settings.json");

    /// <summary>
    /// トークンとシークレットを暗号化して保存（アトミック）
    /// </summary>
    public bool Save(string token, string secret)
    {
        lock (_settingsLock)
        {
            try
            {
            // DPAPI で暗号化（ユーザー単位）
            var tokenBytes = Encoding.UTF8.GetBytes(token);
            var secretBytes = Encoding.UTF8.GetBytes(secret);

            var encryptedToken = ProtectedData.Protect(
                tokenBytes,
                null,
                DataProtectionScope.CurrentUser);

            var encryptedSecret = ProtectedData.Protect(
                secretBytes,
                null,
                DataProtectionScope.CurrentUser);

            var settings = new AppSettings
            {
                EncryptedToken = Convert.ToBase64String(encryptedToken),
                EncryptedSecret = Convert.ToBase64String(encryptedSecret)
            };

            var json = JsonSerializer.Serialize(settings, JsonOptions);
            // アトミック書き込みを使用
            var success = FileHelper.WriteAtomically(SettingsFilePath, json);
            
            if (success)
            {
                // 保存成功後にアクセス制限を設定
                RestrictFileAccess(SettingsFilePath);
            }

            return success;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 暗号化されたトークンとシークレットを復元
    /// </summary>
    public (string token, string secret)? Load()
    {
        lock (_settingsLock)
        {
            if (!File.Exists(SettingsFilePath))
                return null;

            try
            {
                var json = File.ReadAllText(SettingsFilePath, Encoding.UTF8);
            var settings = JsonSerializer.Deserialize<AppSettings>(json);

            if (settings == null || string.IsNullOrEmpty(settings.EncryptedToken)
                || string.IsNullOrEmpty(settings.EncryptedSecret))
                return null;

            var encryptedToken = Convert.FromBase64String(settings.EncryptedToken);
            var encryptedSecret = Convert.FromBase64String(settings.EncryptedSecret);

            var tokenBytes = ProtectedData.Unprotect(
                encryptedToken,
                null,
                DataProtectionScope.CurrentUser);

            var secretBytes = ProtectedData.Unprotect(
                encryptedSecret,
                null,
                DataProtectionScope.CurrentUser);

            return (Encoding.UTF8.GetString(tokenBytes), Encoding.UTF8.GetString(secretBytes));
            }
            catch (CryptographicException)
            {
                // 復号失敗（ユーザー変更等）
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// 設定ファイルが存在するか確認
    /// </summary>
    public bool HasSettings() => File.Exists(SettingsFilePath);

    /// <summary>
    /// 設定を削除
    /// </summary>
    public void Delete()
    {
        lock (_settingsLock)
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                    File.Delete(SettingsFilePath);
            }
            catch { }
        }
    }
    
    /// <summary>
    /// ファイルのアクセス権限を現在のユーザーのみに制限
    /// </summary>
    private static void RestrictFileAccess(string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            var fileSecurity = fileInfo.GetAccessControl();
            
            // 継承を無効化し、継承されたルールは引き継がない
            fileSecurity.SetAccessRuleProtection(true, false);
            
            // 既存のアクセスルールをすべて削除
            var rules = fileSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in rules)
            {
                fileSecurity.RemoveAccessRule(rule);
            }
            
            // 現在のユーザーにフルアクセスを付与
            var currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            if (currentUser != null)
            {
                fileSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    currentUser,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
            }
            
            fileInfo.SetAccessControl(fileSecurity);
        }
        catch
        {
            // アクセス権限の設定に失敗しても処理を続行
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = JsonOptionsProvider.ReadWriteOptions;
}
