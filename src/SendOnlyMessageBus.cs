/*
 * Builds a RabbitMQ-backed MassTransit bus with JSON serialization and no receive endpoint, so
 * this class only publishes events.
 */
using System;
using System.Threading.Tasks;
using Common.ServiceBusInterface;
using MassTransit;
using MassTransit.RabbitMqTransport;

namespace Common.ServiceBus
{
    public class SendOnlyMessageBus : ISendOnlyMessageBus
    {
        private readonly IBusControl _bus;

        public SendOnlyMessageBus(Uri rabbitUri, string userName, string passWord)
        {
            _bus = Bus.Factory.CreateUsingRabbitMq(sb =>
            {
                sb.Host(rabbitUri, h =>
                {
                    h.Username(userName);
                    h.Password(passWord);
                });

                sb.UseJsonSerializer();

            });
        }

        public async Task PublishEvent<T>(object dtoEvent) where T : class
        {
            // Publish<T> with an object argument builds a message of type T from dtoEvent's
            // properties, so routing follows T rather than dtoEvent's runtime type.
            await _bus.Publish<T>(dtoEvent);
        }
    }
}
