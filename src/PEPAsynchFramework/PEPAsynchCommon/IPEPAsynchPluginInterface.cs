using System;
using System.Runtime.InteropServices;

namespace PEPAsynchCommon
{
    /// <summary>
    /// This is the external interface to a plugin which will help to create the PEP message
    /// </summary>
    [Guid("685EDAAA-5CBB-41c3-9EE4-AA2C8714CA4A")]
    [ComVisible(true)]
    [InterfaceType (ComInterfaceType.InterfaceIsDual)]
    public interface IPEPAsynchronousPluginInterface
    {
        /// <summary>
        /// Dual interface: COM clients may call these members either through IDispatch or through
        /// the vtable.
        /// </summary>
        string CommandID();

        string ApplicationID();

        bool SupplementData(PEPData pd);

        void PostUploadCallback(string status);
    }
}
