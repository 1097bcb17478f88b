/*
 * Runs the scan and every report writer in a fresh app domain for a fixed Intel host. It then
 * checks that the console, log file, XML file and registry carry the same verdict and firmware
 * version.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DiscoveryTool.CLI;
using DiscoveryTool.DataAccess;
using Microsoft.Win32;
using Xunit;

namespace DiscoveryTool.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Main's steps after the start's checks, in its order, with the outputs read back.
        /// </summary>
        private static void ScanAndReport()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var console = new StringWriter();
            Console.SetOut(console);
            // One timestamp feeds both the logger and the XML writer, and the log path is later
            // derived from the XML path by changing only the extension.
            var time = DateTime.Now;

            // Risk is assessed first, as Main does, so currentRisk and the driver's errorCode are
            // set before anything is written.
            BizLogic.AssessRisk();
            var logger = new logWriter(folder, time);
            logger.start();
            logger.log_system_info(OsData.ComputerName, OsData.ComputerManufacturer, OsData.ComputerModel, OsData.CpuBrandstring, OsData.OsVersion);
            if (VproData.MeDriver.errorCode == 0)
            {
                logger.log_me_info(VproData.MeDriver.FwPlatformType, VproData.MeDriver.FwVersions);
            }
            logger.log("Status: " + BizLogic.riskFullNames(BizLogic.currentRisk));
            typeof(Program).GetMethod("WriteToConsole", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            xmlDocWriter.writeDoc(folder, time);
            // Writing to a folder that does not exist is expected to print the path error seen in
            // the console output, not to throw.
            xmlDocWriter.writeDoc(Path.Combine(folder, "missing"), time);
            registryWriter.writeRegistry();
            logger.stop();

            // Single fails the test unless exactly one write announced its file. The 19-character
            // prefix is cut off, and the carriage return left by splitting a CRLF line on '\n' is
            // removed.
            var xml = console.ToString().Split('\n').Single(line => line.StartsWith("Saving results in: ")).Substring(19).TrimEnd('\r');
            using (var key = Registry.LocalMachine.OpenSubKey(registryWriter.path))
            {
                // The order matters: tests read the console, log and XML as items 0 to 2, and the
                // four registry values from item 3 on.
                Isolated.Report(console, File.ReadAllText(Path.ChangeExtension(xml, ".log")), File.ReadAllText(xml),
                    key.GetValue("Computer Name"), key.OpenSubKey("ME Firmware Information").GetValue("ME Version"),
                    key.OpenSubKey("System Status").GetValue("System Risk"), key.OpenSubKey("System Status").GetValue("System Risk Value"));
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ConsoleLogXmlAndRegistryCarryTheVerdict()
        {
            var report = Isolated.Run(ScanAndReport, Isolated.IntelHost, "HECI_CLIENTS=MKHI ME_FW_VERSION=11.8.50.3425");

            Assert.Contains("Computer Name: HOST-7", report[0]);
            Assert.Contains("Operational Version: 11.8.50.3425", report[0]);
            Assert.Contains("Based on the analysis performed by this tool: This system is vulnerable.", report[0]);
            Assert.Contains("The path specified does not exist", report[0]);
            Assert.Contains("Processor Name: Intel(R) Core(TM) i7-7700 CPU @ 3.60GHz", report[1]);
            Assert.Contains("Version: 11.8.50.3425", report[1]);
            Assert.Contains("Status: This system is vulnerable.", report[1]);
            Assert.Contains("<Computer_Name>HOST-7</Computer_Name>", report[2]);
            Assert.Contains("<FW_Version>11.8.50.3425</FW_Version>", report[2]);
            Assert.Contains("<System_Risk>This system is vulnerable.</System_Risk>", report[2]);
            Assert.Contains("<System_Risk_Value>0</System_Risk_Value>", report[2]);
            Assert.Equal(new[] { "HOST-7", "11.8.50.3425", "This system is vulnerable.", "0" }, report.Skip(3));
        }

        [Fact]
        public void RegistryGetsStatusWhenTheDriverGaveNoVersion()
        {
            var report = Isolated.Run(ScanAndReport, Isolated.IntelHost, "HECI_CLIENTS=MKHI");

            // With a driver but no firmware version, the ME details are not logged, yet the
            // registry still gets Unknown, the may-be message and code 11.
            Assert.Equal(new[] { "HOST-7", "Unknown", Messages.MSG_MAY_BE, "11" }, report.Skip(3));
        }

        [Fact]
        public void UnsignedHelpersFailTheSignatureCheck()
        {
            // Runs in the test's own domain, and the exception message names the helper file that
            // failed.
            var error = Assert.Throws<FileExtractor.CertSignException>(() => FileExtractor.Authenticate());

            Assert.Equal("HeciWrapper64.dll", error.Message);
        }
    }
}
