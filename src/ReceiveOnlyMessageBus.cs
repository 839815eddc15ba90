/*
 * Receives messages of type TCommandOrEvent from a RabbitMQ queue through a MassTransit bus with
 * JSON serialization. The constructor configures the host, the credentials and one receive
 * endpoint whose handler passes each message to the supplied callback. No message reaches the
 * callback until StartBus has run.
 */
using System;
using System.Threading.Tasks;
using Common.ServiceBusInterface;
using MassTransit;
using MassTransit.RabbitMqTransport;

namespace Common.ServiceBus
{
    public class ReceiveOnlyMessageBus<TCommandOrEvent> : IReceiveOnlyMessageBus where TCommandOrEvent : class
    {
        private readonly IBusControl _bus;
        /// <summary>
        /// Set only by StartBus, so StopBus needs StartBus to have run first.
        /// </summary>
        private BusHandle _busHandle;

        public ReceiveOnlyMessageBus(Uri rabbitUri, string userName, string passWord, string queueName, Func<TCommandOrEvent, Task> callbackFunc)
        {
            _bus = Bus.Factory.CreateUsingRabbitMq(sb =>
            {
                sb.Host(rabbitUri, h =>
                {
                    h.Username(userName);
                    h.Password(passWord);
                });

                sb.UseJsonSerializer();

                sb.ReceiveEndpoint(queueName, e =>
                {
                    // Only the message body reaches the callback; the consume context and its
                    // headers do not.
                    e.Handler<TCommandOrEvent>(async (context) => {await callbackFunc.Invoke(context.Message);});
                });

            });
        }


        public async Task StartBus()
        {
            _busHandle = await _bus.StartAsync();
        }

        public async Task StopBus()
        {
            await _busHandle.StopAsync();
        }
      
    }
}
