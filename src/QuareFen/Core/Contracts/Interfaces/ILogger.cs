/*
 * Logs a message with an optional exception at info, warning or error severity.
 */
namespace QuareFen.Core.Contracts.Interfaces;

public interface ILogger
{
    void LogInfo(string message, Exception exception = null);

    void LogWarn(string message, Exception exception = null);

    void LogError(string message, Exception exception = null);
}
