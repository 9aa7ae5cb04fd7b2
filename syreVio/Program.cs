/*
 * Takes a comma-separated list of executable names from the first argument and looks each one up
 * under the HKLM App Paths registry key. It reads the key's default value as the executable's
 * path. Once a resolved path exists on disk, it reads the machine field from that file's PE header
 * and returns 0 for x64 and 1 for anything else. It returns -1 for no argument, no match or any
 * exception, and appends each step to a log file in the temp folder.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace syreVio
{
    class Program
    {

        public static string strLogFile = Path.GetTempPath() + @"\iManBitnessChecker.log";

        /// <summary>
        /// The return value is the process exit code, and only args[0] is used.
        /// </summary>
        static int Main(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return -1;
            }
            return GetFileBitness(args[0]);
        }

        private static int GetFileBitness(string strApps)
        {

            writeToLog("Begin GetFileBitness");

            try
            {
                string[] asArgs = strApps.Split(',');

                string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";				
				string tempResolvedPath = "";
                
                for (int i = 0; i < asArgs.Length; i++)
                {
                    writeToLog("Detecting if " + asArgs[i] + " is installed checking " + path + asArgs[i]);
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path + asArgs[i]))
                    {
                        if (key != null)
                        {
							writeToLog("Registry key was found");
							// An empty name reads the key's default value, which holds the
							// executable path.
							Object o = key.GetValue(""); 
							if (o != null)
							{
								tempResolvedPath = o.ToString();
							}
						}
                    }

                    // Until some default value is read, the path stays empty and File.Exists is
                    // false, so the loop goes on to the next name.
                    if (File.Exists(tempResolvedPath))
                    {
                        writeToLog("Found "+ tempResolvedPath +" is installed based on App Paths registry default value.");
						
						MachineType mType = GetMachineType(tempResolvedPath);
						// Any type other than x64 is reported as 1, including I386 and unnamed
						// codes.
						if (mType == MachineType.x64)
						{
							writeToLog("Determined that " + tempResolvedPath + " has bitness equal to x64");
							return 0; 
						}
						else 
						{
							writeToLog("Determined that " + tempResolvedPath + " has bitness equal to x86");
							return 1; 
						}
						
					}
                    
                }
            }
            catch (Exception e)
            {
                writeToLog("Missing properties or wrong values. Please check that a comma delimited string " +
                " of items with app paths entries was passed as the argument. "+
				"\nException:"+e.Message);

                return -1;
            }

            writeToLog("End BitnessChecker");

            return -1;
        }

        private static void writeToLog(string strMessage) {
            // The log is opened and closed for each message and appended to, so earlier runs
            // remain.
            using (StreamWriter w = File.AppendText(strLogFile))
            {
                w.WriteLine(DateTime.Now + " " + strMessage);
            }
        }
		
		public static MachineType GetMachineType(string fileName)
		{
			const int PE_POINTER_OFFSET = 60;
			const int MACHINE_OFFSET = 4;
			var data = new byte[4096];			
			using (Stream s = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{				
				// Only the first 4096 bytes are read, so the header offsets below must fall inside
				// this buffer.
				s.Read(data, 0, 4096);
			}
			// dos header is 64 bytes, last element, long (4 bytes) is the address of the PE header
			int PE_HEADER_ADDR = BitConverter.ToInt32(data, PE_POINTER_OFFSET);
			// The machine field sits 4 bytes past the PE header start, right after the signature;
			// for example, a header at 0x80 puts it at 0x84.
			int machineUint = BitConverter.ToUInt16(data, PE_HEADER_ADDR + MACHINE_OFFSET);
			return (MachineType)machineUint;		
		
		}
		
		/// <summary>
		/// The values are PE machine codes, and the cast passes through any other code as an
		/// unnamed value.
		/// </summary>
		public enum MachineType
		{
			Native = 0,
			I386 = 0x014c,
			Itanium = 0x0200,
			x64 = 0x8664
		}

		
    }
}
