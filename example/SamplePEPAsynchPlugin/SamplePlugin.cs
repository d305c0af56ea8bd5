using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PEPAsynchCommon;
using Sage.PEP.Client;

namespace SamplePEPAsynchPlugin
{
    /// <summary>
    /// A plug-in as a product would write it: it supplies the data of each PEP message
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("EC870843-368C-4A29-9C7B-6F8052AD9B51")]
    [ComVisible(true)]
    [ProgId("Sample.SamplePEPAsynchPlugin")]
    public class SamplePlugin : IPEPAsynchronousPluginInterface
    {
        // the PEP web service's URL, set by the product
        public string PEPURL;

        public string CommandID()
        {
            return "SampleCommand";
        }

        public string ApplicationID()
        {
            return "SampleApplication";
        }

        public bool SupplementData(PEPData pd)
        {
            // An empty or null URL falls back to the client's built-in server.
            pd.PEPURLOverride = PEPURL;
            // The client converts this with Convert.ToInt64, so it must hold digits. Anything else
            // ends the message with a null result.
            pd.SageIdentityAtlasID = "1001";
            pd.SageIdentityCustomerID = "SampleCustomer";
            // The customer, user and product-key values are cut to 50 characters before sending.
            pd.SageIdentityUserID = "SampleUser";
            pd.SageIdentityProductKey = "SAMPLE-PRODUCT-KEY";
            // Only counts above zero are sent.
            pd.TransactionCounts = new Dictionary<PEPTransCountType, int> { { PEPTransCountType.Invoice, 12 }, { PEPTransCountType.Payment, 5 } };
            // Returning false sends nothing, and Completed gets a null result.
            return true;
        }

        /// <summary>
        /// Called only after a real upload that was not refused. A preview never calls it.
        /// </summary>
        public void PostUploadCallback(string status)
        {
            Console.WriteLine("PostUploadCallback: {0}", status);
        }
    }
}
