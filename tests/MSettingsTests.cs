/*
 * Checks how BentleyProducts finds installed products in the registry and how the Gadgets helpers
 * read config files, environment variables and paths. Registry tests first delete HKLM
 * SOFTWARE\Bentley, seed their own keys with AddKey, then run one search method and assert on the
 * products list. Gadgets tests work in fresh temp folders or set process environment variables,
 * restoring them afterwards.
 */
using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

namespace MSetLib.Tests
{
    // One class, so that the tests that share the registry and the environment never run at once.
    public class MSettingsTests
    {
        /// <summary>
        /// A random name under the temp path gives each test its own folder, so files from one test
        /// never show up in another.
        /// </summary>
        private static string NewTempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Arguments alternate name, value, name, value; an odd count makes namesAndValues[i + 1]
        /// throw IndexOutOfRangeException on the last name.
        /// </summary>
        private static void AddKey(string path, params string[] namesAndValues)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Bentley\" + path))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2) key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
            }
        }

        [Fact]
        public void FindNewBentleyProducts_TakesWhiteListedProductsOnly()
        {
            // Passing false means no exception when the subtree is absent, so each test starts
            // from only the keys it adds itself.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Bentley", false);
            AddKey(@"Installed_Products\1001", "ProductName", "MicroStation", "Version", "08.11.09",
                   "DisplayProductName", "MicroStation V8i", "ProgramPath", @"C:\Ustn\", "ProductCode", "1001");
            // This key is expected to be skipped, so Assert.Single below sees only the
            // MicroStation entry.
            AddKey(@"Installed_Products\1002", "ProductName", "AutoPLANT", "ProgramPath", @"C:\Plant");

            BentleyProducts bps = new BentleyProducts();
            bps.FindNewBentleyProducts();

            BentleyProduct bp = Assert.Single(bps.products);
            // LongName is expected as "ProductName Version - DisplayProductName", and the trailing
            // backslash of C:\Ustn\ is expected to be trimmed to C:\Ustn.
            Assert.Equal("MicroStation 08.11.09 - MicroStation V8i", bp.LongName());
            Assert.Equal("1001", bp.ProductCode);
            Assert.Equal(@"C:\Ustn", bp.ProgramPath);
        }

        [Fact]
        public void FindOldBentleyProducts_TakesOldVersionsWithPathName()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Bentley", false);
            // Old products sit under a "product\version" key; of these three keys, only this first
            // one is expected in the list. Its program path is the folder of PathName, so
            // /opt/PD/ustation.exe gives /opt/PD, and its product code is "(Old product)".
            AddKey(@"MicroStation PowerDraft\08.01", "Version", "08.01.02", "Description", "PD", "PathName", "/opt/PD/ustation.exe");
            AddKey(@"MicroStation\08.11", "PathName", "/opt/Ustn/ustation.exe");
            AddKey(@"PowerDraft\08.05", "Version", "08.05.01");

            BentleyProducts bps = new BentleyProducts();
            bps.FindOldBentleyProducts();

            BentleyProduct bp = Assert.Single(bps.products);
            Assert.Equal("MicroStation PowerDraft 08.01.02 - PD", bp.LongName());
            Assert.Equal("/opt/PD", bp.ProgramPath);
            Assert.Equal("(Old product)", bp.ProductCode);
        }

        [Fact]
        public void FindBentleyProducts_FindsBothKinds_ClearEmptiesTheList()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Bentley", false);
            AddKey(@"Installed_Products\2001", "ProductName", "PowerCivil", "ProgramPath", @"C:\Civil");
            AddKey(@"Bentley PowerMap\08.05", "PathName", "/opt/PowerMap/ustation.exe");

            BentleyProducts bps = new BentleyProducts();
            bps.FindBentleyProducts();

            // New products are expected first, then old ones, in that order.
            Assert.Equal(new[] { "PowerCivil", "Bentley PowerMap" }, bps.products.ConvertAll(p => p.ProductName));
            bps.ClearBentleyProducts();
            Assert.Empty(bps.products);
        }

        [Fact]
        public void getCfgVarFromFile_ReadsLastAssignment()
        {
            string cfg = Path.Combine(NewTempFolder(), "msdir.cfg");
            // Expected result C:\last\: the last assignment wins, ':' is accepted like '=', and
            // the trailing space is trimmed. The '#' line is not taken as an assignment.
            File.WriteAllLines(cfg, new[] { "_USTN_X = first", "", "OTHER=other", "_USTN_X: C:\\last\\ ", "#_USTN_X=comment" });

            Assert.Equal(@"C:\last\", Gadgets.getCfgVarFromFile("_USTN_X", cfg));
            // A missing variable and a missing file both give "", not null.
            Assert.Equal("", Gadgets.getCfgVarFromFile("_USTN_MISSING", cfg));
            Assert.Equal("", Gadgets.getCfgVarFromFile("_USTN_X", cfg + ".missing"));
        }

        [Fact]
        public void get_USTN_Roots_FromOS_ReadTheEnvironment()
        {
            // The originals are saved so the finally block can restore them; the process
            // environment is shared with every other test.
            string workspace = Environment.GetEnvironmentVariable("_USTN_WORKSPACEROOT");
            string projects = Environment.GetEnvironmentVariable("_USTN_PROJECTSROOT");
            try
            {
                Environment.SetEnvironmentVariable("_USTN_WORKSPACEROOT", @"C:\WorkSpace\");
                Environment.SetEnvironmentVariable("_USTN_PROJECTSROOT", @"C:\Projects");
                Assert.Equal(@"C:\WorkSpace\", Gadgets.get_USTN_WORKSPACEROOT_FromOS());
                // The projects root gets an ending backslash added (C:\Projects to C:\Projects\),
                // while the workspace root keeps the one it has.
                Assert.Equal(@"C:\Projects\", Gadgets.get_USTN_PROJECTSROOT_FromOS());
                // A product named "Windows" takes its workspace root from the OS variable, with
                // the ending backslash trimmed.
                Assert.Equal(@"C:\WorkSpace", Gadgets.getWorkspaceRoot(new BentleyProduct { ProductName = "Windows" }));

                Environment.SetEnvironmentVariable("_USTN_WORKSPACEROOT", null);
                Environment.SetEnvironmentVariable("_USTN_PROJECTSROOT", null);
                // Unset variables give null here, unlike the "" from getCfgVarFromFile.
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
        public void getWorkspaceRoot_ReadsMsdirThenMslocal()
        {
            BentleyProduct bp = new BentleyProduct { ProductName = "MicroStation", ProgramPath = Path.Combine(NewTempFolder(), "ustn") };
            // With no config file in the program folder, the root is "".
            Assert.Equal("", Gadgets.getWorkspaceRoot(bp));

            File.WriteAllText(bp.ProgramPath + @"\config\mslocal.cfg", @"_USTN_WORKSPACEROOT=C:\Civil\");
            Assert.Equal(@"C:\Civil", Gadgets.getWorkspaceRoot(bp));

            File.WriteAllText(bp.ProgramPath + @"\config\msdir.cfg", @"_USTN_WORKSPACEROOT=C:\Plain\");
            // Once both files exist, msdir.cfg wins over mslocal.cfg. The ending backslash is
            // trimmed each time.
            Assert.Equal(@"C:\Plain", Gadgets.getWorkspaceRoot(bp));

            File.AppendAllText(bp.ProgramPath + @"\config\msdir.cfg", "\n" + @"_USTN_INSTALLED_WORKSPACEROOT=C:\Installed\");
            // Within msdir.cfg, _USTN_INSTALLED_WORKSPACEROOT wins over _USTN_WORKSPACEROOT.
            Assert.Equal(@"C:\Installed", Gadgets.getWorkspaceRoot(bp));
        }

        [Fact]
        public void TrimAndSetEndBackslash()
        {
            // Trailing backslashes and slashes are both removed, so "C:\a\/" becomes "C:\a".
            // SetEndBackslash turns the ending slash into a backslash.
            Assert.Equal(@"C:\a", Gadgets.TrimEndBackslash(@"C:\a\/"));
            Assert.Equal(@"C:\a\", Gadgets.SetEndBackslash(@"C:\a/"));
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

            // A first copy returns true and reproduces both the top-level file and the subfolder's
            // file.
            Assert.True(Gadgets.CopyDirectory(source, destination, false));
            Assert.Equal("a", File.ReadAllText(destination + @"\a.txt"));
            Assert.Equal("b", File.ReadAllText(destination + @"\sub\b.txt"));

            // Copying again without overwrite returns false because the files already exist; with
            // overwrite set, it returns true.
            Assert.False(Gadgets.CopyDirectory(source, destination, false));
            Assert.True(Gadgets.CopyDirectory(source, destination, true));
        }
    }
}
