/*
 * When constructed, fills static properties with the runtime version and the OS bitness, and with
 * computer, processor and OS names from WMI queries against the local CIMv2 namespace. Because the
 * properties are static, each construction overwrites values seen by every reader. A failure is
 * logged and leaves any values not yet set as they were: "Unknown" by default, or null for
 * OsVersion and DotNetVersion.
 */
using System;
using System.Linq;
using System.Management;

namespace DiscoveryTool.DataAccess
{
    public class OsData
    {
        /// <summary>
        ///     Gets/Sets the Operating system via WMI
        /// </summary>
        public static string OsVersion { get; set; }

        public static string DotNetVersion { get; set; }

        public static string OsBits { get; set; }

        public OsData()
        {
            try
            {
                // Environment.Version reports the common language runtime version, which can
                // differ from the framework product version.
                DotNetVersion = Environment.Version.ToString();

                OsBits = Environment.Is64BitOperatingSystem ? "x64" : "x86";

                // Open connection to WMI
                var wmiScope = new ManagementScope("\\\\.\\ROOT\\CIMv2");
                // Connect throws when it cannot connect, and the catch below then skips every
                // query.
                wmiScope.Connect();
                if (wmiScope.IsConnected)
                {
                    using (ManagementObjectCollection mbsList =
                        new ManagementObjectSearcher(wmiScope, new SelectQuery("Win32_ComputerSystem")).Get())
                    {
                        // Only the first instance is used. If the query returns none, the
                        // null-conditional stores null in place of "Unknown".
                        ManagementObject computerInfo = mbsList.Cast<ManagementObject>().FirstOrDefault();
                        ComputerName = computerInfo?["Name"].ToString();
                        ComputerManufacturer = computerInfo?["Manufacturer"].ToString();
                        ComputerModel = computerInfo?["Model"].ToString();
                    }

                    using (ManagementObjectCollection bosList =
                        new ManagementObjectSearcher(wmiScope, new SelectQuery("Win32_Processor")).Get())
                    {
                        ManagementObject cpuInfo = bosList.Cast<ManagementObject>().FirstOrDefault();

                        CpuBrandstring = cpuInfo?["Name"].ToString();
                        CpuManufacturer = cpuInfo?["Manufacturer"].ToString();
                    }

                    using (ManagementObjectCollection osList =
                        new ManagementObjectSearcher(wmiScope, new SelectQuery("Win32_OperatingSystem")).Get())
                    {
                        ManagementObject osInfo = osList.Cast<ManagementObject>().FirstOrDefault();
                        // Caption holds the OS display name, which is stored as the OS version.
                        OsVersion = osInfo?["Caption"].ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                Messages.WriteDebugLine($"Threw an exception connecting to WMI. {exception.Message}");
            }
        }

        /// <summary>
        /// These defaults remain until a successful WMI query replaces them.
        /// </summary>
        public static string ComputerName { get; set; } = "Unknown";

        public static string ComputerManufacturer { get; set; } = "Unknown";

        public static string ComputerModel { get; set; } = "Unknown";

        public static string CpuBrandstring { get; set; } = "Unknown";

        public static string CpuManufacturer { get; set; } = "Unknown";
    }
}
