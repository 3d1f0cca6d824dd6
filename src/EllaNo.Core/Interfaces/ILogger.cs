using System.Runtime.CompilerServices;

namespace EllaNo.Core.Interfaces;

public interface ILogger
{
    void LogError(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "");
    void LogException(Exception ex, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "");
    void LogInformation(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "");
    void Log<TState>(LogLevels logLevel, TState state, Exception exception, Func<TState, Exception, string> formatter);
    bool IsEnabled(LogLevels logLevel);
    IDisposable BeginScope<TState>(TState state);
}
