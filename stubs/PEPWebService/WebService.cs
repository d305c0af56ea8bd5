// Stand-in for Sage's PEP web service, which can't be had here: an HttpListener on the URL given as the first
// argument that takes the messages which the Sage.PEP.Client stand-in POSTs, prints what arrived and answers
// 200, or 403 to a message whose application ID is among the IDs given after the URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace PEPWebService
{
    public class WebService
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string[] _deniedApplicationIDs;

        // the messages received, in the order they arrived
        public readonly List<XElement> Messages = new List<XElement>();

        public WebService(string url, params string[] deniedApplicationIDs)
        {
            _deniedApplicationIDs = deniedApplicationIDs;
            _listener.Prefixes.Add(url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context = _listener.GetContext();
                XElement message;
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    message = XElement.Parse(reader.ReadToEnd());
                lock (Messages)
                    Messages.Add(message);

                string applicationID = (string)message.Attribute("ApplicationID");
                Console.WriteLine("ApplicationID={0} Tag1={1} Tag2={2}", applicationID, (string)message.Attribute("Tag1"), (string)message.Attribute("Tag2"));
                foreach (XElement field in message.Elements())
                    Console.WriteLine("  {0} {1}", field.Name, string.Join(" ", field.Attributes()));

                context.Response.StatusCode = _deniedApplicationIDs.Contains(applicationID) ? 403 : 200;
                context.Response.Close();
            }
        }

        public static void Main(string[] args)
        {
            new WebService(args[0], args.Skip(1).ToArray());
            Console.WriteLine("PEP web service stand-in listening on {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
