using System.Runtime.InteropServices;

namespace PEPAsynchCommon
{
    /// <summary>
    /// The interface to communicate with the plugin list finder
    /// </summary>
    [Guid("5C05A0EB-7E8C-4AE7-8D1B-F54F9A722071")]
    [ComVisible(true)]
    [InterfaceType (ComInterfaceType.InterfaceIsDual)]
    public interface ITestApplicationHelper
    {
        /// <summary>
        /// Returns null, not an empty array, when path does not exist or holds no plugins.
        /// </summary>
        string[] GetPluginProgIds(string path);
    }
}
