/*
 * Appends timestamped lines to a log file beside the program, with errors going to a separate
 * file. Writes happen synchronously under one lock, and the task-returning methods return already
 * completed tasks.
 */
namespace QXLib;

/// <summary>
/// Writes timestamped lines to QXLog.log beside the program, errors to QXLog.err.log.
/// </summary>
public static class QXLog
{
    private static readonly object _lockObject = new();

    public static Task AddLog(string message)
    {
        Write("QXLog.log", message);
        return Task.CompletedTask;
    }

    public static Task AddLogAsync(string message) => AddLog(message);

    public static Task<bool> AddErrLogAsync(string message)
    {
        Write("QXLog.err.log", message);
        return Task.FromResult(true);
    }

    private static void Write(string fileName, string message)
    {
        lock (_lockObject)
        {
            // Each line is the local time to milliseconds, a space, the message and a newline.
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, fileName), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
    }
}
