using System.IO;

namespace SwitchBotWin.Services;

public static class FileHelper
{
    /// <summary>
    /// アトミック書き込み（tempファイル→Move）
    /// </summary>
    public static bool WriteAtomically(string filePath, string content)
    {
        string? tempPath = null;
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            tempPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(tempPath, content, System.Text.Encoding.UTF8);
            File.Move(tempPath, filePath, true);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (tempPath != null && File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// ファイルロック時のリトライ付き実行
    /// </summary>
    public static T ExecuteWithFileRetry<T>(Func<T> action, int maxRetries = 3, int delayMs = 50)
    {
        int retries = 0;
        while (true)
        {
            try
            {
                return action();
            }
            catch (IOException) when (retries < maxRetries)
            {
                retries++;
                Thread.Sleep(delayMs);
            }
            catch (UnauthorizedAccessException) when (retries < maxRetries)
            {
                retries++;
                Thread.Sleep(delayMs);
            }
        }
    }
}

public static class JsonOptionsProvider
{
    public static readonly System.Text.Json.JsonSerializerOptions ReadWriteOptions = CreateReadWriteOptions();
    public static readonly System.Text.Json.JsonSerializerOptions ApiOptions = CreateApiOptions();

    private static System.Text.Json.JsonSerializerOptions CreateReadWriteOptions()
    {
        var jsonOptions = new System.Text.Json.JsonSerializerOptions();
        jsonOptions.WriteIndented = true;
        jsonOptions.PropertyNameCaseInsensitive = true;
        jsonOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
        return jsonOptions;
    }

    private static System.Text.Json.JsonSerializerOptions CreateApiOptions()
    {
        var jsonOptions = new System.Text.Json.JsonSerializerOptions();
        jsonOptions.WriteIndented = false;
        jsonOptions.PropertyNameCaseInsensitive = true;
        return jsonOptions;
    }
}
