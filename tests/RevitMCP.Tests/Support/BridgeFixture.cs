// Test support: the stand-in Revit (stubs/RevitHost) started once per test run, a fresh document per
// fixture, and a client that talks to the add-in's local MCP socket with the session token.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Core;
using RevitHost;

namespace RevitMCP.Tests.Support
{
    /// <summary>
    /// <c>using var f = BridgeFixture.Start();</c> gives the test the Revit stand-in to itself
    /// (fixtures run one at a time) with a new document from the template, or the given JSON
    /// model, active; <c>f.Call("get_project_context", new JObject())</c> sends one JSON-RPC
    /// line over the real socket and returns the reply ({result} or {error}).
    /// </summary>
    public sealed class BridgeFixture : IDisposable
    {
        private static readonly object StartGate = new object();
        private static readonly SemaphoreSlim Exclusive = new SemaphoreSlim(1, 1);
        private static readonly StringWriter LogWriter = new StringWriter();
        private static StandInRevit _revit;
        private int _disposed;

        private BridgeFixture(Document document)
        {
            Document = document;
        }

        /// <summary>The host: application, UIApplication, idle loop.</summary>
        public static StandInRevit Revit => _revit;

        /// <summary>What the host reported (add-in failures, handler exceptions).</summary>
        public static string Log
        {
            get { lock (LogWriter) return LogWriter.ToString(); }
        }

        public Document Document { get; }

        public UIApplication UIApplication => _revit.UIApplication;

        public int Port => SocketService.Instance.Port;

        public string Token => SocketService.Instance.SessionToken;

        public static BridgeFixture Start(string modelPath = null)
        {
            if (!Exclusive.Wait(TimeSpan.FromMinutes(5)))
                throw new TimeoutException("The Revit stand-in is still held by another test (a BridgeFixture not disposed?).");
            try
            {
                lock (StartGate)
                {
                    if (_revit == null) _revit = StandInRevit.Start(null, TextWriter.Synchronized(LogWriter));
                }
                SocketService.Instance.Start();
                _revit.Paused = false;
                return new BridgeFixture(_revit.OpenDocument(modelPath));
            }
            catch
            {
                Exclusive.Release();
                throw;
            }
        }

        /// <summary>One request on a new connection; the reply as sent.</summary>
        public JObject Call(string method, JObject parameters = null)
        {
            using (BridgeClient client = Connect()) return client.Call(method, parameters);
        }

        public BridgeClient Connect() => new BridgeClient(Port, Token);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Between fixtures the idle loop rests, so a test that plays Revit's loop itself owns the queue.
            _revit.Paused = true;
            Exclusive.Release();
        }
    }

    /// <summary>One connection to the local MCP socket: a line out, a line back.</summary>
    public sealed class BridgeClient : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        private readonly string _token;
        private int _nextId;

        public BridgeClient(int port, string token)
        {
            _token = token;
            _tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 150000 };
            NetworkStream stream = _tcp.GetStream();
            _reader = new StreamReader(stream, new UTF8Encoding(false));
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        }

        /// <summary>Sends {jsonrpc, id, method, params, token} and returns the reply.</summary>
        public JObject Call(string method, JObject parameters = null, string token = null)
        {
            var request = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = (++_nextId).ToString(),
                ["method"] = method,
                ["params"] = parameters ?? new JObject(),
                ["token"] = token ?? _token
            };
            string reply = Send(request.ToString(Newtonsoft.Json.Formatting.None));
            return reply == null ? null : JObject.Parse(reply);
        }

        /// <summary>Sends one raw line and returns the reply line, or null when the service closed the connection.</summary>
        public string Send(string line)
        {
            _writer.WriteLine(line);
            return ReadLine();
        }

        /// <summary>The next line from the service, or null once the connection is closed.</summary>
        public string ReadLine()
        {
            try { return _reader.ReadLine(); }
            catch (IOException) { return null; }
        }

        public void Dispose()
        {
            _tcp.Dispose();
        }
    }
}
