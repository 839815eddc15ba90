/*
 * Sends Create, Update and Delete hub invocations, each carrying a Guid as a string, over a
 * SignalR connection that is created on demand. Each send calls StartHub, which rebuilds the
 * connection through Start unless it is already Connected. It then awaits the stored start task
 * before invoking. On any exception the send waits one second, restarts the connection if it is
 * not connected, waits three more seconds and invokes once more. A second failure goes to the
 * caller.
 */
using System;
using Microsoft.AspNet.SignalR.Client;
using System.Threading.Tasks;

namespace Common.ServiceBus
{
    public class SignalrDispatcher
    {
        private HubConnection _hubConnection;
        private IHubProxy _hubProxy;
        /// <summary>
        /// Each send awaits this task, so no invocation goes out before the current connection has
        /// finished starting.
        /// </summary>
        private Task _startTask;

        private readonly string _url;
        private readonly string _hubName;

        public SignalrDispatcher(string url, string hubName)
        {
            _url = url;
            _hubName = hubName;
        }
        
        public void Start()
        {
            // Stops the old connection, so it is not left running.
            if (_hubConnection != null)
            {
                Stop();
            }

            CreateSignalRHubConnection(_url, _hubName);
            _startTask = _hubConnection.Start(); 
        }

        public void Stop()
        {
            _hubConnection.Stop(TimeSpan.FromSeconds(120));
        }
       

        private void CreateSignalRHubConnection(string url, string hubName)
        {
            _hubConnection = new HubConnection(url);
            // Gives a transport up to 30 minutes to connect before the start fails.
            _hubConnection.TransportConnectTimeout = TimeSpan.FromMinutes(30);
            _hubProxy = _hubConnection.CreateHubProxy(hubName);
        }

        public async Task SendCreateMessage(Guid id)
        {
            StartHub();

            try
            {
                // If the connection was already Connected, this awaits the earlier start task,
                // which has already completed.
                await _startTask;
                await _hubProxy.Invoke("Create", id.ToString());
                

            }
            catch
            {
                await Task.Delay(1000);
                StartHub();

                await Task.Delay(3000);
                await _hubProxy.Invoke("Create", id.ToString());

               
            }
            
        }

        private void StartHub()
        {
            // A null connection makes this comparison false, so the first send always reaches
            // Start.
            if (_hubConnection?.State == ConnectionState.Connected)
            {
                return;
            }

            Start();
        }

        public async Task SendUpdateMessage(Guid id)
        {
            StartHub();

            try
            {
                await _startTask;
                await _hubProxy.Invoke("Update", id.ToString());
              
            }
            catch
            {
                await Task.Delay(1000);
                StartHub();

                await Task.Delay(3000);
                await _hubProxy.Invoke("Update", id.ToString());
                
            }
            
        }

        public async Task SendDeleteMessage(Guid id)
        {
            StartHub();

            try
            {
                await _startTask;
                await _hubProxy.Invoke("Delete", id.ToString());
                

            }
            catch
            {
                await Task.Delay(1000);
                StartHub();

                await Task.Delay(3000);
                await _hubProxy.Invoke("Delete", id.ToString());
               
            }
        }
    }
}
