// Stand-in for Automobile.exe, the host program that LogReader starts; the host itself is not
// rebuilt here. It does the one thing LogReader asks of it: with -getDicoPath it sets the registry
// value DicoPath to a file in the folder it is started from, whose directory LogReader uses as its
// data folder. Any other argument does nothing.
using System;
using System.IO;
using Microsoft.Win32;

namespace Automobile
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "-getDicoPath")
            {
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\PRIVIVAN-VALRETRO\Automobile\LogReader", "DicoPath", Path.Combine(Environment.CurrentDirectory, "Dico"));
            }
        }
    }
}
