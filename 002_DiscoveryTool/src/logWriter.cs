/*
 * Writes a plain-text run log for one scan to a file whose name combines the target folder, the
 * computer name and the start time. Each call to log appends a single line, and the start, stop
 * and info methods only format text and pass it to log.
 */
using System;
using System.IO;
using DiscoveryTool.DataAccess;

namespace DiscoveryTool
{
    public class logWriter
    {
        string fileName = null;

        DateTime date;

        private const string STR_SYSTEM_INFO =
          "Name: {0}" + "\r\n" +
          "Manufacturer: {1}" + "\r\n" +
          "Model: {2}" + "\r\n" +
          "Processor Name: {3}" + "\r\n" +
          "OS Version: {4}";

        private const string STR_ME_INFO =
          "Engine: {0}" + "\r\n" +
          "Version: {1}";

        private const string STR_ME_INFO_SPS =
          "Engine: {0}" + "\r\n" +
          "Operational Version: {1}" + "\r\n" +
          "Recovery Version: {2}";


        public logWriter(string filepath, DateTime _date)
        {
            date = _date;
            // A backslash joins folder and name, and the 24-hour timestamp to the second means
            // runs started in different seconds write to different files.
            fileName = filepath + "\\SA-00125-" + OsData.ComputerName + "-" + date.ToString("yyyy-MM-dd-HH-mm-ss") + ".log";
        }

        public void start()
        {
            log("Tool Started " + date.ToString());
        }

        public void stop()
        {
            log("Tool Stopped");
        }

        public void log(string message)
        {
            // AppendAllText opens, writes and closes the file on each call and creates it if it is
            // absent; an exception is printed to the console and not rethrown, so a logging
            // failure does not end the scan.
            try
            {
                File.AppendAllText(fileName, message + Environment.NewLine);
            }
            catch (Exception err)
            {
                Console.WriteLine(string.Format("Exception while writing log file. {0}", err.Message));
            }
        }

        public void log_system_info(string hostname, string manufacturer, string model, string processor, string distribution)
        {
            log(string.Format(STR_SYSTEM_INFO, hostname, manufacturer, model, processor, distribution));
        }

        public void log_me_info(MeDriverData.PlatformType family, DiscoveryTool.DataAccess.MeData.Versions versions)
        {
            // versions must not be null, since both branches read it; only SPS adds the recovery
            // version as a third line.
            if (family == MeDriverData.PlatformType.SPS)    // SPS also has a recovery version
            {
                log(string.Format(STR_ME_INFO_SPS, MeDriverData.getFamilyName(family), versions.OperationalFwVersion, versions.RecoveryFwVersion));
            }
            else
            {
                log(string.Format(STR_ME_INFO, MeDriverData.getFamilyName(family), versions.OperationalFwVersion));
            }
        }
    }
}
