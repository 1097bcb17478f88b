using System;
using System.IO;

namespace DiscoveryTool.Tests
{
    /// <summary>
    /// VproData holds single shared instances, so each scan runs in a new AppDomain, after the
    /// environment that the WMI and engine stand-ins read has been set.
    /// </summary>
    internal static class Isolated
    {
        public static readonly string[] IntelHost =
        {
            "Win32_ComputerSystem.Name=HOST-7",
            "Win32_ComputerSystem.Manufacturer=Contoso",
            "Win32_ComputerSystem.Model=Desk 7",
            "Win32_Processor.Name=Intel(R) Core(TM) i7-7700 CPU @ 3.60GHz",
            "Win32_Processor.Manufacturer=GenuineIntel",
            "Win32_OperatingSystem.Caption=Windows 10 Pro"
        };

        private static readonly string[] EngineVariables =
        {
            "HECI_CLIENTS", "ME_FW_VERSION", "ME_FW_RECOVERY_VERSION", "ME_FW_MAJOR_LO", "ME_FWSTS1"
        };

        /// <summary>
        /// Runs the step on a host with these repository lines (null: WMI is unreachable) and an
        /// engine with these NAME=value settings, and returns what the step reported.
        /// </summary>
        public static string[] Run(CrossAppDomainDelegate step, string[] repository, string engine)
        {
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, repository ?? new string[0]);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository == null ? null : file);
            foreach (var name in EngineVariables)
            {
                Environment.SetEnvironmentVariable(name, null);
            }
            foreach (var setting in engine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = setting.Split('=');
                Environment.SetEnvironmentVariable(parts[0], parts[1]);
            }

            var domain = AppDomain.CreateDomain("scan", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(step);
                return (string[]) domain.GetData("report");
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }

        public static void Report(params object[] values)
        {
            AppDomain.CurrentDomain.SetData("report", Array.ConvertAll(values, value => value?.ToString()));
        }
    }
}
