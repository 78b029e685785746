/*
 * Answers license requests over HTTP on loopback. The constructor takes a free port, starts an
 * HttpListener and launches a background loop. For each JSON request the loop records it in
 * Requests, then writes back Activation for "activate" actions or Check otherwise. Dispose closes
 * the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace SolsaTor.LicenseClient.Tests
{
    /// <summary>
    /// The tests' own license server on 127.0.0.1, on a port chosen at run time. It answers
    /// whatever the test sets, in the library's format, and keeps the requests it got.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TestServer()
        {
            // Port 0 lets the OS pick a free loopback port, which is read back and released for
            // the HttpListener to claim.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Endpoint = "http://127.0.0.1:" + port + "/license/";
            // HttpListener requires each prefix to end with a slash.
            _listener.Prefixes.Add(Endpoint);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string Endpoint { get; }

        public CheckAnswer Check { get; set; } = new CheckAnswer { State = "TrialExpired" };

        public ActivationAnswer Activation { get; set; } =
            new ActivationAnswer { Success = false, Message = "This key is not valid." };

        public List<LicenseRequest> Requests { get; } = new List<LicenseRequest>();

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Closing the listener in Dispose makes GetContextAsync throw, and this return
                    // is how the loop stops.
                    return;
                }

                LicenseRequest request = (LicenseRequest)new DataContractJsonSerializer(typeof(LicenseRequest))
                    .ReadObject(context.Request.InputStream);
                // The loop runs on a thread-pool thread, so additions take the list's lock.
                lock (Requests)
                {
                    Requests.Add(request);
                }

                // Any other action, including a null one, gets the Check answer.
                object answer = request.Action == "activate" ? (object)Activation : Check;
                using (MemoryStream body = new MemoryStream())
                {
                    new DataContractJsonSerializer(answer.GetType()).WriteObject(body, answer);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body.ToArray(), 0, (int)body.Length);
                }
                context.Response.Close();
            }
        }
    }
}
