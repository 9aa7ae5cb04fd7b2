using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace ConfigFileSigner
{
    /// PROGRAM SUMMARY
    /// ----------
    /// The purpose of this executable is to sign and verify weldaVo Work update.ini file
    /// If sign, openssl commands call to generate the signature based in the arguments passed in
    /// If verify, openssl dgst verify command call to verify the signed file is valid and logs any errors. 
    ///  openssl x509 certificate command call to obtain the O of issuer and subject. When obtaining values of issuer the output is verified against current known strings of the Symantec CA. 
    ///  Matches are case insensitive.
    /// GENERAL CHANGES
    /// ----------
    /// LOG FILE: The log file path is determined using the Environment variable TEMP value. Our service and Autoupdater orchestrator run using SYSTEM service or account so it will end up attempting
    /// to log files into the C:\Windows\Temp folder
    /// ERROR HANDLING: We exit with error code -1 when we fail to perform one of our checks.
    class Program
    {
        public static string strLogFile = Path.GetTempPath() + "\\SignerUtil.log";

        /// <summary>
        /// Arguments we will receive for Sign commands => -sign path_to_private_key.key path_to_update.ini
        /// Arguments we will receive for Verify commands => -verify path_to_public_key.pem path_to_signature.txt path_to_cert.crt path_to_update.ini
        /// Command we are emulating  =>       openssl dgst -sha256 -verify "path_to_pubkey.pem"      -signature signature.txt update.ini
        ///                                    openssl dgst -sha256 -sign   private.key -out  sign.txt update.ini
        ///                                    openssl x509 -in "path_to_crt_file.crt"  -text                       -out tobegenerated.txt
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 5 || args.Length == 3)
                {
                    string sOpenSSLPath = Environment.GetEnvironmentVariable("OPENSSLPATH", EnvironmentVariableTarget.Machine);

                    if (sOpenSSLPath == null)
                    {
                        writeToLog("Could not find value for EnvVar OPENSSLPATH. Commands will expect openssl is in the PATH or in working directory");
                        sOpenSSLPath = "openssl.exe";
                    }

                    if (args[0] == "-sign")
                    {

                        SignConfig(args, sOpenSSLPath);

                        if (Environment.ExitCode == 0)
                        {
                            writeToLog("Generation of update.ini signature file was successful.");
                        }
                    }
                    else if (args[0] == "-verify")
                    {
                        VerifyConfig(args, sOpenSSLPath);

                        if (Environment.ExitCode == 0)
                        {
                            writeToLog("Verification of signed update.ini was successful.");
                        }
                    }
                    else
                    {
                        writeToLog("Command not executed. 1st value was neither -sign nor -verify");
                        Environment.ExitCode = -1;
                    }
                }
                else
                {
                    writeToLog("Command not executed. Expected -sign with 2 values or -verify with 4 values");
                    Environment.ExitCode = -1;
                }

                return Environment.ExitCode;
            }
            catch (Exception ex)
            {
                writeToLog("Caught exception in Main function: " + ex.ToString());
                Environment.ExitCode = -1;
            }

            return Environment.ExitCode;
        }

        /// <summary>
        /// Function to sign the config file update.ini with the passed in key
        /// </summary>
        /// <param name="sArgs">Argument list passed from main</param>
        /// <param name="sOpenSSLPath">OpenSSL path from EnvVar OPENSSLPATH</param>
        static void SignConfig(string[] sArgs, string sOpenSSLPath)
        {
            try
            {
                if ((sArgs[1].EndsWith(".key") || sArgs[1].EndsWith(".key\"") ||
                    (sArgs[1].EndsWith(".pem")) || sArgs[1].EndsWith(".pem\"")) &&
                    (sArgs[2].EndsWith("update.ini") || sArgs[2].EndsWith("update.ini\"")))
                {
                    Process proc = Process.Start(sOpenSSLPath, "dgst -sha256 -sign \"" + sArgs[1] + "\" -out sign.txt \"" + sArgs[2] + "\"");
                    proc.WaitForExit();

                    if (proc.ExitCode != 0)
                    {
                        writeToLog("Openssl dgst sign command failed.");
                        Environment.ExitCode = -1;
                    }
                }
                else
                {
                    writeToLog("Command not executed. 2nd value was not a private key (.key|.pem) file and 3rd value was not an update.ini file");
                    Environment.ExitCode = -1;
                }
            }
            catch (Exception ex)
            {
                writeToLog("Caught exception in SignConfig function: " + ex.ToString());
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Function to verify the config file is correctly signed
        /// </summary>
        /// <param name="sArgs">Argument list passed from main</param>
        /// <param name="sOpenSSLPath">OpenSSL path from EnvVar OPENSSLPATH</param>
        static void VerifyConfig(string[] sArgs, string sOpenSSLPath)
        {
            string sCommonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string sSigVerifyFilePath = sCommonAppDataPath + "\\weldaVo\\AgentServices\\Logs\\SigVerify.txt";
            string sCrtVerifyFilePath = sCommonAppDataPath + "\\weldaVo\\AgentServices\\Logs\\CrtVerify.txt";
            string sRegistryKeyLocation = "SOFTWARE\\weldaVo\\AgentServices\\AutoUpdate";
            StringBuilder outputBuilder = new StringBuilder();
            bool bCmpIssuer = false;
            bool bCmpSubject = false;

            try
            {
                File.Delete(sSigVerifyFilePath);

                if ((sArgs[1].EndsWith(".pem") || sArgs[1].EndsWith(".pem\"")) &&
                    (sArgs[4].EndsWith("update.ini") || sArgs[4].EndsWith("update.ini\"") || sArgs[4].EndsWith("update.ini_temp") || sArgs[4].EndsWith("update.ini_temp\"")) &&
                    (sArgs[3].EndsWith(".crt") || sArgs[3].EndsWith(".crt\"")))
                {
                    //Call openssl dgst verify function            
                    Process sigVerifyCommand = new Process();
                    sigVerifyCommand.StartInfo.RedirectStandardOutput = true;
                    sigVerifyCommand.StartInfo.UseShellExecute = false;
                    sigVerifyCommand.StartInfo.FileName = sOpenSSLPath;
                    sigVerifyCommand.StartInfo.Arguments = "dgst -sha256 -verify \"" + sArgs[1] + "\" -signature \"" + sArgs[2] + "\" \"" + sArgs[4] + "\"";
                    sigVerifyCommand.EnableRaisingEvents = true;
                    sigVerifyCommand.OutputDataReceived += new DataReceivedEventHandler(
                        (sender, e) => outputBuilder.Append(e.Data));
                    sigVerifyCommand.Start();
                    sigVerifyCommand.BeginOutputReadLine();
                    sigVerifyCommand.WaitForExit();
                    sigVerifyCommand.CancelOutputRead();

                    //Parse output and append it to our log file after the command execution checking for an OK status to log a passed or failed execution.                    
                    string sReadCommandOutput = outputBuilder.ToString();

                    using (StreamWriter outputFile = File.AppendText(sSigVerifyFilePath))
                    {
                        outputFile.WriteLine(sReadCommandOutput);
                    }

                    foreach (string sLine in File.ReadAllLines(sSigVerifyFilePath))
                    {
                        if (sLine != "Verified OK")
                        {
                            writeToLog("Openssl dgst verify command executed. Verification did not return OK.");
                            Environment.ExitCode = -1;
                            return;
                        }

                        writeToLog("Openssl dgst verify command executed. Verification was successful.");
                    }

                    //Call openssl x509 command to obtain issuer and subject values and the public key of certificate    
                    File.Delete(sCrtVerifyFilePath);
                    Process OpenSSLCommand = new Process { StartInfo = { FileName = sOpenSSLPath, Arguments = "x509 -in \"" + sArgs[3].Trim('"') + "\" -text -pubkey -out \"" + sCrtVerifyFilePath + "\"" } };
                    OpenSSLCommand.Start();
                    OpenSSLCommand.WaitForExit();

                    //Once generated: Verify our issuer could be one of several options and verify our subject against registry value or default otherwise log errors if comparison fails.
                    if (File.Exists(sCrtVerifyFilePath))
                    {
                        string[] aOpenSSLOutput = File.ReadAllLines(sCrtVerifyFilePath);
                        string sCertIssuerO = "";
                        string sCertSubjectO = "";

                        //The signature was verified with the public key passed in: it must be the certificate's own key
                        if (!string.Join("\n", aOpenSSLOutput).Contains(string.Join("\n", File.ReadAllLines(sArgs[1].Trim('"'))).Trim()))
                        {
                            writeToLog("Public key used to verify the signature is not the certificate's public key.");
                            Environment.ExitCode = -1;
                        }

                        foreach (string sLine in aOpenSSLOutput)
                        {
                            if (sLine.Contains("Issuer:"))
                            {
                                foreach (string sLineValue in sLine.Split(','))
                                {
                                    if (sLineValue.Contains("O = "))
                                    {
                                        sCertIssuerO = sLineValue.Split('=')[1];
                                    }
                                }

                                RegistryKey hKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                                RegistryKey hKeySettings = hKeyLocalMachine.OpenSubKey(sRegistryKeyLocation);

                                if (hKeySettings != null)
                                {
                                    string sIssuers = "";

                                    if (hKeySettings.GetValueNames().Contains("Issuer"))
                                    {
                                        sIssuers = hKeySettings.GetValue("Issuer").ToString();
                                    }

                                    if (sIssuers != "")
                                    {
                                        writeToLog("Using non-default issuer values obtained from registry");

                                        if (sIssuers.Contains(","))
                                        {
                                            foreach (string sIssuer in sIssuers.Split(','))
                                            {
                                                bCmpIssuer = ValidCompare(sCertIssuerO.Trim(), sIssuer.Trim());

                                                if (bCmpIssuer)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            bCmpIssuer = ValidCompare(sCertIssuerO.Trim(), sIssuers);
                                        }
                                    }
                                    else
                                    {
                                        writeToLog("Using weldaVo cert default issuer value");
                                        bCmpIssuer = ValidCompare(sCertIssuerO.Trim(), "Symantec Corporation");
                                    }
                                }
                                else
                                {
                                    writeToLog("Using weldaVo cert default issuer value");
                                    bCmpIssuer = ValidCompare(sCertIssuerO.Trim(), "Symantec Corporation");
                                }
                            }

                            if (sLine.Contains("Subject:"))
                            {
                                foreach (string sLineValue in sLine.Split(','))
                                {
                                    if (sLineValue.Contains("O = "))
                                    {
                                        sCertSubjectO = sLineValue.Split('=')[1];
                                    }
                                }
                                RegistryKey hKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                                RegistryKey hKeySettings = hKeyLocalMachine.OpenSubKey(sRegistryKeyLocation);

                                if (hKeySettings != null)
                                {
                                    string sSubjects = "";

                                    if (hKeySettings.GetValueNames().Contains("Subject"))
                                    {
                                        sSubjects = hKeySettings.GetValue("Subject").ToString();
                                    }

                                    if (sSubjects != "")
                                    {
                                        writeToLog("Using non-default subject values obtained from registry");

                                        if (sSubjects.Contains(","))
                                        {
                                            foreach (string sSubject in sSubjects.Split(','))
                                            {
                                                bCmpSubject = ValidCompare(sCertSubjectO.Trim(), sSubject.Trim());

                                                if (bCmpSubject)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            bCmpSubject = ValidCompare(sCertSubjectO.Trim(), sSubjects);
                                        }
                                    }
                                    else
                                    {
                                        writeToLog("Using weldaVo cert default subject value");
                                        bCmpSubject = ValidCompare(sCertSubjectO.Trim(), "weldaVo LLC");
                                    }
                                }
                                else
                                {
                                    writeToLog("Using weldaVo cert default subject value");
                                    bCmpSubject = ValidCompare(sCertSubjectO.Trim(), "weldaVo LLC");
                                }

                                break;
                            }
                        }

                        if (bCmpIssuer == false)
                        {
                            writeToLog("Command executed. Verification of issuer failed.");
                            Environment.ExitCode = -1;
                        }
                        else
                        {
                            writeToLog("Comparison of issuers was a match. Proceeding");
                        }

                        if (bCmpSubject == false)
                        {
                            writeToLog("Command executed. Verification of subject failed.");
                            Environment.ExitCode = -1;
                        }
                        else
                        {
                            writeToLog("Comparison of subjects was a match. Proceeding");
                        }
                    }
                    else
                    {
                        writeToLog("OpenSSL command failed generating crt output.");
                        Environment.ExitCode = -1;
                    }
                }
                else
                {
                    writeToLog("Command not executed. 2nd value was not a public key (.pem) file, 4th value was not a public key (.crt) file and 5th value was not an update.ini file");
                    Environment.ExitCode = -1;
                }
            }
            catch (Exception ex)
            {
                writeToLog("Caught exception in VerifySig function: " + ex.ToString());
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Function to write a message into the log
        /// </summary>
        /// <param name="strMessage">Message to log, appended with a Timestamp</param>
        static void writeToLog(string strMessage)
        {
            try
            {
                using (StreamWriter outputFile = File.AppendText(strLogFile))
                {
                    outputFile.WriteLine(DateTime.Now.ToString() + " " + strMessage);
                }
            }
            catch (Exception)
            {
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Function to compare two strings to decide validity
        /// </summary>
        /// <param name="sSource">Source string</param>
        /// <param name="sTarget">Target string</param>
        /// <returns>true or false as result of comparison</returns>
        static bool ValidCompare(string sSource, string sTarget)
        {
            try
            {
                if (sSource.ToUpper() == sTarget.ToUpper())
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                writeToLog("Caught exception in ValidCompare function: " + ex.ToString());
                Environment.ExitCode = -1;
                return false;
            }
        }
    }
}
