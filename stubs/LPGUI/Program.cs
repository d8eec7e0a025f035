// Stand-in for the product's GUI program, which is not in this repository: it only says which
// version started, so that the updater has an LPGUI.exe to read, replace and start.
using System;
using System.Diagnostics;
using System.Reflection;

namespace LPGUI
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("LPGUI " + FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion + " started");
        }
    }
}
