/*
 * Decides whether the host is exposed by combining CPU details from OsData with the ME driver's
 * error code, platform type and firmware versions. AssessRisk is the entry point: it screens on
 * the CPU first, then on driver errors, and only then hands the versions to
 * EvaluateRiskForSpsPlatform or EvaluateDefaultPlatform. Every path stores its verdict in the
 * static currentRisk, and most also overwrite VproData.MeDriver.errorCode with a matching code.
 * The registry and XML writers read both values, so AssessRisk has to run before them for their
 * output to reflect the scan.
 */
using DiscoveryTool.Properties;
using DiscoveryTool.DataAccess;
using System;

namespace DiscoveryTool
{
    public class BizLogic
    {
        // This enum holds the threshold values from the console (CLI) version
        public enum risks { UNSET, NOTVULNERABLE, DISCOVERY_VULNERABLE_PATCHED, DISCOVERY_UNKNOWN, HECI_NOT_INSTALLED, HECI_ERROR, DISCOVERY_VULNERABLE_NOT_PATCHED };

        /// <summary>
        /// Five risk values have their own message; UNSET and DISCOVERY_UNKNOWN match no case and
        /// fall through to the same general MSG_MAY_BE text that HECI_ERROR returns.
        /// </summary>
        public static string riskFullNames(risks risk)   // translate the risk threshold enum into human readable strings
        {
            switch (risk)
            {
                case risks.DISCOVERY_VULNERABLE_NOT_PATCHED:
                    return Resources.MSG_VULNERABLE; //"This system is vulnerable."
                case risks.DISCOVERY_VULNERABLE_PATCHED:
                    return Resources.MSG_PATCHED;// "This system is not vulnerable. It has already been patched."
                case risks.NOTVULNERABLE:
                    return Resources.MSG_NOT_VULNERABLE;// "This system is not vulnerable."
                case risks.HECI_ERROR:
                    return Resources.MSG_MAY_BE;
                case risks.HECI_NOT_INSTALLED:
                    return Resources.MSG_MAY_BE_DRIVER;
            }
            return Resources.MSG_MAY_BE;
        }


        /// <summary>
        /// Holds the latest verdict; it is UNSET, the enum's default, until AssessRisk or one of
        /// its helpers assigns it.
        /// </summary>
        public static risks currentRisk { get; set; }
        
        private static bool IsSPSVulnerable(Version FwVersion)
        {
            bool res = true;
            if (FwVersion.Build >= 4) res = false;
            return res;
        }

        public static risks AssessRisk()
        {
            DiscoveryTool.DataAccess.MeData.Versions versions = VproData.MeDriver.FwVersions;

            // Brand string and manufacturer are checked before any driver or firmware data, so a
            // brand string of exactly Unknown gives DISCOVERY_UNKNOWN, and a manufacturer lacking
            // the case-sensitive substring gives NOTVULNERABLE, whatever the driver reported.
            if (OsData.CpuBrandstring.Equals("Unknown"))
            {
                currentRisk = risks.DISCOVERY_UNKNOWN;
                VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.PARSING_ERROR;
            }
            else if (!OsData.CpuManufacturer.Contains("Intel"))
            {
                currentRisk = risks.NOTVULNERABLE;
                VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.SYSTEM_NOT_VULNERABLE;
            }
            else
            {
                // The two driver failure codes are mapped directly and leave errorCode as the
                // driver set it; any other code goes on to the firmware checks.
                switch (VproData.MeDriver.errorCode)
                {
                    case (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.NO_DRIVER_ERROR:
                        currentRisk = risks.HECI_NOT_INSTALLED;
                        break;
                    case (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.FAILED:
                        currentRisk = risks.HECI_ERROR;
                        break;
                    default:
                        // Without version data no comparison is possible, so the result is unknown
                        // and errorCode is forced to FAILED.
                        if (versions == null)
                        {
                            currentRisk = risks.DISCOVERY_UNKNOWN;
                            VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.FAILED;
                        }

                        else if (VproData.MeDriver.FwPlatformType == DiscoveryTool.DataAccess.MeDriverData.PlatformType.SPS)
                        {
                            EvaluateRiskForSpsPlatform(versions);
                        }

                        else
                        {
                            // Each call to EvaluateDefaultPlatform starts by resetting
                            // currentRisk, so the verdict that survives is the one for the last
                            // version GetAllVersions yields.
                            foreach (Version v in versions.GetAllVersions())
                            {
                                Messages.WriteDebugLine(string.Format("Firmware data: Maj: {0}, Min: {1}, Rev: {2}, Build: {3}",
                                  v.Major, v.Minor, v.Build, v.Revision));
                                EvaluateDefaultPlatform(v);
                            }
                        }
                        break;
                }
            }

            return currentRisk;
        }

        /// <summary>
        /// Starts from DISCOVERY_UNKNOWN with FAILED and replaces both only when a branch matches.
        /// If neither block has MajorHi 4, or neither has MajorLo 10 or 14, the result is not
        /// vulnerable. Otherwise a Build under 5 in either the operational or the recovery version
        /// means unpatched, and builds of 5 or more in both mean patched. Example: operational
        /// build 6 with recovery build 3 is unpatched, because one image is still below 5.
        /// </summary>
        private static void EvaluateRiskForSpsPlatform(DiscoveryTool.DataAccess.MeData.Versions versions)
        {
            currentRisk = risks.DISCOVERY_UNKNOWN;
            VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.FAILED;

            if ((versions.OperationalFwVersionBlock.MajorHi != 4) && (versions.RecoveryFwVersionBlock.MajorHi != 4))
            {
                // no version 4 firmware present, not vulnerable
                currentRisk = risks.NOTVULNERABLE;
                VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.SYSTEM_NOT_VULNERABLE;
            }

            else if ((versions.OperationalFwVersionBlock.MajorLo != 10) && (versions.RecoveryFwVersionBlock.MajorLo != 10)
                && (versions.OperationalFwVersionBlock.MajorLo != 14) && (versions.RecoveryFwVersionBlock.MajorLo != 14))
            {
                // we only handle v1 and v2 specially, all others are not vulnerable
                currentRisk = risks.NOTVULNERABLE;
                VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.SYSTEM_NOT_VULNERABLE;
            }

            else if ((versions.OperationalFwVersion.Build < 5)
              || (versions.RecoveryFwVersion.Build < 5))
            {
                currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.SYSTEM_VULNERABLE;
            }

            else if ((5 <= versions.OperationalFwVersion.Build)
              || (5 <= versions.RecoveryFwVersion.Build))
            {
                currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.SYSTEM_PATCHED;
            }

        }

        /// <summary>
        /// Starts from DISCOVERY_UNKNOWN with FAILED, then sorts by major version. Major 0 marks a
        /// version that was not found and gives FW_FILE_MISSING, and any major other than 11 or 3
        /// is not vulnerable. On CSME, 11.x with a Build below 55 is unpatched, so 11.8.50 is
        /// vulnerable while 11.8.55 is patched; TXE applies the same cutoff to 3.x. A platform that
        /// is neither CSME nor TXE keeps the starting unknown result.
        /// </summary>
        private static void EvaluateDefaultPlatform(Version testedVer)
        {
            currentRisk = risks.DISCOVERY_UNKNOWN;
            VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.FAILED;

            // if it's Version 0.0.0.0, we can never be sure because we did not find the file!
            if (testedVer.Major == 0)
            {
                if (currentRisk <= risks.DISCOVERY_UNKNOWN)
                {
                    currentRisk = risks.DISCOVERY_UNKNOWN;
                    VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.FW_FILE_MISSING;
                }

                return;
            }
            else if ((testedVer.Major != 11) && (testedVer.Major != 3))
            {
                // only major versions 11 and 3 are affected
                currentRisk = risks.NOTVULNERABLE;
                VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.SYSTEM_NOT_VULNERABLE;

            }

            // for ME, vulnerable if < 11.55 (fixed in 11.55)
            else if (VproData.MeDriver.FwPlatformType == DiscoveryTool.DataAccess.MeDriverData.PlatformType.CSME)
            {
                if ((testedVer.Major == 11) && (testedVer.Build < 55))
                {
                    currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                    VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.SYSTEM_VULNERABLE;
                }
                else
                {
                    currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                    VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.SYSTEM_PATCHED;
                }
            }
            // same with TXE 3.xx
            else if (VproData.MeDriver.FwPlatformType == DiscoveryTool.DataAccess.MeDriverData.PlatformType.TXE)
            {
                if ((testedVer.Major == 3) && (testedVer.Build < 55))
                {
                    currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                    VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.SYSTEM_VULNERABLE;
                }
                else
                {
                    currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                    VproData.MeDriver.errorCode = (int)DiscoveryTool.DataAccess.MeDriverData.ErrorTypes.SYSTEM_PATCHED;
                }
            }
        }
    }
}
