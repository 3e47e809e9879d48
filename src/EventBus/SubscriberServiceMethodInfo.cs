namespace Core.RabbitMQBus.EventBus
{
    /// <summary>
    /// Holds what is needed to invoke a handler by reflection for one queue.
    /// </summary>
    public class SubscriberServiceMethodInfo
    {
        /// <summary>
        /// 查询方法所在类实例化后的对象
        /// </summary>
        public object SubscriberService { get; set; }

        /// <summary>
        /// 查询方法
        /// </summary>
        public System.Reflection.MethodInfo MethodInfo { get; set; }

        /// <summary>
        /// 查询方法中的Request类型
        /// </summary>
        public System.Type MethodParameterType { get; set; }
    }
}
