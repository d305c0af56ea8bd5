/*
 * Runs xUnit tests of PEPAsynchronousClient against a WebService started once on TestPlugin.URL
 * and against the PEP values under HKLM\SOFTWARE\Sage\PEP. Each test sends through a TestPlugin,
 * and most go through Send, which turns the completion delegate into a return value by blocking on
 * an event. ReadPreview checks the preview file of a message and then deletes it. The rule tests
 * set a registry value inside try and take it off with RemovePEPValue in finally, so no later test
 * finds PEP stopped or disabled.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using PEPWebService;
using Sage.PEP.Client;
using Xunit;

// the tests share the registry and the count of active messages
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PEPAsynchCommon.Tests
{
    public class PEPAsynchronousClientTests
    {
        private const string PEP_SUBKEY = @"SOFTWARE\Sage\PEP";

        // the web service stand-in, started once, before the first test
        private static readonly WebService Service;

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own client
        /// object.
        /// </summary>
        private readonly PEPAsynchronousClient _client = new PEPAsynchronousClient();

        static PEPAsynchronousClientTests()
        {
            // Passing "DeniedApp" makes the WebService answer 403 to messages with that
            // application ID, which RefusedUploadDisablesPEPGlobally relies on. Because the field
            // is static, the listener on port 8732 lives for the whole test run.
            Service = new WebService(TestPlugin.URL, "DeniedApp");
        }

        // runs send and returns the PEPResult that its completion delegate got
        private static PEPResult Send(Action<RunWorkerCompletedEventHandler> send)
        {
            PEPResult result = null;
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                // The delegate stores e.Result, which is null when no message was sent, and only
                // then releases the wait.
                send((sender, e) => { result = (PEPResult)e.Result; completed.Set(); });
                // If the completion delegate isn't called within 10 seconds, the test fails
                // instead of hanging.
                Assert.True(completed.WaitOne(10000));
            }
            return result;
        }

        private static XElement ReadPreview(PEPResult result)
        {
            // Even a preview reports SuccessfulUpload here, and PreviewPath names a file that
            // loads as the XML message.
            Assert.Equal(UploadResponse.SuccessfulUpload, result.Result);
            XElement message = XElement.Load(result.PreviewPath);
            // The file is deleted once it has been read, so each preview leaves no file behind.
            File.Delete(result.PreviewPath);
            return message;
        }

        // the plug-in's CommandID as Tag1, and the data that its SupplementData set
        private static void AssertHoldsThePluginData(XElement message)
        {
            Assert.Equal("TestApp", (string)message.Attribute("ApplicationID"));
            Assert.Equal("TestCommand", (string)message.Attribute("Tag1"));
            // The plug-in gives AtlasID as the string "42", and it arrives as the AtlasID
            // attribute of the Product element.
            Assert.Equal("42", (string)message.Element("Product").Attribute("AtlasID"));
            Assert.Equal("Customer", (string)message.Element("Product").Attribute("CustomerID"));
            Assert.Equal("Payment", (string)message.Element("TransactionCount").Attribute("Type"));
            Assert.Equal("3", (string)message.Element("TransactionCount").Attribute("Count"));
        }

        private static string[] Fields(XElement message, string name)
        {
            // Each field becomes "Key=Value" in document order, so the first send below gives {
            // "Edition=Pro" }.
            return message.Elements(name).Select(field => field.Attribute("Key").Value + "=" + field.Attribute("Value").Value).ToArray();
        }

        private static void RemovePEPValue(string name)
        {
            // Passing false makes DeleteValue do nothing when the value is missing, rather than
            // throw.
            using (RegistryKey pepSubKey = Registry.LocalMachine.OpenSubKey(PEP_SUBKEY, true))
                pepSubKey.DeleteValue(name, false);
            // the keys that a test may have created go too, when nothing else is in them
            foreach (string subKey in new[] { PEP_SUBKEY, @"SOFTWARE\Sage" })
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                    if (key.ValueCount == 0 && key.SubKeyCount == 0)
                        Registry.LocalMachine.DeleteSubKey(subKey);
        }

        [Fact]
        public void PreviewWritesTheMessageToATempFile()
        {
            AssertHoldsThePluginData(ReadPreview(Send(completed => _client.SendPEPCommand(new TestPlugin(), true, completed))));
        }

        [Fact]
        public void SendWithDataPairsTheArraysUpToTheShorter()
        {
            // The keys Edition, NoValue and Unpaired meet the values Pro and "". Edition=Pro is
            // kept, NoValue is dropped for its empty value, and Unpaired has no value at all. On
            // the application data side, the pair of the empty key "" with NoKey is dropped, and
            // the third value, Unpaired, has no key.
            XElement message = ReadPreview(Send(completed => _client.SendPEPCommandWithData("Tag2Value",
                new[] { "Edition", "NoValue", "Unpaired" }, new[] { "Pro", "" },
                new[] { "Screen", "" }, new[] { "Main", "NoKey", "Unpaired" }, new TestPlugin(), true, completed)));

            Assert.Equal("Tag2Value", (string)message.Attribute("Tag2"));
            Assert.Equal(new[] { "Edition=Pro" }, Fields(message, "CustomEnvironmentField"));
            Assert.Equal(new[] { "Screen=Main" }, Fields(message, "ApplicationDataField"));

            // When one array of a pair is empty, no field of that kind is added, even though the
            // other array has an entry.
            message = ReadPreview(Send(completed => _client.SendPEPCommandWithData("Tag2Value",
                new string[0], new[] { "Pro" }, new[] { "Screen" }, new string[0], new TestPlugin(), true, completed)));

            Assert.Empty(message.Elements("CustomEnvironmentField"));
            Assert.Empty(message.Elements("ApplicationDataField"));
        }

        [Fact]
        public void RulesStopTheMessage()
        {
            // SupplementData is still called and fills in the data, but because it returns false
            // no message is sent: the result is null and PostUploadCallback never runs.
            TestPlugin declining = new TestPlugin { Supplement = false };
            Assert.Null(Send(completed => _client.SendPEPCommand(declining, false, completed)));
            Assert.True(declining.Supplemented);
            Assert.Null(declining.UploadStatus);

            // Stopped = "1" is the value that PEPClient.IsPEPStopped reads. Here it stops a
            // plug-in that would otherwise send.
            using (RegistryKey pepSubKey = Registry.LocalMachine.CreateSubKey(PEP_SUBKEY))
                pepSubKey.SetValue("Stopped", "1");
            try
            {
                TestPlugin plugin = new TestPlugin();
                Assert.Null(Send(completed => _client.SendPEPCommand(plugin, false, completed)));
                Assert.Null(plugin.UploadStatus);
            }
            finally
            {
                RemovePEPValue("Stopped");
            }
        }

        [Fact]
        public void UploadSendsTheMessageToTheWebService()
        {
            TestPlugin plugin = new TestPlugin();
            PEPResult result = Send(completed => _client.SendPEPCommand(plugin, false, completed));

            // Without preview, PreviewPath is the empty string rather than null, and
            // PostUploadCallback gets the UploadResponse name as its status.
            Assert.Equal(UploadResponse.SuccessfulUpload, result.Result);
            Assert.Equal(string.Empty, result.PreviewPath);
            Assert.Equal("SuccessfulUpload", plugin.UploadStatus);
            // The WebService keeps every message it receives in arrival order, so the last one is
            // the message this test sent.
            AssertHoldsThePluginData(Service.Messages.Last());
        }

        [Fact]
        public void WaitReturnsOnceTheQueuedMessagesAreDone()
        {
            // The 1000 ms sleep in SupplementData keeps the message active. A wait of 0 ms right
            // after queuing therefore returns false, and a wait of up to 5000 ms returns true once
            // the upload is done. A null completion delegate is accepted.
            TestPlugin plugin = new TestPlugin { SupplementDelay = 1000 };
            _client.SendPEPCommand(plugin, false, null);

            Assert.False(_client.WaitForPEPMessagesToComplete(0));
            Assert.True(_client.WaitForPEPMessagesToComplete(5000));
            Assert.Equal("SuccessfulUpload", plugin.UploadStatus);
        }

        // GlobalDisable, set here by the refusal, is the rule that stops the later send
        [Fact]
        public void RefusedUploadDisablesPEPGlobally()
        {
            TestPlugin plugin = new TestPlugin { AppID = "DeniedApp" };
            try
            {
                // The WebService answers 403, which PEPClient.Upload maps to AccessDenied, and
                // PostUploadCallback is not called for the refused upload.
                Assert.Equal(UploadResponse.AccessDenied, Send(completed => _client.SendPEPCommand(plugin, false, completed)).Result);
                Assert.Null(plugin.UploadStatus);
                using (RegistryKey pepSubKey = Registry.LocalMachine.OpenSubKey(PEP_SUBKEY))
                    Assert.Equal("1", pepSubKey.GetValue("GlobalDisable"));

                TestPlugin later = new TestPlugin();
                // With GlobalDisable set, the later send ends before doing any work: a wait of 0
                // ms already gives true, and SupplementData is never called.
                _client.SendPEPCommand(later, false, null);
                Assert.True(_client.WaitForPEPMessagesToComplete(0));
                Assert.False(later.Supplemented);
            }
            finally
            {
                // Deleting GlobalDisable lets the other tests send again.
                RemovePEPValue("GlobalDisable");
            }
        }
    }
}
