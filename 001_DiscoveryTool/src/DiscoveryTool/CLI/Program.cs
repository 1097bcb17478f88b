/*
 * Runs the detection tool end to end. It parses options, optionally waits, resolves the output
 * path, requires that the tool folder's access rules all name the built-in Administrators group,
 * and verifies the signatures of the native helper DLLs. It then calls BizLogic.AssessRisk and
 * reports from the static state of BizLogic, OsData and VproData. Results go to a log, the
 * console, an XML file and the registry, in that order, and options can switch off the console and
 * registry steps. Each validation failure exits with code 11, while a completed run exits with the
 * driver's error code.
 */
using System;

using DiscoveryTool.DataAccess;

using System.IO;

using CommandLine;
using CommandLine.Text;

namespace DiscoveryTool.CLI
{
    class Program
    {
        /// <summary>
        /// Shared exit code for argument, path, folder-permission and signature failures.
        /// </summary>
        private static readonly int DetectionErrorExitCode = 11;

        static void Main(string[] args)
        {

            var options = new Options();

            // The factory overload fills the pre-built options instance, so property defaults such
            // as the FilePath sentinel remain when their switches are absent.
            if (Parser.Default.ParseArguments(() => options, args).Tag == ParserResultType.NotParsed)
            {
                options.GetUsage();
                Environment.Exit(DetectionErrorExitCode);
            }
            // Wait for delayed args if any
            if (options.DelayInSecs > 0 && options.DelayInSecs <= 600)
            {
                Console.WriteLine(String.Format("{0} will start analysis in {1}sec.", "INTEL-SA-00125 Detection Tool", options.DelayInSecs));
                System.Threading.Thread.Sleep(options.DelayInSecs * 1000);
                Messages.WriteDebugLine("Start processing");
            }
            else if(options.DelayInSecs < 0 || options.DelayInSecs > 600)
            {
                Console.WriteLine(String.Format("Invalid delay value supplied: {0}secs.", options.DelayInSecs));
                Console.WriteLine(options.GetUsage());
                Environment.Exit(DetectionErrorExitCode);
            }
            //Validate output path
            if(options.FilePath == ".\\")
            {
                options.FilePath = Directory.GetCurrentDirectory();
            }
            else
            {
                try
                {
                    // GetFullPath resolves relative paths against the current directory and throws
                    // on malformed ones, which becomes a usage error here. It does not check that
                    // the directory exists.
                    options.FilePath = Path.GetFullPath(options.FilePath);
                }catch(Exception)
                {
                    Console.WriteLine("Error in filepath parameter.");
                    Console.WriteLine(options.GetUsage());
                    Environment.Exit(DetectionErrorExitCode);
                }
            }


            // The check runs on the folder holding the executing assembly, which is where the DLLs
            // verified next are looked up. If any rule names another account, the process exits
            // with 11 without printing anything.
            if (!FileExtractor.FolderAdminsAccessOnly(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)))
            {
                Environment.Exit(DetectionErrorExitCode);
            }
            try
            {
                // Throws CertSignException carrying the name of the first DLL that fails, and that
                // name is printed as the file in the message.
                FileExtractor.Authenticate();
            }
            catch (FileExtractor.CertSignException ex)
            {
                Console.WriteLine("The signature of the file {0} cannot be validated.\nPlease refer to the INTEL-SA-00125 Detection Tool user guide for more information.", ex.Message);
                Environment.Exit(DetectionErrorExitCode);
            }

            // The same instant is passed to both logWriter and xmlDocWriter.writeDoc.
            var ti = DateTime.Now;

            // Must run before any reporting, because the log, console and XML steps below read
            // BizLogic.currentRisk and the driver data.
            BizLogic.AssessRisk();

            logWriter logger = new logWriter(options.FilePath, ti);
            logger.start();

            logger.log_system_info(
                OsData.ComputerName,
                OsData.ComputerManufacturer,
                OsData.ComputerModel,
                OsData.CpuBrandstring,
                OsData.OsVersion);

            // Firmware details are logged only when the driver reported error code 0.
            if (VproData.MeDriver.errorCode == 0)
            {
                logger.log_me_info(
                VproData.MeDriver.FwPlatformType,
                VproData.MeDriver.FwVersions);
            }

            logger.log("Status: " + BizLogic.riskFullNames(BizLogic.currentRisk));

            if (!options.Noconsole)
            {
                WriteToConsole();
            }
            // The XML output is written to the resolved FilePath whether or not console output is
            // suppressed.
            xmlDocWriter.writeDoc(options.FilePath, ti);
            if (!options.DontWriteRegistry)
            {
                registryWriter.writeRegistry();
            }

            logger.stop();
            // A run that reaches this point exits with 0 only when errorCode is 0.
            Environment.Exit(VproData.MeDriver.errorCode);
        }

        private static void WriteToConsole()
        {

            Console.WriteLine("INTEL-SA-00125 Detection Tool");
            Console.WriteLine(String.Format("{0} {1}", "Application Version:", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()));

            // PlatformType.None prints an error notice, with an extra note when DllFilePresent is
            // false. The rest of the report still follows.
            if(VproData.MeDriver.FwPlatformType == MeDriverData.PlatformType.None)
            {
                Console.WriteLine();
                Console.Write("Error: Unable to determine platform type.");
                if (!VproData.MeDriver.DllFilePresent)
                {
                    Console.Write(" Some DLL files are missing in the tool directory.");
                }
                Console.WriteLine();
                Console.WriteLine();
            }
            Console.WriteLine(String.Format("{0} {1}", "Computer Name:", OsData.ComputerName));
            // The scan date is read again here, so it can differ from the timestamp given to the
            // log and XML writers.
            Console.WriteLine(String.Format("{0} {1}", "Scan date:", DateTime.Now.ToString()));
            Console.WriteLine();
            Console.WriteLine(String.Format("*** {0} ***", "Host Computer Information"));
            Console.WriteLine(String.Format("{0} {1}", "Manufacturer:", OsData.ComputerManufacturer));
            Console.WriteLine(String.Format("{0} {1}", "Model:", OsData.ComputerModel));
            Console.WriteLine(String.Format("{0} {1}", "Processor Name:", OsData.CpuBrandstring));
            Console.WriteLine(String.Format("{0} {1}", "OS Version:", OsData.OsVersion));
            Console.WriteLine();
            Console.WriteLine(String.Format("*** {0} ***", "Intel(R) ME Information"));
            Console.WriteLine(String.Format("{0} {1}", "Engine:", MeDriverData.getFamilyName(VproData.MeDriver.FwPlatformType)));

            // CSME platforms show both operational and recovery versions, and any other type shows
            // only the operational one. A missing FwVersions or version object prints Unknown.
            if (MeDriverData.PlatformType.CSME == VproData.MeDriver.FwPlatformType)
            {
                Console.WriteLine(String.Format("{0} {1}", "Operational Version:", (VproData.MeDriver.FwVersions != null && VproData.MeDriver.FwVersions.OperationalFwVersion != null ? VproData.MeDriver.FwVersions.OperationalFwVersion.ToString() : "Unknown")));
                Console.WriteLine(String.Format("{0} {1}", "Recovery Version:", (VproData.MeDriver.FwVersions != null && VproData.MeDriver.FwVersions.RecoveryFwVersion != null ? VproData.MeDriver.FwVersions.RecoveryFwVersion.ToString() : "Unknown")));
            }
            else
            {
                Console.WriteLine(String.Format("{0} {1}", "Version:", (VproData.MeDriver.FwVersions != null && VproData.MeDriver.FwVersions.OperationalFwVersion != null ? VproData.MeDriver.FwVersions.OperationalFwVersion.ToString() : "Unknown")));
            }
            Console.WriteLine(String.Format("*** {0} ***", "Risk Assessment"));
            Console.WriteLine(String.Format("{0} {1}", "Based on the analysis performed by this tool:", BizLogic.riskFullNames(BizLogic.currentRisk)));

            // An explanation is added only for the vulnerable-not-patched risk.
            if (BizLogic.currentRisk == BizLogic.risks.DISCOVERY_VULNERABLE_NOT_PATCHED)
            {
                Console.WriteLine("Explanation:");
                Console.WriteLine(String.Format("The detected version of the {0} firmware is considered vulnerable for INTEL-SA-00125.\r\nContact your system manufacturer for support and remediation of this system.", MeDriverData.getFamilyName(VproData.MeDriver.FwPlatformType)));

            }
            Console.WriteLine();
            Console.WriteLine("For more information refer to the SA-00125 Detection Tool Guide or the Intel security advisory Intel-SA-00125 at the following link: https://security-center.example/advisory.aspx?intelid=INTEL-SA-00125&languageid=en-fr");

            Console.WriteLine("Copyright(C) 2017-2018, Intel Corporation, All rights reserved.");

        }
    }
}
