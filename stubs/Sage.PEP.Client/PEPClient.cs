// Stand-in for Sage's PEP client library (Sage.PEP.Client), which can't be had here.
// It keeps only the members that PEPAsynchCommon calls: the message is plain XML, Upload POSTs it
// to the URL given to SetURL, and the PEP switches live under HKLM\SOFTWARE\Sage\PEP.
using System.Net;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Sage.PEP.Client
{
    public enum UploadResponse
    {
        SuccessfulUpload,
        AccessDenied,
        UploadFailed
    }

    public enum PEPTransCountType
    {
        Invoice,
        Payment,
        Order,
        Report
    }

    public class PEPClient
    {
        private const string PEP_SUBKEY = @"SOFTWARE\Sage\PEP";

        private readonly XElement _message = new XElement("PEPMessage");
        private string _url;

        public void SetURL(string url)
        {
            _url = url;
        }

        public void SetApplicationID(string applicationID)
        {
            _message.SetAttributeValue("ApplicationID", applicationID);
        }

        // the certificate and its password are placeholders in the caller: kept, used for nothing
        public void SetClientData(string clientCertificate, string clientCertificatePassword)
        {
        }

        public void SetRequiredProductInformation(long atlasID, string customerID, string userID, string productKey,
            string detail1, string detail2, string detail3, string detail4, int number1, int number2, int number3, int number4)
        {
            _message.Add(new XElement("Product", new XAttribute("AtlasID", atlasID), new XAttribute("CustomerID", customerID),
                new XAttribute("UserID", userID), new XAttribute("ProductKey", productKey), new XAttribute("Detail1", detail1),
                new XAttribute("Detail2", detail2), new XAttribute("Detail3", detail3), new XAttribute("Detail4", detail4),
                new XAttribute("Number1", number1), new XAttribute("Number2", number2), new XAttribute("Number3", number3),
                new XAttribute("Number4", number4)));
        }

        public void SetTag1(string tag)
        {
            _message.SetAttributeValue("Tag1", tag);
        }

        public void SetTag2(string tag)
        {
            _message.SetAttributeValue("Tag2", tag);
        }

        public void AddCustomEnvironmentField(string key, string value)
        {
            _message.Add(new XElement("CustomEnvironmentField", new XAttribute("Key", key), new XAttribute("Value", value)));
        }

        public void AddApplicationDataField(string key, string value)
        {
            _message.Add(new XElement("ApplicationDataField", new XAttribute("Key", key), new XAttribute("Value", value)));
        }

        public void SetTransactionCountData(PEPTransCountType type, int count)
        {
            _message.Add(new XElement("TransactionCount", new XAttribute("Type", type), new XAttribute("Count", count)));
        }

        // the message that Upload sends
        public string PreviewUpload()
        {
            return _message.ToString();
        }

        public UploadResponse Upload()
        {
            try
            {
                using (WebClient webClient = new WebClient())
                    webClient.UploadString(_url, PreviewUpload());
                return UploadResponse.SuccessfulUpload;
            }
            catch (WebException e)
            {
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (response != null && (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden))
                    return UploadResponse.AccessDenied;
                return UploadResponse.UploadFailed;
            }
        }

        public void GloballyDisablePEP()
        {
            using (RegistryKey pepSubKey = Registry.LocalMachine.CreateSubKey(PEP_SUBKEY))
                pepSubKey.SetValue("GlobalDisable", "1");
        }

        public bool IsPEPGloballyDisabled()
        {
            return IsPEPValueSet("GlobalDisable");
        }

        public bool IsPEPStopped()
        {
            return IsPEPValueSet("Stopped");
        }

        private static bool IsPEPValueSet(string name)
        {
            using (RegistryKey pepSubKey = Registry.LocalMachine.OpenSubKey(PEP_SUBKEY))
                return pepSubKey != null && "1".Equals(pepSubKey.GetValue(name, "").ToString());
        }
    }
}
