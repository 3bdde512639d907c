// STAND-IN, not MicroStation: this machine has no MicroStation (a Bentley CAD program, not rebuilt here).
// It leaves behind only what an installed MicroStation leaves that MSetLib reads: the registry key
// HKLM SOFTWARE\Bentley\Installed_Products\<product code> and the file ProgramPath + @"\config\msdir.cfg".
using Microsoft.Win32;
using System;
using System.IO;

namespace MicroStationStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: MicroStation.exe <program folder> <workspace root>");
                return 1;
            }
            string programPath = args[0];
            string productCode = "1000";

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Bentley\Installed_Products\" + productCode))
            {
                key.SetValue("ProductName", "MicroStation");
                key.SetValue("Version", "10.00.00");
                key.SetValue("DisplayProductName", "MicroStation (stand-in)");
                key.SetValue("ProgramPath", programPath);
                key.SetValue("ProductCode", productCode);
            }

            Directory.CreateDirectory(programPath);
            File.WriteAllText(programPath + @"\config\msdir.cfg", "_USTN_INSTALLED_WORKSPACEROOT=" + args[1] + Environment.NewLine);
            Console.WriteLine("Installed MicroStation stand-in " + productCode + " at " + programPath);
            return 0;
        }
    }
}
