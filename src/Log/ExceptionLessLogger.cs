using System.Threading.Tasks;
using Exceptionless;

namespace Core.RabbitMQBus.Log
{
    /// <summary>
    /// Submits each entry as an Info log through the Exceptionless client.
    /// </summary>
    public class ExceptionLessLogger : ILoggerHelper
    {
        public void LogInfo(string title, string message)
        {
            ExceptionlessClient.Default.SubmitLog(title, message, "Info");
        }

        public Task LogInfoAsync(string title, string message)
        {
            LogInfo(title, message);
            return Task.CompletedTask;
        }
    }
}
