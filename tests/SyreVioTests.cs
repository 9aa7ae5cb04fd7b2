/*
 * These tests run the checker program, which looks up names under App Paths in the tests' Mono
 * registry, reads the image each name points to and reports its bitness through its exit code and
 * its log. Install writes a 70-byte image that holds only the PE header offset, the signature and
 * the machine field.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class SyreVioTests
    {
        const string sAppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";

        /// <summary>
        /// Installs a unique App Paths name whose default value is a minimal PE image with the given
        /// machine code and PE header offset; returns the name.
        /// </summary>
        static string Install(ushort machine, int peOffset = 64)
        {
            string sName = Guid.NewGuid().ToString("N") + ".exe";
            string sImage = Path.Combine(Run.NewFolder(), sName);
            byte[] data = new byte[70];
            // Offset 60 holds the 4-byte PE header offset. The default of 64 points at the
            // signature written next, and the machine field follows at 68. An offset of 5000 lies
            // beyond the 70-byte file.
            BitConverter.GetBytes(peOffset).CopyTo(data, 60);
            new byte[] { (byte)'P', (byte)'E', 0, 0 }.CopyTo(data, 64);
            BitConverter.GetBytes(machine).CopyTo(data, 68);
            File.WriteAllBytes(sImage, data);
            // The key's default value, with an empty name, holds the image path.
            Run.SetValue(sAppPaths + sName, "", sImage);
            return sName;
        }

        static int SyreVio(out string sLog, params string[] sArgs)
        {
            return Run.Program("syreVio.exe", Run.NewFolder(), "iManBitnessChecker.log", out sLog, sArgs);
        }

        [Theory]
        [InlineData(0x8664, 0, "x64")]
        [InlineData(0x014c, 1, "x86")]
        public void InstalledImageGivesItsBitness(int machine, int expected, string sBitness)
        {
            // The exit code is 0 for x64 and 1 for x86.
            Assert.Equal(expected, SyreVio(out string sLog, Install((ushort)machine)));
            Assert.Contains("has bitness equal to " + sBitness, sLog);
        }

        [Fact]
        public void NamesWithoutKeyOrFileAreSkippedForALaterInstalledOne()
        {
            string sMissingFile = Guid.NewGuid().ToString("N") + ".exe";
            // The key exists, but the path in it does not.
            Run.SetValue(sAppPaths + sMissingFile, "", "/nonexistent/" + sMissingFile);

            // In this comma-separated list, the first name has no key and the second has no file,
            // so only the third is found.
            Assert.Equal(0, SyreVio(out string sLog, "noKey" + Guid.NewGuid().ToString("N") + ".exe," + sMissingFile + "," + Install(0x8664)));
            Assert.Contains("Registry key was found", sLog);
        }

        [Fact]
        public void NothingInstalledNoArgumentOrUnreadableImageGivesMinusOne()
        {
            // A Unix exit status of 255 is how -1 appears.
            Assert.Equal(255, SyreVio(out string sLog, "noKey" + Guid.NewGuid().ToString("N") + ".exe"));
            Assert.Contains("End BitnessChecker", sLog);
            Assert.Equal(255, SyreVio(out sLog));
            Assert.Equal(255, SyreVio(out sLog, Install(0x8664, 5000)));
            Assert.Contains("Exception:", sLog);
        }
    }
}
