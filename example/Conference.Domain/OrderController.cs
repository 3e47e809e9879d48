/*
 * Writes each shipped Order's name to the console and always reports success, so by
 * ExecuteMethodResult's rule every delivery is acked rather than requeued.
 */
using System;
using System.Threading.Tasks;
using Core.RabbitMQBus.Common;
using Microsoft.AspNetCore.Mvc;

namespace Conference.Domain
{
    /// <summary>
    /// Handles the orders published to "order.shipped".
    /// </summary>
    public class OrderController : ControllerBase
    {
        [Subscribe("order.shipped")]
        public Task<ExecuteMethodResult> Shipped(Order order)
        {
            Console.WriteLine($"OrderController received: {order.Name}");
            return Task.FromResult(new ExecuteMethodResult { IsSucceed = true });
        }
    }
}
