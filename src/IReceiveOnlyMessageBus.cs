using System.Threading.Tasks;

namespace Common.ServiceBusInterface
{
    /// <summary>
    /// A bus that only receives, from StartBus until StopBus.
    /// </summary>
    public interface IReceiveOnlyMessageBus
    {
        Task StartBus();

        Task StopBus();
    }
}
