namespace Conference.Domain
{
    /// <summary>
    /// The message that the example publishes.
    /// </summary>
    public class Order
    {
        public string Name { get; set; }
    }
}
