/*
 * The local MCP service: a loopback TCP listener through which the assistant's MCP server calls
 * the commands. Initialize builds the configuration, the registry and the executor once; Start
 * opens the listener on a free port. Each connection reads one JSON-RPC object per line, hands it
 * to JsonRpcDispatch (session token required, code execution allowed: this is the local path) and
 * writes the reply as one line; a reply that asks to close (a bad token) ends the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autodesk.Revit.UI;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Utils;
using RevitMCPSDK.API.Interfaces;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// The loopback socket service (singleton). Port and SessionToken are what the MCP server
    /// gets as REVIT_CHAT_PORT and REVIT_CHAT_TOKEN.
    /// </summary>
    public class SocketService : IDisposable
    {
        private static readonly SocketService _instance = new SocketService();

        private readonly object _gate = new object();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly HashSet<Autodesk.Revit.ApplicationServices.Application> _fed = new HashSet<Autodesk.Revit.ApplicationServices.Application>();
        private TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _running;
        private ILogger _logger;

        private SocketService()
        {
        }

        public static SocketService Instance => _instance;

        public RevitCommandRegistry Registry { get; private set; }

        /// <summary>The same registry (the name the relay path uses).</summary>
        public RevitCommandRegistry CommandRegistry => Registry;

        /// <summary>Null until Initialize has run.</summary>
        public CommandExecutor Executor { get; private set; }

        /// <summary>The same executor (the name the relay path uses).</summary>
        public CommandExecutor CommandExecutor => Executor;

        public bool IsInitialized => Executor != null;

        public bool IsRunning => _running;

        /// <summary>The loopback port, 0 until Start.</summary>
        public int Port { get; private set; }

        /// <summary>The token every request must carry ("token" beside the JSON-RPC fields).</summary>
        public string SessionToken => revit_mcp_plugin.Core.SessionToken.Value;

        /// <summary>
        /// Builds the command registry from the active payload and the executor, once; later calls
        /// do nothing. The document and view events feed meta/state from here on.
        /// </summary>
        public void Initialize(UIApplication uiApp)
        {
            lock (_gate)
            {
                if (Executor != null) return;
                _logger = new Logger();
                DocumentState.Track(uiApp.ActiveUIDocument?.Document);
                Feed(uiApp.Application);
                uiApp.ViewActivated += (s, e) =>
                {
                    if (e.Document != null) Feed(e.Document.Application);
                    DocumentState.OnViewActivated(e.Document);
                };

                PayloadRegistry.SyncAtStartup(uiApp.Application.VersionNumber, _logger);
                var config = new ConfigurationManager(_logger);
                config.LoadConfiguration();
                var registry = new RevitCommandRegistry();
                new CommandManager(registry, _logger, config, uiApp).LoadCommands();
                Registry = registry;
                Executor = new CommandExecutor(registry, _logger);
            }
        }

        /// <summary>The document changes of every application whose documents get activated move meta/state's rev.</summary>
        private void Feed(Autodesk.Revit.ApplicationServices.Application app)
        {
            lock (_fed)
                if (!_fed.Add(app)) return;
            app.DocumentChanged += (s, e) => DocumentState.OnDocumentChanged(e.GetDocument());
        }

        /// <summary>Opens the loopback listener on a free port; a second call does nothing.</summary>
        public void Start()
        {
            lock (_gate)
            {
                if (_running) return;
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                _running = true;
                _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "MCP socket" };
                _acceptThread.Start();
                _logger?.Info("Local MCP service listening on 127.0.0.1:{0}.", Port);
            }
        }

        private void AcceptLoop()
        {
            TcpListener listener = _listener;
            while (_running)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { break; }
                lock (_gate) _clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "MCP client" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true })
                {
                    string line;
                    while (_running && (line = reader.ReadLine()) != null)
                    {
                        if (line.Trim().Length == 0) continue;
                        bool closeAfter = false;
                        string reply = CommandExecutor.WithCancellation(() => !_running || Closed(client),
                            () => JsonRpcDispatch.Process(line, Executor, requireSessionToken: true, out closeAfter, allowCodeExecution: true));
                        if (reply != null) writer.WriteLine(reply);
                        if (closeAfter) break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                // The client went away or the service stopped.
            }
            catch (Exception ex)
            {
                // A connection's failure ends that connection, never Revit.
                _logger?.Error("Local MCP connection failed: {0}", ex.Message);
            }
            finally
            {
                lock (_gate) _clients.Remove(client);
            }
        }

        /// <summary>True when the peer has closed its side (readable with nothing to read).</summary>
        private static bool Closed(TcpClient client)
        {
            try { return client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0; }
            catch (Exception) { return true; }
        }

        public void Stop() => Stop(null);

        /// <summary>
        /// Closes the listener and every connection; true when the accept loop ended within the
        /// budget's listener cap.
        /// </summary>
        public bool Stop(ShutdownBudget budget)
        {
            Thread accept;
            lock (_gate)
            {
                if (!_running) return true;
                _running = false;
                try { _listener.Stop(); } catch (Exception) { }
                foreach (TcpClient c in _clients) { try { c.Close(); } catch (Exception) { } }
                _clients.Clear();
                accept = _acceptThread;
                _acceptThread = null;
                Port = 0;
            }
            bool ended = accept == null || accept.Join(ShutdownBudget.Wait(budget, 1000, ShutdownBudget.ListenerCapMs));
            _logger?.Info("Local MCP service stopped.");
            return ended;
        }

        /// <summary>Stops the service; safe when it was never initialised or started.</summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
