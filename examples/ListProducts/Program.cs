/*
 * Prints the products that BentleyProducts finds on this machine. FindBentleyProducts fills its
 * products list, then each entry's long name, product code, program path and workspace root are
 * written. The workspace and projects roots read from the OS environment come last.
 */
using MSetLib;
using System;

namespace ListProducts
{
    // Lists the MicroStation-family products that MSetLib finds on this machine.
    class Program
    {
        static void Main()
        {
            BentleyProducts bps = new BentleyProducts();
            bps.FindBentleyProducts();

            // An empty list only adds a notice; the OS roots below are still printed.
            if (bps.products.Count == 0)
            {
                Console.WriteLine("No MicroStation products found.");
            }
            foreach (BentleyProduct bp in bps.products)
            {
                Console.WriteLine(bp.LongName());
                Console.WriteLine("    ProductCode:   " + bp.ProductCode);
                Console.WriteLine("    ProgramPath:   " + bp.ProgramPath);
                Console.WriteLine("    WorkspaceRoot: " + Gadgets.getWorkspaceRoot(bp));
            }

            Console.WriteLine("OS _USTN_WORKSPACEROOT: " + Gadgets.get_USTN_WORKSPACEROOT_FromOS());
            Console.WriteLine("OS _USTN_PROJECTSROOT:  " + Gadgets.get_USTN_PROJECTSROOT_FromOS());
        }
    }
}
