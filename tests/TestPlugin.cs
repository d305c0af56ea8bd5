/*
 * A plug-in whose fields let each test choose the application ID, what SupplementData returns and
 * how long it takes. It also records whether SupplementData ran and what status PostUploadCallback
 * got.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Sage.PEP.Client;

namespace PEPAsynchCommon.Tests
{
    // the plug-in that a product would write, as the tests' own
    [ComVisible(true)]
    [ProgId("PEPAsynchCommon.Tests.TestPlugin")]
    public class TestPlugin : IPEPAsynchronousPluginInterface
    {
        /// <summary>
        /// The tests' WebService listens here, and SupplementData points every message at it
        /// through PEPURLOverride.
        /// </summary>
        public const string URL = "http://127.0.0.1:8732/";

        public string AppID = "TestApp";
        public bool Supplement = true;
        public int SupplementDelay;
        public bool Supplemented;
        public string UploadStatus;

        public string CommandID()
        {
            return "TestCommand";
        }

        public string ApplicationID()
        {
            return AppID;
        }

        public bool SupplementData(PEPData pd)
        {
            // SupplementDelay is in milliseconds, and the default of 0 returns at once.
            Thread.Sleep(SupplementDelay);
            Supplemented = true;
            pd.PEPURLOverride = URL;
            pd.SageIdentityAtlasID = "42";
            pd.SageIdentityCustomerID = "Customer";
            pd.TransactionCounts = new[] { new KeyValuePair<PEPTransCountType, int>(PEPTransCountType.Payment, 3) };
            // The data is filled in whether or not the plug-in agrees to send.
            return Supplement;
        }

        public void PostUploadCallback(string status)
        {
            UploadStatus = status;
        }
    }
}
