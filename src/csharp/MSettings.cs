/*
 * Discovers installed MicroStation-family products by reading the local machine registry, and
 * resolves their workspace roots from environment variables or configuration files.
 * BentleyProducts appends BentleyProduct records to its public list. FindBentleyProducts first
 * scans the Installed_Products subkeys, then the per-product keys of older releases. Gadgets holds
 * static helpers: getWorkspaceRoot takes a product's ProgramPath, picks a config file and parses
 * it with getCfgVarFromFile, and the trailing-slash helpers normalise paths. Results are only ever
 * appended, so call ClearBentleyProducts before searching again to avoid duplicate entries.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace MSetLib
{
    public class BentleyProduct
    {
        public string ProductCode;
        public string ProductName;
        public string DisplayProductName;
        public string Version;
        public string DisplayVersion;
        public string ProgramPath;
        public string WorkspacePath;
        public int WorkspaceGroup;
        public string UstnProjectsRoot;
        public bool AnyBinding;
        public bool OwnBinding;

        /// <summary>
        /// Concatenation turns null fields into empty text, e.g. "MicroStation", "08.08.0X",
        /// "MicroStation" gives "MicroStation 08.08.0X - MicroStation".
        /// </summary>
        public string LongName()
        {
            return ProductName + " " + Version + " - " + DisplayProductName;
        }
    }

    public class BentleyProducts
    {
        /// <summary>
        /// Filled in scan order: new-style products first, then old-style ones, with no duplicate
        /// check between the two scans.
        /// </summary>
        public List<BentleyProduct> products;

        // We can add products e.g. "MicroStation XM" and products of version "08.08"
        private string[] newProductsWhiteList =
                    { "MicroStation", "PowerDraft", "PowerMap", "Bentley PowerMap", "PowerCivil" };

        // _USTN_xxx_yyy variables for MicroStation v.8 were for product name "MicroStation PowerDraft", version "08.01"
        // For later versions, the registry is changed: the Microstation PowerDraft products are listed for product name
        // "MicroStation", version "08.1" (recognized by the product code, which is the same as for MicroStation)

        private string[] oldProductsWhiteList = { "MicroStation", "PowerDraft", "MicroStation PowerDraft", 
                                                   "Bentley PowerDraft", "Bentley PowerMap"};
        /// <summary>
        /// A version subkey counts only if its name equals one of these exactly; IsOldEnough would
        /// reject "08.01.05".
        /// </summary>
        private string[] oldProductsVersions = { "08.01", "08.05" };

        public BentleyProducts() { products = new List<BentleyProduct>(); }

        public void ClearBentleyProducts()
        {
            products.Clear();
        }

        /// <summary>
        /// The scans only append and never compare against each other, so the same installation
        /// could appear once from each scan.
        /// </summary>
        public void FindBentleyProducts()
        {
            FindNewBentleyProducts();
            FindOldBentleyProducts();
        }

        public void FindNewBentleyProducts()
        {
            // If the key is absent, OpenSubKey returns null and the scan adds nothing.
            RegistryKey regBase = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Bentley\Installed_Products");
            if (regBase != null)
            {
                // One try covers the whole loop, so any exception (for example a value that is not
                // a string failing its cast) stops the remaining subkeys while keeping the
                // products already added.
                try
                {
                    string[] arrKeyNames = regBase.GetSubKeyNames();

                    for (int i = 0; i < arrKeyNames.Length; i++)
                    {
                        BentleyProduct bp = new BentleyProduct();
                        RegistryKey regSub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Bentley\Installed_Products\"
                                                                                + arrKeyNames[i]);
                        // Subkey exists for every Bentley product installed. Its name is a "product code",
                        // which consists of digits and baclslashes and is of varying length
                        // Bentley > Installed_Products subkey has a value = Product name
                        bp.ProductName = (string)regSub.GetValue(@"ProductName");
                        // The comparison is exact and case-sensitive, and a null ProductName
                        // matches nothing; because the whitelist has no repeats, each subkey adds
                        // at most one product.
                        for (int j = 0; j < newProductsWhiteList.Length; j++)
                        {
                            if (bp.ProductName == newProductsWhiteList[j])  // We want the Microstation products
                            {
                                bp.Version = (string)regSub.GetValue(@"Version");  // e.g. "08.08.0X", or "08.09.0X"
                                bp.DisplayProductName = (string)regSub.GetValue(@"DisplayProductName");  // e.g. "MicroStation"
                                bp.ProgramPath = (string)regSub.GetValue(@"ProgramPath"); // where Microstation installed
                                                                                          // e.g.C:\Program Files (x86)\Bentley\MicroStation X\MicroStation
                                bp.ProgramPath = Gadgets.TrimEndBackslash(bp.ProgramPath);
                                // The product code comes from the ProductCode value, not from the
                                // subkey name being iterated.
                                bp.ProductCode = (string)regSub.GetValue(@"ProductCode");

                                products.Add(bp);
                            }
                        }

                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// For each old product name, reads SOFTWARE\Bentley\&lt;name&gt;\&lt;version&gt; only for
        /// the versions listed in oldProductsVersions. The name is taken from the whitelist rather
        /// than the registry, and ProductCode is set to a fixed marker.
        /// </summary>
        public void FindOldBentleyProducts()
        {
            for (int i = 0; i < oldProductsWhiteList.Length; i++)
            {
                RegistryKey regBase = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Bentley\" + oldProductsWhiteList[i]);
                if (regBase != null)
                {
                    // The try sits inside the per-name loop, so a failure skips only the remaining
                    // versions of that name, and the next whitelist name is still searched.
                    try
                    {
                        string[] arrKeyNames = regBase.GetSubKeyNames();

                        for (int j = 0; j < arrKeyNames.Length; j++)
                        {
                            if (IsOldEnough(arrKeyNames[j], oldProductsVersions))
                            {
                                BentleyProduct bp = new BentleyProduct();

                                RegistryKey regSub = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Bentley\" +
                                                                                      oldProductsWhiteList[i] +
                                                                                      "\\" + arrKeyNames[j]);

                                bp.ProductName = oldProductsWhiteList[i];
                                bp.Version = (string)regSub.GetValue(@"Version");  // e.g. "08.01.XX.XX"
                                bp.DisplayProductName = (string)regSub.GetValue(@"Description");  // e.g. "MicroStation PowerDraft"
                                // GetDirectoryName drops the file name from PathName, e.g.
                                // "C:\Bentley\Program\app.exe" gives "C:\Bentley\Program"; a
                                // missing PathName yields null.
                                bp.ProgramPath = Path.GetDirectoryName((string)regSub.GetValue(@"PathName")); // where Microstation installed

                                // Entries without a usable program path are dropped rather than
                                // added half-filled.
                                if (bp.ProgramPath != null)
                                {
                                    bp.ProgramPath = Gadgets.TrimEndBackslash(bp.ProgramPath);
                                    bp.ProductCode = "(Old product)";
                                    products.Add(bp);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive membership test; an empty version array always gives false.
        /// </summary>
        private bool IsOldEnough(string familyMember, string[] oldProductsVersions)
        {
            for (int i = 0; i < oldProductsVersions.Length; i++) 
            { 
                if (oldProductsVersions[i] == familyMember) { return true; } 
            }

            return false;
        }

    }

    public class Gadgets
    {

        /// <summary>
        /// Returns the value of the named variable, trimmed, or "" when the file cannot be read or
        /// the name is not found. Every line is scanned with no early exit, so the last matching
        /// line wins.
        /// </summary>
        public static string getCfgVarFromFile(string cfgVarName, string pathToFile)
        {
            string cfgVarValue = "";  // The value of the found setting

            // The assignment operator can be = or :
            // E.g. _USTN_WORKSPACEROOT=C:\ProgramData\Bentley\WorkSpace
            // 8.11 V8 files use =, and V7 files use :, e.g. PMAP_CER_LIBRARY:cer\
            char[] arrOperators = { '=', ':' };
			char[] comments = { '#' };
			
            try
            {
				string[] lines = File.ReadAllLines(pathToFile);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Length > 0)
					{
						// With a count of 2, the split happens only at the first '=' or ':', so a
						// drive letter in the value survives: "_USTN_WORKSPACEROOT=C:\W" gives the
						// name "_USTN_WORKSPACEROOT" and the value "C:\W".
						string[] arrLine = lines[i].Split(arrOperators, 2, StringSplitOptions.RemoveEmptyEntries);
						if (arrLine.Length >= 2)
						{
							string cfgVar = arrLine[0].Trim();
							// The name is trimmed before the exact, case-sensitive match; lines
							// whose name starts with '#' are treated as comments.
							if (cfgVar.Length > 0 && cfgVar[0] != comments[0] && cfgVar == cfgVarName)
							{
								cfgVarValue = arrLine[1];
							}
						}
					}
                }
            }
            catch { }

            // Trim removes spaces around the value, so "X = C:\W " yields "C:\W".
            return cfgVarValue.Trim();
        }


        public static string get_USTN_WORKSPACEROOT_FromOS()
        {
            // Returns null when the variable is not set.
            return Environment.GetEnvironmentVariable("_USTN_WORKSPACEROOT");
        }

        public static string get_USTN_PROJECTSROOT_FromOS()
        {
            string projectsRoot = Environment.GetEnvironmentVariable("_USTN_PROJECTSROOT");
            // Normalises to exactly one trailing backslash, e.g. "D:\Projects//" becomes
            // "D:\Projects\".
            if (projectsRoot != null) projectsRoot = SetEndBackslash(projectsRoot);
            return projectsRoot;
        }

        /// <summary>
        /// The "Windows" pseudo-product reads the environment. Otherwise msdir.cfg is tried first,
        /// preferring _USTN_INSTALLED_WORKSPACEROOT over _USTN_WORKSPACEROOT, then mslocal.cfg.
        /// With neither file present the result is "".
        /// </summary>
        public static string getWorkspaceRoot(BentleyProduct product)  // Not using MicroStation APIs
        {
            string workspaceRootPath = "";
            string basePath = product.ProgramPath;

            if (product.ProductName == "Windows")
            {
                workspaceRootPath = get_USTN_WORKSPACEROOT_FromOS();  // In the case of 08.08 = probably MicroStation sets this variable anyway

            }
            else if (File.Exists(basePath + @"\config\msdir.cfg")) // Plain MicroStation
            {
                // getCfgVarFromFile never returns null, so the Length test below is safe; an empty
                // result falls back to the second variable name.
                workspaceRootPath = getCfgVarFromFile(@"_USTN_INSTALLED_WORKSPACEROOT", basePath + @"\config\msdir.cfg");
                if (workspaceRootPath.Length <= 0)
                    workspaceRootPath = getCfgVarFromFile(@"_USTN_WORKSPACEROOT", basePath + @"\config\msdir.cfg");
            }
            else if (File.Exists(basePath + @"\config\mslocal.cfg")) // Civil
            {
                workspaceRootPath = getCfgVarFromFile(@"_USTN_WORKSPACEROOT", basePath + @"\config\mslocal.cfg");
            }

            // Trailing separators are removed; a null environment result passes through as null.
            return TrimEndBackslash(workspaceRootPath);
        }

        public static string TrimEndBackslash(string directoryPath)
        {
            if (directoryPath != null)
            {
                char[] charsToTrimBack = { '\\', '/' };
                // Strips every trailing '\' or '/', so "C:\Bentley\\" becomes "C:\Bentley" and
                // "C:\" becomes "C:".
                return directoryPath.TrimEnd(charsToTrimBack);
            }
            else return directoryPath;
        }


        public static string SetEndBackslash(string directoryPath)
        {
            if (directoryPath != null)
            {
                char[] charsToTrimBack = { '\\', '/' };
                return directoryPath.TrimEnd(charsToTrimBack) + "\\";
            }
            else return directoryPath;
        }

        /// <summary>
        /// Copies files and subdirectories recursively. It returns false if anything at this level
        /// or in any subtree throws, and true without copying anything when the source does not
        /// exist.
        /// </summary>
        public static bool CopyDirectory(string SourcePath, string DestinationPath, bool overwriteexisting)
        {
            bool ret = true;
            try
            {
                // Ensures a trailing backslash so file and directory names can be appended by
                // plain concatenation.
                SourcePath = SourcePath.EndsWith(@"\") ? SourcePath : SourcePath + @"\";
                DestinationPath = DestinationPath.EndsWith(@"\") ? DestinationPath : DestinationPath + @"\";

                if (Directory.Exists(SourcePath))
                {
                    if (Directory.Exists(DestinationPath) == false)
                    {
                        Directory.CreateDirectory(DestinationPath);
                    }

                    foreach (string fileName in Directory.GetFiles(SourcePath))
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        // With overwriteexisting false, an existing target file throws; the catch
                        // then returns false and skips the rest of this directory's files and
                        // subdirectories.
                        fileInfo.CopyTo(DestinationPath + fileInfo.Name, overwriteexisting);
                    }

                    foreach (string drs in Directory.GetDirectories(SourcePath))
                    {
                        DirectoryInfo directoryInfo = new DirectoryInfo(drs);
                        // A failed subtree only marks the result false; its sibling directories
                        // are still copied.
                        if (CopyDirectory(drs, DestinationPath + directoryInfo.Name, overwriteexisting) == false)
                        {
                            ret = false;
                        }
                    }
                }
            }
            catch
            {
                ret = false;
            }
            return ret;
        }



    }


}
