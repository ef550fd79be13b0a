/*
 * Minimal logging contract: debug text, and errors with an optional exception.
 */
namespace ZalveBex.Core.Logging;

public interface IAppLogger
{
    void LogDebug(string message);
    void LogError(string message, Exception? exception = null);
}
