using System;
using System.IO;
using Xunit;

namespace LanraNex.Tests
{
    public class SysproConnectionTests
    {
        [Fact]
        public void OpeningTheSessionOnAMachineWithoutSysproInTheRegistrySaysSo()
        {
            // GetClientBaseDir cuts the assembly's path at backslashes, as on Windows: the pane runs from a
            // folder whose name holds them, in a domain of its own, on this machine whose registry has no SYSPRO key
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), @"SYSPRO\Base\Search");
            Directory.CreateDirectory(folder);
            // CodeBase gives the folder the assemblies were built to, even when the runner loads
            // shadow copies.
            var built = Path.GetDirectoryName(new Uri(typeof(SysproConnection).Assembly.CodeBase).LocalPath);
            foreach (var assembly in new[] { "LanraNex.dll", "SYSPROInstanceLibrary.dll", "LanraNex.Tests.dll" })
                File.Copy(Path.Combine(built, assembly), Path.Combine(folder, assembly));

            // The new domain loads the copies, so the assembly's path holds the backslashed folder
            // names.
            var domain = AppDomain.CreateDomain("SYSPRO", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                var error = Assert.Throws<InvalidProgramException>(() => domain.DoCallBack(OpenSession));
                Assert.Equal("SYSPRO Search is unable to find a valid BaseDir entry in the registry.", error.Message);
            }
            finally
            {
                // Unload before deleting, so the domain lets go of the copied assemblies.
                AppDomain.Unload(domain);
                Directory.Delete(Path.GetDirectoryName(folder), true);
            }
        }

        private static void OpenSession()
        {
            new SysproConnection().Open();
        }
    }
}
