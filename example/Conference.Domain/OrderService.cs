using System;
using System.Threading.Tasks;
using Core.RabbitMQBus.Common;

namespace Conference.Domain
{
    /// <summary>
    /// Handles the orders published to "order.created"; an empty name fails and is redelivered.
    /// </summary>
    public class OrderService : IOrderService, ISubscribe
    {
        [Subscribe("order.created")]
        public Task<ExecuteMethodResult> Created(Order order)
        {
            Console.WriteLine($"OrderService received: {order.Name}");
            if (string.IsNullOrEmpty(order.Name))
            {
                return Task.FromResult(new ExecuteMethodResult { IsSucceed = false, Message = "the order's name is empty" });
            }
            return Task.FromResult(new ExecuteMethodResult { IsSucceed = true });
        }
    }
}
