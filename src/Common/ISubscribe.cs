namespace Core.RabbitMQBus.Common
{
    /// <summary>
    /// Marks a class whose [Subscribe] methods RabbitMQRegisterSubscriber registers.
    /// </summary>
    public interface ISubscribe
    {
    }
}
