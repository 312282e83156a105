namespace Tweaker.Core.Logging;

/// <summary>Where the app writes its diagnostics. Implementations are thread-safe and never throw.</summary>
public interface ILog
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message, Exception? exception = null);
    void Error(string message, Exception? exception = null);
}

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error,
}
