/*
 * Round-trips anonymous objects shaped like IOrderPlaced through the RabbitMQ bus on localhost and
 * checks what the receiving callbacks saw. Each callback built by Receiver adds "id name" to the
 * shared _received collection. Next blocks on that collection until a line for one of the given
 * ids turns up, and it consumes every line it passes over. One test checks that both published
 * messages arrive. The other makes the callback throw and then expects the same message to be read
 * again from the queue with the _error suffix.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Common.ServiceBus.Tests
{
    /// <summary>
    /// The message that the tests publish.
    /// </summary>
    public interface IOrderPlaced
    {
        Guid Id { get; }

        string Name { get; }
    }

    /// <summary>
    /// Publishes through SendOnlyMessageBus and receives through ReceiveOnlyMessageBus on the local broker.
    /// </summary>
    public class MessageBusTests
    {
        private static readonly Uri RabbitUri = new Uri("rabbitmq://localhost/");

        /// <summary>
        /// Shared by every receiver a test creates, so lines from the failing receiver and from its
        /// error-queue receiver arrive in one stream.
        /// </summary>
        private readonly BlockingCollection<string> _received = new BlockingCollection<string>();

        private ReceiveOnlyMessageBus<IOrderPlaced> Receiver(string queueName, bool fail = false)
        {
            return new ReceiveOnlyMessageBus<IOrderPlaced>(RabbitUri, "guest", "guest", queueName, message =>
            {
                _received.Add(message.Id + " " + message.Name);
                // The line is added before the throw, so Next still sees the failing attempt.
                return fail ? throw new InvalidOperationException() : Task.CompletedTask;
            });
        }

        // Queues outlive a run and all take IOrderPlaced, so messages of other tests are skipped.
        private Task<string> Next(params Guid[] ids)
        {
            var timeout = new CancellationTokenSource(30000).Token;
            // Task.Run keeps the blocking enumeration off the caller. The token's 30 second timer
            // starts when it is created, and when it fires the enumeration throws
            // OperationCanceledException instead of waiting forever.
            return Task.Run(() => _received.GetConsumingEnumerable(timeout).First(m => ids.Any(id => m.StartsWith(id.ToString()))));
        }

        [Fact]
        public async Task PublishedEventsReachTheCallback()
        {
            var receiver = Receiver("bus_tests_received");
            await receiver.StartBus();
            var sender = new SendOnlyMessageBus(RabbitUri, "guest", "guest");
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();

            await sender.PublishEvent<IOrderPlaced>(new { Id = first, Name = "first" });
            await sender.PublishEvent<IOrderPlaced>(new { Id = second, Name = "second" });

            // Arrival order is not fixed, so both calls accept either id and are awaited one after
            // the other.
            var both = new[] { await Next(first, second), await Next(first, second) };
            await receiver.StopBus();
            // The key is false for "first" and true for "second", and false sorts first, so the
            // order matches the expected array whichever message came first.
            Assert.Equal(new[] { first + " first", second + " second" }, both.OrderBy(m => m.EndsWith("second")));
        }

        [Fact]
        public async Task MessageWhoseCallbackThrowsLandsInTheErrorQueue()
        {
            // The error queue, once bound to IOrderPlaced, would get the message straight from the publish.
            using (var connection = new RabbitMQ.Client.ConnectionFactory().CreateConnection())
            {
                // Passing false for ifUnused and ifEmpty deletes the queue even if it has
                // consumers or holds messages, so earlier runs leave nothing in it.
                connection.CreateModel().QueueDelete("bus_tests_failing_error", false, false);
            }
            var failing = Receiver("bus_tests_failing", fail: true);
            await failing.StartBus();
            var id = Guid.NewGuid();

            await new SendOnlyMessageBus(RabbitUri, "guest", "guest").PublishEvent<IOrderPlaced>(new { Id = id, Name = "bad" });

            // This is the failing callback's own record of the message.
            Assert.Equal(id + " bad", await Next(id));
            var errors = Receiver("bus_tests_failing_error");
            await errors.StartBus();
            // A second record with the same id can only come from the error-queue receiver, which
            // shows the failed message was moved there.
            Assert.Equal(id + " bad", await Next(id));
            await failing.StopBus();
            await errors.StopBus();
        }
    }
}
