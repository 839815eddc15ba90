using System;
using System.Threading;
using System.Threading.Tasks;

namespace Common.ServiceBus.Example
{
    /// <summary>
    /// The message that the example publishes.
    /// </summary>
    public interface IRecordSaved
    {
        Guid Id { get; }

        string Name { get; }
    }

    /// <summary>
    /// Prints each record received from RabbitMQ and sends Create for its id to the SignalR hub.
    /// Arguments: the broker URI and the hub url.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var rabbitUri = new Uri(args[0]);
            var dispatcher = new SignalrDispatcher(args[1], "RecordHub");
            // Connects before the messages arrive, since two first sends at once race on the connection.
            dispatcher.Start();
            var pending = new CountdownEvent(2);
            var receiver = new ReceiveOnlyMessageBus<IRecordSaved>(rabbitUri, "guest", "guest", "example_records", async message =>
            {
                Console.WriteLine($"Received {message.Name} {message.Id}");
                await dispatcher.SendCreateMessage(message.Id);
                pending.Signal();
            });
            await receiver.StartBus();

            var sender = new SendOnlyMessageBus(rabbitUri, "guest", "guest");
            await sender.PublishEvent<IRecordSaved>(new { Id = Guid.NewGuid(), Name = "first" });
            await sender.PublishEvent<IRecordSaved>(new { Id = Guid.NewGuid(), Name = "second" });

            pending.Wait(TimeSpan.FromSeconds(60));
            await receiver.StopBus();
            dispatcher.Stop();
        }
    }
}
