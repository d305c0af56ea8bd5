using System;
using System.ComponentModel;
using System.IO;
using PEPAsynchCommon;
using SamplePEPAsynchPlugin;

namespace PEPAsynchExample
{
    /// <summary>
    /// Does the part of a product that uses PEPAsynchCommon: finds the plug-ins, then previews
    /// and uploads PEP messages with one of them. Its argument is the PEP web service's URL.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Both sends return at once and do their work on background workers. Completed runs when
        /// each worker ends, so the two messages may finish in either order.
        /// </summary>
        static void Main(string[] args)
        {
            string[] progIds = new TestApplicationHelper().GetPluginProgIds(AppDomain.CurrentDomain.BaseDirectory);
            Console.WriteLine("Plug-ins found: {0}", progIds == null ? "none" : string.Join(", ", progIds));

            // The PEP web service's URL is required as the first argument.
            SamplePlugin plugin = new SamplePlugin { PEPURL = args[0] };
            PEPAsynchronousClient client = new PEPAsynchronousClient();
            client.SendPEPCommand(plugin, true, Completed);
            client.SendPEPCommandWithData("SampleTag2", new[] { "Edition", "Language" }, new[] { "Professional", "en-GB" },
                new[] { "Screen" }, new[] { "Invoices" }, plugin, false, Completed);

            // Background workers run on pool threads, which end with the process. Without this
            // wait, Main could return before either message is sent. The wait gives up after 10000
            // ms and checks every 500 ms.
            Console.WriteLine("WaitForPEPMessagesToComplete: {0}", client.WaitForPEPMessagesToComplete(10000));
        }

        static void Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // The result stays null when the plug-in declines, PEP is disabled or stopped on this
            // machine, or any step throws.
            PEPResult result = (PEPResult)e.Result;
            if (result == null)
            {
                Console.WriteLine("No PEP message was sent");
                return;
            }
            Console.WriteLine("PEPResult: {0}, PreviewPath \"{1}\"", result.Result, result.PreviewPath);
            // Only a preview has a file. After an upload, PreviewPath is the empty string.
            if (!string.IsNullOrEmpty(result.PreviewPath))
                Console.WriteLine(File.ReadAllText(result.PreviewPath));
        }
    }
}
