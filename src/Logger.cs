/*
 * Writes timestamped, level-tagged lines to a log under the profiles store directory, with one
 * lock serializing every writer. Before each append, a file of 1 MiB or more is moved to a single
 * ".1" backup that replaces any earlier one. Logging failures are swallowed, so callers never get
 * exceptions from diagnostics.
 */
using System.IO;
using System.Text;

namespace QuabeLio;

/// <summary>Append-only diagnostic log with a single rolling backup when the file grows past <see cref="MaxLogBytes"/>.</summary>
internal static class Logger
{
    /// <summary>
    /// Checked before each append, so the live file can pass 1 MiB by up to one entry before the
    /// next write rotates it.
    /// </summary>
    private const long MaxLogBytes = 1_048_576;
    private static readonly object Gate = new();

    internal static string LogDirectory => Path.Combine(ProfilesPersistence.StoreDirectory, "logs");

    internal static string LogFilePath => Path.Combine(LogDirectory, "ironsync.log");

    private static string RolledLogFilePath => Path.Combine(LogDirectory, "ironsync.log.1");

    internal static void Info(string message) => Write("INFO ", message, null);

    internal static void Warn(string message, Exception? exception = null) => Write("WARN ", message, exception);

    internal static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    internal static void Debug(string message)
    {
        // Debug entries are dropped unless verbose file logging is enabled in app settings.
        if (!AppSettingsStore.IsVerboseFileLogging)
        {
            return;
        }

        Write("DEBUG", message, null);
    }

    private static void Write(string level, string message, Exception? exception)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                // Rotation runs inside the lock so two writers cannot both try to move the file.
                RotateIfNeeded();
                StringBuilder builder = new(256);
                builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                builder.Append(' ').Append(level);
                builder.Append(" [pid=").Append(Environment.ProcessId).Append("] ");
                builder.AppendLine(message);
                if (exception is not null)
                {
                    builder.AppendLine(exception.ToString());
                }

                File.AppendAllText(LogFilePath, builder.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    private static void RotateIfNeeded()
    {
        try
        {
            FileInfo info = new(LogFilePath);
            if (!info.Exists || info.Length < MaxLogBytes)
            {
                return;
            }

            // The old backup is deleted first because the two-argument File.Move throws when the
            // target already exists.
            if (File.Exists(RolledLogFilePath))
            {
                File.Delete(RolledLogFilePath);
            }

            File.Move(LogFilePath, RolledLogFilePath);
        }
        catch
        {
        }
    }
}
