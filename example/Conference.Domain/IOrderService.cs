/*
 * The contract OrderService implements and is registered under in the example program.
 */
using System.Threading.Tasks;
using Core.RabbitMQBus.Common;

namespace Conference.Domain
{
    public interface IOrderService
    {
        Task<ExecuteMethodResult> Created(Order order);
    }
}
