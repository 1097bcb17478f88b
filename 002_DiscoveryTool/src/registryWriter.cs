/*
 * Records the scan results under one key in HKEY_LOCAL_MACHINE, which normally needs elevated
 * rights. writeRegistry removes any previous key tree first, so values from an earlier run do not
 * linger. It then fills the base key and four subkeys from OsData, VproData.MeDriver and BizLogic.
 * An exception in writeRegistry is printed and ends the write, leaving whatever was already
 * stored.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace DiscoveryTool
{
    public class registryWriter
    {

        public static string path = @"Software\Intel\INTEL-SA-00125 Detection Tool";

        public static void writeRegistry()
        {
            // DeleteSubKeyTree with false does not throw when the key is absent, so a first run
            // proceeds normally.
            try
            {
                // Delete the key and all subkeys
                Registry.LocalMachine.DeleteSubKeyTree(path, false);

                // Create a subkey
                RegistryKey key = Registry.LocalMachine.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree);

                // Write results as subkeys since a Windows command line tool can only write string values, and they could become long easily
                if (key != null)
                {
                    // Main key info
                    WriteBaseInfoToRegistry(key);
                    WriteHwInfoToRegistry(key.CreateSubKey("Hardware Inventory", RegistryKeyPermissionCheck.ReadWriteSubTree));
                    // If FwVersions is null, both firmware subkeys get "Unknown".
                    WriteMeInfoToRegistry(key.CreateSubKey("ME Firmware Information", RegistryKeyPermissionCheck.ReadWriteSubTree), VproData.MeDriver.FwVersions?.OperationalFwVersion);
                    // A separate subkey keeps the recovery version apart from the operational one,
                    // since both use the same value names.
                    WriteMeInfoToRegistry(key.CreateSubKey("ME Firmware Recovery Information", RegistryKeyPermissionCheck.ReadWriteSubTree), VproData.MeDriver.FwVersions?.RecoveryFwVersion);
                    WriteStatusToRegistry(key.CreateSubKey("System Status", RegistryKeyPermissionCheck.ReadWriteSubTree));
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(string.Format("Exception thrown when writing to registry. {0}", err.Message));
            }
        }

        private static void WriteBaseInfoToRegistry(RegistryKey regKey)
        {
            // The scan date is taken when the value is written, not from any date parameter, so it
            // can differ slightly from the timestamp in the log and XML file names.
            regKey.SetValue("Scan Date", DateTime.Now.ToString());
            regKey.SetValue("Computer Name", DiscoveryTool.DataAccess.OsData.ComputerName);
            regKey.SetValue("Application Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        private static void WriteHwInfoToRegistry(RegistryKey regKey)
        {
            regKey.SetValue("Computer Manufacturer", DiscoveryTool.DataAccess.OsData.ComputerManufacturer);
            regKey.SetValue("Computer Model", DiscoveryTool.DataAccess.OsData.ComputerModel);
            regKey.SetValue("Processor", DiscoveryTool.DataAccess.OsData.CpuBrandstring);
        }

        /// <summary>
        /// Integers passed to SetValue are stored as DWORD values and the string form as REG_SZ. A
        /// null version writes only the string Unknown. Errors here are caught locally, so the
        /// remaining subkeys are still written.
        /// </summary>
        private static void WriteMeInfoToRegistry(RegistryKey regKey, Version version)
        {
            try
            {
                if (version != null)
                {
                    regKey.SetValue("ME Version", version.ToString());
                    regKey.SetValue("ME Version Major", version.Major);
                    regKey.SetValue("ME Version Minor", version.Minor);
                    regKey.SetValue("ME Version Build", version.Revision);
                    regKey.SetValue("ME Version Hotfix", version.Build);
                }
                else
                {
                    regKey.SetValue("ME Version", "Unknown");
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(string.Format("Exception in ME: {0}", err.Message));
                return;
            }

        }

        private static void WriteStatusToRegistry(RegistryKey regKey)
        {
            regKey.SetValue("System Risk", DiscoveryTool.BizLogic.riskFullNames(DiscoveryTool.BizLogic.currentRisk));
            // Stores the numeric error code, not the risk enum, next to the risk text.
            regKey.SetValue("System Risk Value", VproData.MeDriver.errorCode);
        }
    }
}
