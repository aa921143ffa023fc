/*
 * Runs a delegate and turns any exception into a logged error instead of letting it propagate; the
 * generic form returns a freshly constructed T on failure.
 */
namespace LorbeLix.Foundation;

using Microsoft.Extensions.Logging;

public static class Safe
{
    public static void Call(Action action, Func<string>? messageFunc = null)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            var logger = Context.Logger;
            // The message factory may itself throw, so its failure is caught and both exception
            // messages are logged on separate lines.
            try
            {
                string message = messageFunc?.Invoke() ?? "Operation failed.";
                logger.LogError("{message} Error: {exception}", message, ex.Message);
            }
            catch (Exception ex2)
            {
                logger.LogError("Error: {exception}", ex.Message);
                logger.LogError("Error: {exception}", ex2.Message);
            }
        }
    }

    public static T Call<T>(Func<T> func, Func<string>? messageFunc = null)
        where T : class, new()
    {
        try
        {
            return func();
        }
        catch (Exception ex)
        {
            var logger = Context.Logger;
            try
            {
                string message = messageFunc?.Invoke() ?? "Operation failed.";
                // Unlike the void overload, this passes the exception object itself to the logger,
                // so its full details reach the log.
                logger.LogError(ex, "{message} Error: {exception}", message, ex.Message);
            }
            catch (Exception ex2)
            {
                logger.LogError(ex, "Error: {exception}", ex.Message);
                logger.LogError(ex2, "Error: {exception}", ex2.Message);
            }
        }
        return new T();
    }
}
