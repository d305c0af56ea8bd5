/*
 * Checks that GetPluginProgIds gives null for a folder that doesn't exist or holds no plug-in, and
 * that it finds TestPlugin's ProgId once the same assembly is copied in as
 * TestPEPAsynchPlugin.dll.
 */
using System.IO;
using Xunit;

namespace PEPAsynchCommon.Tests
{
    public class TestApplicationHelperTests
    {
        [Fact]
        public void FindsThePluginProgIdsInAFolder()
        {
            TestApplicationHelper helper = new TestApplicationHelper();
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Assert.Null(helper.GetPluginProgIds(folder));

            Directory.CreateDirectory(folder);
            try
            {
                File.Copy(typeof(TestPlugin).Assembly.Location, Path.Combine(folder, "TestPlugin.dll"));
                // Copied as TestPlugin.dll, the same assembly isn't found, so the file name
                // decides which DLLs are searched.
                Assert.Null(helper.GetPluginProgIds(folder));

                File.Copy(typeof(TestPlugin).Assembly.Location, Path.Combine(folder, "TestPEPAsynchPlugin.dll"));
                Assert.Equal(new[] { "PEPAsynchCommon.Tests.TestPlugin" }, helper.GetPluginProgIds(folder));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
