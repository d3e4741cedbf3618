using System.Diagnostics;
using System.IO;

namespace Seven.Utils
{
    public class Module
    {

        public static void Start(string appPath, string arg)
        {
            // Runs the program from its own folder so relative paths resolve there; arg is
            // passed on as its arguments.
            string? workDir = Path.GetDirectoryName(appPath);
            Process.Start(new ProcessStartInfo(appPath, arg) { WorkingDirectory = workDir, CreateNoWindow = true, UseShellExecute = false });
           
        }
    }
}
