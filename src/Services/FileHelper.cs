/*
 * Writes a file by way of a uniquely named temporary file beside the target, and retries file work
 * that fails with IO or access errors. DeviceManager uses WriteAtomically to save its cache file
 * and ExecuteWithFileRetry to read it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace SwitchBotWin.Services
{
    public static class FileHelper
    {
        /// <summary>
        /// Never throws: a failed directory creation, write or move all return false.
        /// </summary>
        public static bool WriteAtomically(string filePath, string content)
        {
            string? tempPath = null;

            try
            {
                string? directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The N format writes the GUID as 32 hex digits without hyphens, giving each call
                // its own temp file.
                tempPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
                File.WriteAllText(tempPath, content, Encoding.UTF8);
                // The target is only replaced after the full content has been written, so a failed
                // write leaves the previous file in place.
                File.Move(tempPath, filePath, overwrite: true);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // After a successful move the temp path no longer exists, so it is only deleted
                // when the write or the move failed.
                if (tempPath != null && File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// With the defaults the action runs up to four times, with 50 ms pauses between attempts.
        /// The fourth IOException or UnauthorizedAccessException is rethrown, and any other
        /// exception escapes on the first attempt.
        /// </summary>
        public static T ExecuteWithFileRetry<T>(Func<T> action, int maxRetries = 3, int delayMs = 50)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    return action();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    attempt++;
                    if (attempt > maxRetries)
                    {
                        throw;
                    }
                    Thread.Sleep(delayMs);
                }
            }
        }
    }
}
