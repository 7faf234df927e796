using Serilog;

namespace Welletec.SysDiagnostic.Sender.Service;

public static class TimedSend
{
    /// <summary>
    /// Запускает отправку в фоне и ограничивает её wall-clock таймаутом.
    /// Даёт true, если отправка завершилась успешно в пределах timeout.
    /// Даёт false, если отправка не уложилась в timeout.
    /// </summary>
    public static async Task<bool> TrySendAsync<T>(
        IBaseSender<T> sender, T source, string target, TimeSpan timeout, ILogger logger)
    {
        try
        {
            // WaitAsync only stops waiting: after a timeout the send keeps running in the
            // background and its outcome is discarded. Exceptions thrown by Send are not caught
            // here.
            return await Task.Run(() => sender.Send(source, target))
                .WaitAsync(timeout);
        }
        catch (TimeoutException ex)
        {
            logger.Warning(ex, "Send exceeded wall-clock timeout of {Timeout}s, will fall back to local output", timeout.TotalSeconds);
            return false;
        }
    }
}
