using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// Starts a program as its users do (mono program.exe args) with a temp folder of its own
    /// and the tests' own Mono registry, and gives back its exit code and its log.
    /// </summary>
    static class Run
    {
        public static readonly string strRegistryPath = NewFolder();
        static readonly string strPath = StubsFolder() + ":" + Environment.GetEnvironmentVariable("PATH");

        static Run()
        {
            // Mono reads MONO_REGISTRY_PATH once, at the process's first use of the registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", strRegistryPath);
        }

        public static string NewFolder()
        {
            string sPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sPath);
            return sPath;
        }

        /// <summary>
        /// The project's stubs/ folder, found above the test output folder.
        /// </summary>
        static string StubsFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }

        /// <summary>
        /// Sets a string value under HKLM, creating the key.
        /// </summary>
        public static void SetValue(string sKey, string sName, string sValue)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sKey))
            {
                key.SetValue(sName, sValue);
            }
        }

        public static void DeleteKey(string sKey)
        {
            Registry.LocalMachine.DeleteSubKeyTree(sKey, false);
        }

        /// <summary>
        /// Runs the named exe from the test output folder; the log is the file that ends in sLogName in its temp folder.
        /// </summary>
        public static int Program(string sExe, string sWorkDir, string sLogName, out string sLog, params string[] sArgs)
        {
            string sTemp = NewFolder();
            string sExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sExe);
            ProcessStartInfo info = new ProcessStartInfo("mono")
            {
                Arguments = string.Join(" ", new[] { sExePath }.Concat(sArgs).Select(sArg => "\"" + sArg + "\"")),
                WorkingDirectory = sWorkDir,
                UseShellExecute = false
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = strRegistryPath;
            info.EnvironmentVariables["TMPDIR"] = sTemp;
            info.EnvironmentVariables["PATH"] = strPath;
            using (Process proc = Process.Start(info))
            {
                proc.WaitForExit();
                string[] aLogs = Directory.GetFiles(sTemp, "*" + sLogName);
                sLog = aLogs.Length > 0 ? File.ReadAllText(aLogs[0]) : "";
                return proc.ExitCode;
            }
        }
    }
}
