using System.Threading.Tasks;

namespace Core.RabbitMQBus.Log
{
    /// <summary>
    /// Writes an entry, a title and a message, to the log server.
    /// </summary>
    public interface ILoggerHelper
    {
        void LogInfo(string title, string message);

        Task LogInfoAsync(string title, string message);
    }
}
