/*
 * Runs the real Web API server on a free port. Checks routing and error bodies, the gateway's
 * counting and its 503 while an update is being prepared, stopping, and start failure on an
 * occupied port. ProbeController gives the test one request it can hold open and one that throws.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Robot.Config;
using Robot.Utils;
using WeComConsoleServer.Core;
using Xunit;

namespace WeComSever.Tests
{
    /// <summary>
    /// Routed as api/probe/{action}: Hold waits until the test releases it, Fail throws.
    /// </summary>
    public class ProbeController : ApiController
    {
        /// <summary>
        /// These are static because Web API creates a new controller for each request: Entered
        /// shows that the hold request is inside the action, and Release lets it finish.
        /// </summary>
        public static readonly ManualResetEventSlim Entered = new ManualResetEventSlim(false);
        public static readonly ManualResetEventSlim Release = new ManualResetEventSlim(false);

        /// <summary>
        /// Waits at most 20 seconds, so a failed test cannot keep the request open indefinitely.
        /// </summary>
        [HttpGet]
        public string Hold() { Entered.Set(); Release.Wait(20000); return "done"; }

        [HttpGet]
        public string Fail() { throw new InvalidOperationException("探针异常"); }
    }

    public class WebServerTests
    {
        /// <summary>
        /// Port 0 makes the OS pick a free loopback port; the listener is stopped so the number can
        /// be bound again.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task ServerRunsThroughGatewayAndStops()
        {
            int port = FreePort();
            // The port is saved before the server is read; the BaseAddress assertion checks that
            // the server uses this port and listens on all interfaces.
            ConfigManager.LoadConfig();
            ConfigManager.SetPort(port);
            var server = WebApiFactory.Server;
            Assert.Equal($"http://0.0.0.0:{port}/", server.BaseAddress);
            // The callbacks complete these sources, so the test can await start, end or failure
            // with a 20-second cap instead of sleeping.
            var started = new TaskCompletionSource<bool>();
            var ended = new TaskCompletionSource<bool>();
            var failed = new TaskCompletionSource<AggregateException>();
            server.StartSuccessfulCallback = s => started.TrySetResult(true);
            server.RunEndCallback = s => ended.TrySetResult(true);
            server.StartExceptionCallback = (s, ex) => failed.TrySetResult(ex);
            server.StartWebServer();
            // WhenAny returns the first task to finish; Assert.Same passes only if start
            // succeeded, not if it failed or timed out.
            Assert.Same(started.Task, await Task.WhenAny(started.Task, failed.Task, Task.Delay(20000)));

            using (var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") })
            {
                var notFound = await http.GetAsync("api/nothing/here");
                Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
                // The error body is indented JSON with a "message" property.
                Assert.Contains("\n  \"message\": ", await notFound.Content.ReadAsStringAsync());

                var fail = await http.GetAsync("api/probe/fail");
                Assert.Equal(HttpStatusCode.InternalServerError, fail.StatusCode);
                // The exception's message comes back in the body of a 500 response.
                Assert.Contains("\"message\": \"探针异常\"", await fail.Content.ReadAsStringAsync());

                // a request in flight keeps the gate from closing
                var held = http.GetAsync("api/probe/hold");
                // Waits until the hold request is counted and inside the action before trying to
                // close the gate.
                Assert.True(ProbeController.Entered.Wait(10000));
                // With one request still active, the five-second wait runs out, so preparation
                // returns false and the gate reopens.
                Assert.False(await NativeBridge.Instance.TryPrepareForUpdateAsync());
                ProbeController.Release.Set();
                // Once released, the held request completes with 200.
                Assert.Equal(HttpStatusCode.OK, (await held).StatusCode);

                // With nothing active, the gate now closes at once and stays closed.
                Assert.True(await NativeBridge.Instance.TryPrepareForUpdateAsync());
                var closed = await http.GetAsync("api/nothing/here");
                Assert.Equal(HttpStatusCode.ServiceUnavailable, closed.StatusCode);
                Assert.Contains("正在更新", await closed.Content.ReadAsStringAsync());
                NativeBridge.Instance.CancelPreparedUpdate();
                // After CancelPreparedUpdate, requests pass the gate again and reach routing,
                // which gives 404.
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/nothing/here")).StatusCode);
            }

            server.StopWebServer();
            // Stopping the server fires RunEndCallback.
            Assert.Same(ended.Task, await Task.WhenAny(ended.Task, Task.Delay(20000)));

            // Holds a port on all interfaces so that the next start cannot bind it.
            var taken = new TcpListener(IPAddress.Any, 0);
            taken.Start();
            try
            {
                // The same server object is pointed at the occupied port and started again.
                server.BaseAddress = $"http://0.0.0.0:{((IPEndPoint)taken.LocalEndpoint).Port}/";
                server.StartWebServer();
                // The bind failure arrives through StartExceptionCallback, which completes the
                // failed source.
                Assert.Same(failed.Task, await Task.WhenAny(failed.Task, Task.Delay(20000)));
            }
            finally { taken.Stop(); }
        }
    }
}
