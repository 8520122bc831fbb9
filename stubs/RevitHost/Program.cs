// The example host: plays Revit's part and no more, so that the add-in can start and serve here.
// Usage: RevitHost [model.json] [--save PATH]
using System;
using System.Threading;
using revit_mcp_plugin.Core;

namespace RevitHost
{
    /// <summary>
    /// Parses a model path and a --save target, starts StandInRevit, prints its port and token,
    /// waits for Ctrl+C or end of input, then stops and saves; a failed start or save exits with 1.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string model = null, save = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--save" && i + 1 < args.Length) save = args[++i];
                else if (args[i] == "--help" || args[i] == "-h")
                {
                    Console.WriteLine("Usage: RevitHost [model.json] [--save PATH]");
                    return 0;
                }
                else model = args[i];
            }

            StandInRevit revit;
            try
            {
                revit = StandInRevit.Start(model, Console.Error);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RevitHost: could not start: " + ex.Message);
                return 1;
            }

            Console.WriteLine("Revit stand-in: document \"" + revit.Document.Title + "\", "
                + SocketService.Instance.Registry.GetCommandCount() + " commands");
            Console.WriteLine("REVIT_CHAT_PORT=" + SocketService.Instance.Port);
            Console.WriteLine("REVIT_CHAT_TOKEN=" + SocketService.Instance.SessionToken);
            Console.WriteLine("Serving on 127.0.0.1; stop with Ctrl+C or end of input.");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.Wait();

            int code = 0;
            try
            {
                revit.Stop(save);
                if (save != null) Console.WriteLine("Saved " + save);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RevitHost: could not save " + save + ": " + ex.Message);
                code = 1;
            }
            return code;
        }
    }
}
