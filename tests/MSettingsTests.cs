using Microsoft.Win32;
using MSetLib;
using System;
using System.IO;
using Xunit;

namespace MSetLib.Tests
{
    // One class, so that the tests that share the registry and the environment never run at once.
    public class MSettingsTests
    {
        private static string NewTempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static void ClearBentleyKey()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Bentley", false);
        }

        private static void AddNewProduct(string productCode, string productName, string programPath)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Bentley\Installed_Products\" + productCode))
            {
                key.SetValue("ProductName", productName);
                key.SetValue("Version", "08.11.09");
                key.SetValue("DisplayProductName", productName + " V8i");
                key.SetValue("ProgramPath", programPath);
                key.SetValue("ProductCode", productCode);
            }
        }

        private static void AddOldProduct(string productName, string version, string pathName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Bentley\" + productName + @"\" + version))
            {
                key.SetValue("Version", version + ".30.02");
                key.SetValue("Description", productName);
                if (pathName != null) key.SetValue("PathName", pathName);
            }
        }

        [Fact]
        public void FindNewBentleyProducts_TakesWhiteListedProductsOnly()
        {
            ClearBentleyKey();
            AddNewProduct("1001", "MicroStation", @"C:\Bentley\MicroStation\");
            AddNewProduct("1002", "AutoPLANT", @"C:\Bentley\AutoPLANT\");

            BentleyProducts bps = new BentleyProducts();
            bps.FindNewBentleyProducts();

            BentleyProduct bp = Assert.Single(bps.products);
            Assert.Equal("MicroStation", bp.ProductName);
            Assert.Equal("08.11.09", bp.Version);
            Assert.Equal("MicroStation V8i", bp.DisplayProductName);
            Assert.Equal("1001", bp.ProductCode);
            Assert.Equal(@"C:\Bentley\MicroStation", bp.ProgramPath);
        }

        [Fact]
        public void FindOldBentleyProducts_TakesOldVersionsWithPathName()
        {
            ClearBentleyKey();
            AddOldProduct("MicroStation PowerDraft", "08.01", "/opt/Bentley/PowerDraft/ustation.exe");
            AddOldProduct("MicroStation", "08.11", "/opt/Bentley/MicroStation/ustation.exe");
            AddOldProduct("PowerDraft", "08.05", null);

            BentleyProducts bps = new BentleyProducts();
            bps.FindOldBentleyProducts();

            BentleyProduct bp = Assert.Single(bps.products);
            Assert.Equal("MicroStation PowerDraft", bp.ProductName);
            Assert.Equal("08.01.30.02", bp.Version);
            Assert.Equal("MicroStation PowerDraft", bp.DisplayProductName);
            Assert.Equal("/opt/Bentley/PowerDraft", bp.ProgramPath);
            Assert.Equal("(Old product)", bp.ProductCode);
        }

        [Fact]
        public void FindBentleyProducts_FindsBothKinds_ClearEmptiesTheList()
        {
            ClearBentleyKey();
            AddNewProduct("2001", "PowerCivil", @"C:\Bentley\PowerCivil");
            AddOldProduct("Bentley PowerMap", "08.05", "/opt/Bentley/PowerMap/ustation.exe");

            BentleyProducts bps = new BentleyProducts();
            bps.FindBentleyProducts();

            Assert.Equal(new[] { "PowerCivil", "Bentley PowerMap" }, bps.products.ConvertAll(p => p.ProductName));
            bps.ClearBentleyProducts();
            Assert.Empty(bps.products);
        }

        [Fact]
        public void LongName_JoinsNameVersionAndDisplayName()
        {
            BentleyProduct bp = new BentleyProduct { ProductName = "MicroStation", Version = "08.11.09", DisplayProductName = "MicroStation V8i" };
            Assert.Equal("MicroStation 08.11.09 - MicroStation V8i", bp.LongName());
        }

        [Fact]
        public void getCfgVarFromFile_ReadsLastAssignment()
        {
            string cfg = Path.Combine(NewTempFolder(), "msdir.cfg");
            File.WriteAllLines(cfg, new[] { "_USTN_X = first", "", "OTHER=other", "_USTN_X: C:\\last\\ ", "#_USTN_X=comment" });

            Assert.Equal(@"C:\last\", Gadgets.getCfgVarFromFile("_USTN_X", cfg));
            Assert.Equal("", Gadgets.getCfgVarFromFile("_USTN_MISSING", cfg));
            Assert.Equal("", Gadgets.getCfgVarFromFile("_USTN_X", cfg + ".missing"));
        }

        [Fact]
        public void get_USTN_Roots_FromOS_ReadTheEnvironment()
        {
            string workspace = Environment.GetEnvironmentVariable("_USTN_WORKSPACEROOT");
            string projects = Environment.GetEnvironmentVariable("_USTN_PROJECTSROOT");
            try
            {
                Environment.SetEnvironmentVariable("_USTN_WORKSPACEROOT", @"C:\WorkSpace\");
                Environment.SetEnvironmentVariable("_USTN_PROJECTSROOT", @"C:\Projects");
                Assert.Equal(@"C:\WorkSpace\", Gadgets.get_USTN_WORKSPACEROOT_FromOS());
                Assert.Equal(@"C:\Projects\", Gadgets.get_USTN_PROJECTSROOT_FromOS());

                Environment.SetEnvironmentVariable("_USTN_WORKSPACEROOT", null);
                Environment.SetEnvironmentVariable("_USTN_PROJECTSROOT", null);
                Assert.Null(Gadgets.get_USTN_WORKSPACEROOT_FromOS());
                Assert.Null(Gadgets.get_USTN_PROJECTSROOT_FromOS());
            }
            finally
            {
                Environment.SetEnvironmentVariable("_USTN_WORKSPACEROOT", workspace);
                Environment.SetEnvironmentVariable("_USTN_PROJECTSROOT", projects);
            }
        }

        [Fact]
        public void getWorkspaceRoot_ChoosesTheSource()
        {
            string folder = NewTempFolder();
            string workspace = Environment.GetEnvironmentVariable("_USTN_WORKSPACEROOT");
            try
            {
                Environment.SetEnvironmentVariable("_USTN_WORKSPACEROOT", @"C:\FromOS");
                Assert.Equal(@"C:\FromOS", Gadgets.getWorkspaceRoot(new BentleyProduct { ProductName = "Windows" }));
            }
            finally
            {
                Environment.SetEnvironmentVariable("_USTN_WORKSPACEROOT", workspace);
            }

            BentleyProduct bp = new BentleyProduct { ProductName = "MicroStation", ProgramPath = Path.Combine(folder, "ustn") };
            Assert.Equal("", Gadgets.getWorkspaceRoot(bp));

            File.WriteAllText(bp.ProgramPath + @"\config\mslocal.cfg", @"_USTN_WORKSPACEROOT=C:\Civil\");
            Assert.Equal(@"C:\Civil", Gadgets.getWorkspaceRoot(bp));

            File.WriteAllText(bp.ProgramPath + @"\config\msdir.cfg", @"_USTN_WORKSPACEROOT=C:\Plain\");
            Assert.Equal(@"C:\Plain", Gadgets.getWorkspaceRoot(bp));

            File.AppendAllText(bp.ProgramPath + @"\config\msdir.cfg", "\n" + @"_USTN_INSTALLED_WORKSPACEROOT=C:\Installed\");
            Assert.Equal(@"C:\Installed", Gadgets.getWorkspaceRoot(bp));
        }

        [Fact]
        public void TrimAndSetEndBackslash()
        {
            Assert.Equal(@"C:\a", Gadgets.TrimEndBackslash(@"C:\a\/"));
            Assert.Equal(@"C:\a\", Gadgets.SetEndBackslash(@"C:\a/"));
            Assert.Equal(@"C:\a\", Gadgets.SetEndBackslash(@"C:\a"));
            Assert.Null(Gadgets.TrimEndBackslash(null));
            Assert.Null(Gadgets.SetEndBackslash(null));
        }

        [Fact]
        public void CopyDirectory_CopiesFilesAndSubFolders()
        {
            string folder = NewTempFolder();
            string source = Path.Combine(folder, "source");
            string destination = Path.Combine(folder, "destination");
            string sub = Path.Combine(source + @"\", "sub") + @"\";
            Directory.CreateDirectory(sub);
            File.WriteAllText(Path.Combine(source + @"\", "a.txt"), "a");
            File.WriteAllText(Path.Combine(sub, "b.txt"), "b");

            Assert.True(Gadgets.CopyDirectory(source, destination, false));
            Assert.Equal("a", File.ReadAllText(destination + @"\a.txt"));
            Assert.Equal("b", File.ReadAllText(destination + @"\sub\b.txt"));

            Assert.False(Gadgets.CopyDirectory(source, destination, false));
            Assert.True(Gadgets.CopyDirectory(source, destination, true));
        }
    }
}
