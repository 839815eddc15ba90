using System.Threading.Tasks;

namespace Common.ServiceBusInterface
{
    /// <summary>
    /// A bus that only publishes.
    /// </summary>
    public interface ISendOnlyMessageBus
    {
        Task PublishEvent<T>(object dtoEvent) where T : class;
    }
}
