using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace Common.ServiceBus.Tests
{
    /// <summary>
    /// Sends through SignalrDispatcher to the stand-in hub in stubs/SignalrHub, run as its own process.
    /// </summary>
    public class SignalrDispatcherTests
    {
        [Fact]
        public async Task CreateUpdateAndDeleteReachTheHub()
        {
            using var hub = Process.Start(new ProcessStartInfo("dotnet", "SignalrHub.dll --urls http://127.0.0.1:5124") { RedirectStandardOutput = true });
            try
            {
                // The hub prints its listening line only after app.Start, so reading it waits
                // until the port accepts requests.
                hub.StandardOutput.ReadLine();
                var dispatcher = new SignalrDispatcher("http://127.0.0.1:5124", "RecordHub");
                Guid created = Guid.NewGuid(), updated = Guid.NewGuid(), deleted = Guid.NewGuid();
                var sent = Stopwatch.StartNew();

                await dispatcher.SendCreateMessage(created);
                await dispatcher.SendUpdateMessage(updated);
                await dispatcher.SendDeleteMessage(deleted);
                dispatcher.Stop();

                Assert.True(sent.ElapsedMilliseconds < 4000);
                // Each send appears as one stdout line of the form "hub method firstArgument".
                Assert.Equal($"RecordHub Create {created}", hub.StandardOutput.ReadLine());
                Assert.Equal($"RecordHub Update {updated}", hub.StandardOutput.ReadLine());
                Assert.Equal($"RecordHub Delete {deleted}", hub.StandardOutput.ReadLine());
            }
            finally
            {
                hub.Kill();
            }
        }

        [Fact]
        public async Task SendThrowsAfterItsOneRetryWhenNoHubAnswers()
        {
            var started = Stopwatch.StartNew();

            // No hub process listens on port 5125, unlike 5124 in the test above.
            await Assert.ThrowsAnyAsync<Exception>(() => new SignalrDispatcher("http://127.0.0.1:5125", "RecordHub").SendCreateMessage(Guid.NewGuid()));

            // This lower bound only shows the failure is not immediate. The test name ties the
            // delay to a single retry.
            Assert.True(started.ElapsedMilliseconds >= 4000);
        }
    }
}
