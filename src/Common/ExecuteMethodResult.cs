namespace Core.RabbitMQBus.Common
{
    /// <summary>
    /// What a [Subscribe] handler returns: IsSucceed acks the message, otherwise Message is logged
    /// and the message is requeued.
    /// </summary>
    public class ExecuteMethodResult
    {
        public bool IsSucceed { get; set; }

        public string Message { get; set; }
    }
}
