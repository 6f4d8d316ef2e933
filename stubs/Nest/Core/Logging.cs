// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;

namespace Nest.Core.Logging;

public enum LogTier { DEBUG }

public enum LogLevel { Debug }

public interface ILogger { }

public static class Logger
{
    public enum LogLevel { Verbose }
    public enum Verbosity { Normal }
    public enum Level { DEBUG }

    // False silences every message (the host or a test may turn it off).
    public static bool Enabled = true;

    private static void Write(string tag, string message)
    {
        if (Enabled) Console.Error.WriteLine($"[{tag}] {message}");
    }

    public static void Log(string message) => Write("Log", message);
    public static void Log(string message, int level) => Write("Log " + level, message);
    public static void Log(string message, LogTier tier) => Write(tier.ToString(), message);
    public static void Log(string message, Nest.Core.Logging.LogLevel level) => Write(level.ToString(), message);
    public static void Log(string message, LogLevel level) => Write(level.ToString(), message);
    public static void Log(string message, Verbosity verbosity) => Write(verbosity.ToString(), message);
    public static void Log(string message, Level level) => Write(level.ToString(), message);
    public static void LogWarning(string message) => Write("Warning", message);
    public static void LogError(string message) => Write("Error", message);
}
