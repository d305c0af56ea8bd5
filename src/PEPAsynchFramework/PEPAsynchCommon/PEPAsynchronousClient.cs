/*
 * Queues PEP messages for a plugin on background workers and sends them one at a time. Each send
 * call builds a PEPData from the plugin's IDs and the caller's tags and fields. It bundles that
 * with the handler, the preview flag and a new tracker, then starts a BackgroundWorker. On the
 * worker thread, under a named mutex, the plugin fills in data, the client is configured, and
 * either a preview file is written or the upload runs. The outcome reaches the completion delegate
 * as a PEPResult. A static count of unfinished messages lets WaitForPEPMessagesToComplete poll
 * until all have ended.
 */
using Sage.PEP.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PEPAsynchCommon
{
    /// <summary>
    /// Outcome handed to the completion delegate through RunWorkerCompletedEventArgs.Result; after
    /// a preview, Result is SuccessfulUpload and PreviewPath names the written file, while after an
    /// upload PreviewPath is empty.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("CEF1F3D9-B0F3-49ac-A33F-C47DF2969BF1")]
    [ComVisible(true)]
    [ProgId("Sage.PEP.Asynch.PEPResult")]
    public class PEPResult
    {
        public UploadResponse Result { get; set; }
        public string PreviewPath { get; set; }
    }
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("9ADC9548-57CA-48D7-8F5F-DE8B03F2726A")]
    [ComVisible(true)]
    [ProgId("Sage.PEP.Asynch.PEPAsynchronousClient")]
    public class PEPAsynchronousClient : IPEPAsynchronousClient
    {
        /// <summary>
        /// Counts messages that have been queued but whose worker has not yet finished; the count
        /// is static, so it spans every client instance in the process. Construction adds one and
        /// Dispose subtracts one, so each tracker must be disposed exactly once, which
        /// SendPEPMessage does through its using block.
        /// </summary>
        class ActiveMessageTracker : IDisposable
        {
            static int _numActiveMessages = 0;
            static readonly object _locker = new object();

            public ActiveMessageTracker()
            {
                lock (_locker)
                {
                    _numActiveMessages++;
                }
            }

            public static int NumActiveMessages
            {
                get
                {
                    return _numActiveMessages;
                }
            }

            public void Dispose()
            {
                lock (_locker)
                    _numActiveMessages--;
            }
        }

        private const string PEP_SERVER = "https://pep.services.example/pepwebservice.asmx";
        private const string PEP_SUBKEY = @"SOFTWARE\Sage\PEP";
        private const string PEP_MUTEX_ID = "{EC33EE69-7FDF-4364-A09E-2D30351268D9}";

        /// <summary>
        /// Everything the worker needs, passed as the single RunWorkerAsync argument and cast back
        /// in backgroundWorker_DoWork and SendPEPMessage.
        /// </summary>
        internal class PEPMessageData
        {
            public PEPData message;
            public IPEPAsynchronousPluginInterface pepMessageHandler;
            public bool previewOnly;
            public IDisposable tracker;
        }

        /// <summary>
        /// Returns true only when GlobalDisable under the local-machine key exists and its text is
        /// exactly "1"; a missing key gives false, and a missing value falls back to false, whose
        /// text "False" also gives false.
        /// </summary>
        private static bool GetPEPRegistryDisable()
        {
            Microsoft.Win32.RegistryKey pepSubKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PEP_SUBKEY);
            return (pepSubKey == null ? false : pepSubKey.GetValue("GlobalDisable", false).ToString().Equals("1"));
        }

        [ComVisible(true)]
        public void SendPEPCommand(IPEPAsynchronousPluginInterface pepMessageHandler, bool previewOnly, RunWorkerCompletedEventHandler workCompletedDelegate)
        {
            // Sends with no second tag and no extra fields.
            SendPEPCommandEx(null, null, null, pepMessageHandler, previewOnly, workCompletedDelegate);
        }

        [ComVisible(true)]
        public void SendPEPCommandWithData(string tag2, string[] customEnvironmentFieldKeys, string[] customEnvironmentFieldValues,
            string[] applicationDataFieldKeys, string[] applicationDataFieldValues, IPEPAsynchronousPluginInterface pepMessageHandler, bool previewOnly,
            RunWorkerCompletedEventHandler workCompletedDelegate)
        {
            Dictionary<string, string> customEnvironmentFields;
            Dictionary<string, string> applicationDataFields;

            // Pairs keys with values by index up to the shorter array, e.g. three keys and two
            // values give two entries and drop the third key; if either array is empty the
            // dictionary stays null. Add throws on a repeated key, and that exception leaves this
            // method before anything is queued.
            if (customEnvironmentFieldKeys.Length > 0 && customEnvironmentFieldValues.Length > 0)
            {
                customEnvironmentFields = new Dictionary<string, string>();
                int max = (customEnvironmentFieldKeys.Length > customEnvironmentFieldValues.Length ? customEnvironmentFieldValues.Length :
                    customEnvironmentFieldKeys.Length);
                for (int index = 0; index < max; ++index)
                    customEnvironmentFields.Add(customEnvironmentFieldKeys[index], customEnvironmentFieldValues[index]);
            }
            else
                customEnvironmentFields = null;

            // Same pairing rule for the application data fields.
            if (applicationDataFieldKeys.Length > 0 && applicationDataFieldValues.Length > 0)
            {
                applicationDataFields = new Dictionary<string, string>();
                int max = (applicationDataFieldKeys.Length > applicationDataFieldValues.Length ? applicationDataFieldValues.Length :
                    applicationDataFieldKeys.Length);
                for (int index = 0; index < max; ++index)
                    applicationDataFields.Add(applicationDataFieldKeys[index], applicationDataFieldValues[index]);
            }
            else
                applicationDataFields = null;

            SendPEPCommandEx(tag2, customEnvironmentFields, applicationDataFields, pepMessageHandler, previewOnly, workCompletedDelegate);
        }

        /// <summary>
        /// Method waits for the current PEP messages, if any, to complete
        /// 
        /// This is intended to be used prior to exiting in a plugin application, so as to allow 
        /// a chance for even blind asynchronous PEP messages to complete.
        /// </summary>
        /// <param name="maxWaitMilliseconds">the maximum amount of time to wait, in milliseconds. the method will return anyway after this much time</param>
        /// <returns>true if all PEP messages complete, false otherwise</returns>
        public bool WaitForPEPMessagesToComplete(int maxWaitMilliseconds)
        {
            // Polls in 500 ms steps, so the wait can overrun maxWaitMilliseconds by less than one
            // step: with 1200 the loop sleeps three times, 1500 ms in all. A limit of zero or less
            // only checks the count once.
            int numMilliSecondsWaited = 0;
            const int delayTimeMilliSecondsInterval = 500;
            while (ActiveMessageTracker.NumActiveMessages > 0 && numMilliSecondsWaited < maxWaitMilliseconds)
            {
                System.Threading.Thread.Sleep(delayTimeMilliSecondsInterval);
                numMilliSecondsWaited += delayTimeMilliSecondsInterval;
            }

            return ActiveMessageTracker.NumActiveMessages == 0;
        }

        /// <summary>
        /// Cuts a string to its first maxLength characters, e.g. 60 characters with maxLength 50
        /// keep the first 50; shorter strings come back unchanged.
        /// </summary>
        private static string MaxStringLength(string inString, int maxLength)
        {
            string outString = inString;
            if (outString.Length > maxLength)
                outString = outString.Substring(0, maxLength);
            return outString;
        }

        private static void SetPEPData(PEPClient pepClient, PEPData pepData)
        {
            // Empty overrides fall back to the built-in server address and the plugin's own
            // application ID.
            pepClient.SetURL(
                string.IsNullOrEmpty(pepData.PEPURLOverride) ? PEP_SERVER : pepData.PEPURLOverride);

            pepClient.SetApplicationID(
                string.IsNullOrEmpty(pepData.applicationIDOverride) ? pepData.applicationID : pepData.applicationIDOverride);

            pepClient.SetClientData("<CLIENT_CERTIFICATE_BASE64>", "<CLIENT_CERTIFICATE_PASSWORD>");

            // Convert.ToInt64 throws on text that is not a whole number, and that exception ends
            // the send through the catch in SendPEPMessage; the other identity fields are cut to
            // 50 characters.
            pepClient.SetRequiredProductInformation(Convert.ToInt64(pepData.SageIdentityAtlasID), MaxStringLength(pepData.SageIdentityCustomerID, 50),
                MaxStringLength(pepData.SageIdentityUserID, 50), MaxStringLength(pepData.SageIdentityProductKey, 50), string.Empty, string.Empty,
                string.Empty, string.Empty, 0, 0, 0, 0);

            // Empty tags are left unset rather than sent blank.
            if (!string.IsNullOrEmpty(pepData.Tag1))
                pepClient.SetTag1(pepData.Tag1);
            if (!string.IsNullOrEmpty(pepData.Tag2))
                pepClient.SetTag2(pepData.Tag2);

            if (pepData.CustomEnvironmentFields != null)
            {
                foreach (KeyValuePair<string, string> pair in pepData.CustomEnvironmentFields)
                {
                    // Pairs with an empty key or empty value are skipped.
                    if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                        pepClient.AddCustomEnvironmentField(pair.Key, pair.Value);
                }
            }

            if (pepData.ApplicationDataFields != null)
            {
                foreach (KeyValuePair<string, string> pair in pepData.ApplicationDataFields)
                {
                    if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                        pepClient.AddApplicationDataField(pair.Key, pair.Value);
                }
            }

            if (pepData.TransactionCounts != null)
            {
                // Only counts above zero whose type lies between 0 and the largest defined
                // PEPTransCountType value are passed on; a count of 0, or a value cast outside
                // that range, is ignored.
                foreach (KeyValuePair<PEPTransCountType, int> pair in pepData.TransactionCounts)
                    if (pair.Key >= 0 && pair.Key <= Enum.GetValues(typeof(PEPTransCountType)).Cast<PEPTransCountType>().Max() &&
                        pair.Value > 0)
                        pepClient.SetTransactionCountData(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Runs on the worker thread. The using disposes the tracker on every exit path, including
        /// early returns and swallowed exceptions, so the active count drops whenever this ends.
        /// </summary>
        private static void SendPEPMessage(DoWorkEventArgs e, IPEPAsynchronousPluginInterface pepMessageHandler, bool previewOnly)
        {
            using (((PEPMessageData)e.Argument).tracker)
            {
                PEPData pepMessageData = ((PEPMessageData)e.Argument).message;
                bool wasMutexCreatedNew;
                // The named mutex is shared with every thread and process opening the same name,
                // so only one message is prepared and sent at a time. Creating it with initial
                // ownership means a newly created mutex is already held, while an existing one
                // must be waited for.
                Mutex mutex = new Mutex(true, PEP_MUTEX_ID, out wasMutexCreatedNew);
                // Block until the Mutex is acquired
                if (!wasMutexCreatedNew)
                    mutex.WaitOne();
                try
                {
                    // The plugin may add identity data or change fields here; returning false ends
                    // the message with no result, so the completion delegate sees a null Result.
                    if (pepMessageHandler.SupplementData(pepMessageData))
                    {
                        PEPClient pepClient = new PEPClient();
                        // When the client reports PEP as disabled or stopped, nothing is sent and
                        // Result stays null; the finally block still releases the mutex.
                        if (pepClient.IsPEPGloballyDisabled() || pepClient.IsPEPStopped())
                            return;

                        SetPEPData(pepClient, pepMessageData);

                        PEPResult pepResult = new PEPResult();
                        if (previewOnly)
                        {
                            string messageToSend = pepClient.PreviewUpload();
                            // Each preview goes to a new randomly named file in the temp folder,
                            // and its path is returned in PreviewPath.
                            string tempFileName = Path.GetRandomFileName() + ".preview";
                            string previewPath = Path.Combine(Path.GetTempPath(), tempFileName);
                            using (TextWriter textWriter = new StreamWriter(previewPath))
                            {
                                pepResult.PreviewPath = previewPath;
                                pepResult.Result = UploadResponse.SuccessfulUpload;
                                textWriter.Write(messageToSend);
                                textWriter.Close();
                            }
                        }
                        else
                        {
                            UploadResponse uploadResponse = pepClient.Upload();
                            // An AccessDenied response turns PEP off through the client and skips
                            // the plugin callback; every other response is passed to
                            // PostUploadCallback as its enum name.
                            if (uploadResponse == UploadResponse.AccessDenied)
                                pepClient.GloballyDisablePEP();
                            else
                                pepMessageHandler.PostUploadCallback(uploadResponse.ToString());
                            pepResult.PreviewPath = string.Empty;
                            pepResult.Result = uploadResponse;
                        }
                        // This becomes RunWorkerCompletedEventArgs.Result for the completion
                        // delegate.
                        e.Result = pepResult;
                    }
                }
                catch (Exception)
                {
                    // Any exception, from the plugin, client setup or file writing, ends the
                    // message with no result and is not passed to the completion delegate as an
                    // error.
                    return;
                }
                finally
                {
                    // Released on every path after the mutex was acquired, including the early
                    // returns above.
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Unpacks the handler and preview flag from the argument and sends on the worker thread.
        /// </summary>
        private static void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SendPEPMessage(e, ((PEPMessageData)e.Argument).pepMessageHandler, ((PEPMessageData)e.Argument).previewOnly);
        }

        [ComVisible(false)]
        public void SendPEPCommandEx(string tag2, Dictionary<string, string> customEnvironmentFields, Dictionary<string, string> applicationDataFields,
            IPEPAsynchronousPluginInterface pepMessageHandler, bool previewOnly, RunWorkerCompletedEventHandler workCompletedDelegate)
        {
            // Any exception while building or starting the message, such as from the plugin's ID
            // methods, is swallowed, and the caller gets no error.
            try
            {
                // A registry disable stops the message before a tracker is created, so it is never
                // counted as active.
                if (GetPEPRegistryDisable())
                {
                    return;
                }

                // Tag1 carries the plugin's command ID; the overrides start null, so SetPEPData
                // uses the defaults unless SupplementData sets them.
                PEPData pepMessageData = new PEPData() { PEPURLOverride = null, applicationIDOverride = null, applicationID = pepMessageHandler.ApplicationID(),
                    Tag1 = pepMessageHandler.CommandID(), Tag2 = tag2, CustomEnvironmentFields = customEnvironmentFields, ApplicationDataFields = applicationDataFields
                };

                BackgroundWorker backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += backgroundWorker_DoWork;
                // The caller's delegate runs after DoWork finishes; without one the outcome is
                // discarded.
                if (workCompletedDelegate != null)
                {
                    backgroundWorker.RunWorkerCompleted += workCompletedDelegate;
                }
                // The tracker is created here, before the worker starts, so
                // WaitForPEPMessagesToComplete counts the message from the moment it is queued.
                PEPMessageData messageData = new PEPMessageData { message = pepMessageData, pepMessageHandler = pepMessageHandler, previewOnly = previewOnly,
                    tracker = new ActiveMessageTracker() };
                backgroundWorker.RunWorkerAsync(messageData);
            
            }
            catch (Exception)
            {
            }
        }
    }
}
