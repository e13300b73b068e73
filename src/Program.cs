/*
 * With no arguments, Main opens the MenuPrincipal window. With an argument, it encrypts the text
 * and appends it, Base64-encoded and ending in a semicolon, to a hidden file in the folder of the
 * path stored in the DicoPath registry value. If that value is missing, it first runs
 * Automobile.exe with -getDicoPath and waits for it. The two helper methods run the same
 * executable with a flag and block until it exits.
 */
using System ;
using System.Text ;
using System.Windows.Forms ;
using System.IO ;
using System.Diagnostics ;
using System.Security.Cryptography ;
using Microsoft.Win32 ;
using LogReader.Util ;

namespace LogReader
{
	static class Program
	{
		public static string autoPath = Application.StartupPath + "\\Automobile.exe";
		public static string registryPath = "HKEY_CURRENT_USER\\Software\\PRIVIVAN-VALRETRO\\Automobile\\LogReader";
		public static string logClientPath = "Log/historiqueLogClient.csv";   

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{

			if (args.Length == 0) {
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new MenuPrincipal());
			} else {
                if(Microsoft.Win32.Registry.GetValue(registryPath, "DicoPath", null) == null)
                {
                    ProcessStartInfo path = new ProcessStartInfo();
                    path.FileName = autoPath;
                    path.Arguments = "-getDicoPath";
                    path.CreateNoWindow = true;
                    Process other = Process.Start(path);
                    other.WaitForExit();
                }

                string str = args[0];
                // For example, "a/endl/b" is encrypted as two lines.
                str = str.Replace("/endl/", "\n");

                //Encipher parameters
                byte[] crypt = CryptoClass.EncryptString(str, CryptoClass.keyLogTech, CryptoClass.ivLogTech);
                string ret = Convert.ToBase64String(crypt);
                // The semicolon separates entries, because each run appends to the same file.
                ret += ";";
                string dicoPath = Convert.ToString(Microsoft.Win32.Registry.GetValue(registryPath, "DicoPath", ""));

                if (dicoPath != "")
                {
                    // The file goes in the folder that contains DicoPath, not at that path itself.
                    dicoPath = Path.GetDirectoryName(dicoPath);
                    StreamWriter sw = new StreamWriter(dicoPath + @"\" + "IRREFRAGABLE.privivan", true, Encoding.UTF8);
                    sw.Write(ret);
                    sw.Close();
                    // The Hidden flag is OR'ed in, so the file's existing attributes are kept.
                    File.SetAttributes(dicoPath + @"\" + "IRREFRAGABLE.privivan",
                        File.GetAttributes(dicoPath + @"\" + "IRREFRAGABLE.privivan") | FileAttributes.Hidden);
                } else {
                    return -1; 
                }
			}

			return 0;
		}

        /// <summary>
        /// Blocks the caller until Automobile.exe exits.
        /// </summary>
        public static void GenerateCsv()
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = autoPath;
            start.Arguments = "-getLogCsv";
            start.CreateNoWindow = true;
            Process other = Process.Start(start);
            other.WaitForExit();
        }

        public static void GenerateDicoPath()
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = autoPath;
            start.Arguments = "-getDicoPath";
            start.CreateNoWindow = true;
            Process other = Process.Start(start);
            other.WaitForExit();
        }
	}
}
