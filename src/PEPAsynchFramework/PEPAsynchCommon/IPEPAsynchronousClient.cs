/*
 * Declares the COM dual interface for queuing plugin-built PEP messages, with or without a second
 * tag and extra key-value fields, and for waiting on messages still pending.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PEPAsynchCommon
{
    [Guid("B1C32CCA-A9F1-4F89-ACA7-B7EDEA8539A9")]
    [ComVisible(true)]
    [InterfaceType (ComInterfaceType.InterfaceIsDual)]
    public interface IPEPAsynchronousClient
    {
        void SendPEPCommand(IPEPAsynchronousPluginInterface pepMessageHandler, bool previewOnly,
            RunWorkerCompletedEventHandler workCompletedDelegate);

        void SendPEPCommandWithData(string tag2, string[] customEnvironmentFieldKeys, string[] customEnvironmentFieldValues,
            string[] applicationDataFieldKeys, string[] applicationDataFieldValues, IPEPAsynchronousPluginInterface pepMessageHandler,
            bool previewOnly, RunWorkerCompletedEventHandler workCompletedDelegate);

        /// <summary>
        /// The implementing client treats maxWait as milliseconds and returns true only if no
        /// messages remain active.
        /// </summary>
        bool WaitForPEPMessagesToComplete(int maxWait);
    }
}
