/*
 * Detects the management-engine firmware when constructed. It tries three HECI connection kinds in
 * turn until one returns versions. When no driver is found, it falls back to native SPS discovery.
 * It then classifies the platform from the SPS flag and the major version number. Results are left
 * in the properties and in errorCode. Exceptions are caught and leave null versions and
 * PlatformType.None, and a missing DLL also clears DllFilePresent. Static helpers map a platform
 * to its display text.
 */
using System;
using System.Runtime.CompilerServices;
using DiscoveryTool.DataAccess.MeData;
using DiscoveryTool.Properties;
using Version = DiscoveryTool.DataAccess.MeData.Versions;

namespace DiscoveryTool.DataAccess
{
    public class MeDriverData
    {
        /// <summary>
        /// None is the starting value, and it stays when detection fails.
        /// </summary>
        public enum PlatformType
        {
            None = 0, /* For internal use only */
            ME,
            CSME,
            TXE,
            SPS,
        }

        /// <summary>
        /// The codes written as errorCode. The three verdicts that follow a finished detection
        /// are 0; 10 is no driver and 11 a driver that gave no version.
        /// </summary>
        public enum ErrorTypes
        {
            NO_DRIVER_ERROR = 10,
            FAILED = 11,
            PARSING_ERROR = 12,
            SYSTEM_NOT_VULNERABLE = 0,
            /// <summary>
            /// These three members share the value 0, so they compare equal and 0 cannot tell them
            /// apart.
            /// </summary>
            SYSTEM_VULNERABLE = 0,
            SYSTEM_PATCHED = 0,
            FW_FILE_MISSING = 13,
        }

        /// <summary>
        /// Stays true unless a DllNotFoundException reaches the constructor.
        /// </summary>
        public bool DllFilePresent { get; private set; } = true;

        public Version FwVersions { get; private set; }

        /// <summary>
        /// Becomes false only on the no-driver path, even when SPS discovery then succeeds.
        /// </summary>
        public bool DriverAvailable { get; private set; } = true;

        public PlatformType FwPlatformType { get; private set; }

        /// <summary>
        /// Stays 0 on a full detection. It is set to 10 or 11 on failure and reset to 0 when the
        /// SPS fallback finds SPS firmware.
        /// </summary>
        public int errorCode { get; set; }

        public static string PlatformTypeString(PlatformType type)
        {
            switch (type)
            {
                case PlatformType.ME:
                    return "Intel(R) ME";
                case PlatformType.CSME:
                    return "Intel(R) CSME";
                case PlatformType.TXE:
                    return "Intel(R) TXE";
                case PlatformType.SPS:
                    return "Intel(R) SPS";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// ME, None and any unlisted value all fall through to the ME text.
        /// </summary>
        public static string getFamilyName(PlatformType type)
        {
            switch (type)
            {
                case PlatformType.TXE:
                    return Properties.Resources.MSG_EXPLANATION_ENG_TXE;
                case PlatformType.SPS:
                    return Properties.Resources.MSG_EXPLANATION_ENG_SPS;
                case PlatformType.CSME:
                    return Properties.Resources.MSG_EXPLANATION_ENG_CSME;
                case PlatformType.ME:
                default:
                    return Resources.MSG_EXPLANATION_ENG_ME;
            }
        }


        /* Used to determine All ME FW Version*/
        public MeDriverData()
        {
            // Starts non-null, but GetVersions may later replace it with null.
            FwVersions = new Version();
            IFwInfo heci = null;
            try
            {
                FwPlatformType = PlatformType.None;

                // Tries MKHI, then MKHI_FIX, then FWU, stopping at the first wrapper whose status
                // is 0 and which returns versions. For example, if MKHI has status 0 but returns
                // null, MKHI_FIX is tried next.
                foreach (var hostEccAvaiability in new[] {"MKHI", "MKHI_FIX", "FWU"})
                {
                    // The driver helper holds one connection, so the previous wrapper is released
                    // before the next one connects.
                    ((HeciWrapper) heci)?.Dispose();
                    heci = new HeciWrapper(hostEccAvaiability);

                    Messages.WriteDebugLine($"{hostEccAvaiability} status: {heci.GetStatus()}");

                    if (heci.GetStatus() == 0)
                    {
                        FwVersions = heci.GetVersions();

                        if (FwVersions != null) {
                            break;
                        }
                    }
                }

                // After the loop, heci is the last wrapper tried. This branch runs when that
                // wrapper's status is non-zero or it returned no versions.
                if (heci == null || FwVersions == null || heci.GetStatus() != 0)
                {
                    // Only the no-driver status leads to native SPS discovery, and errorCode stays
                    // 10 unless SPS firmware is found.
                    if (heci == null || heci.GetStatus() == HeciStatus.NoDriver)
                    {
                        // For SPS, detection will failed in driver interface. Check for SPS here...
                        Messages.WriteDebugLine($"IsSps?");
                        DriverAvailable = false;

                        errorCode = 10;
                        var spsInfo = new SPSInfo();
                        if (spsInfo.Read())
                        {
                            // Versions are taken from the SPS reader even when it does not report
                            // SPS, and in that case the platform stays None.
                            FwVersions = spsInfo.SPSFwVersions;
                            if (FwVersions.IsSps)
                            {
                                FwPlatformType = PlatformType.SPS;
                                this.errorCode = 0;
                            }
                        }
                    }
                    else
                    {
                        // A driver is present but gave no version, so FwVersions may be null here.
                        errorCode = 11;
                    }
                    // Returning here skips classification, and the finally block still disposes
                    // the wrapper.
                    return;
                }

                if (FwVersions != null)
                {
                    Messages.WriteDebugLine(
                        $"Firmware data: Maj: {FwVersions.OperationalFwVersion?.Major}, Min: {FwVersions.OperationalFwVersion?.Minor}, Rev: {FwVersions.OperationalFwVersion?.Build}, Build: {FwVersions.OperationalFwVersion?.Revision}");

                    // Classification runs in this order: SPS flag first, then TXE for major
                    // version 3 or 4, then CSME for major version 11 or above, and otherwise ME.
                    // For example, major 4 gives TXE, 12 gives CSME and 9 gives ME.
                    if (FwVersions.IsSps) {
                        FwPlatformType = PlatformType.SPS;
                    }
                    else {
                        Messages.WriteDebugLine("isTxePlatform?");
                        if (this.isTxePlatform()) {
                            FwPlatformType = PlatformType.TXE;
                        }
                        else {
                            FwPlatformType = IsCsmePlatform() ? PlatformType.CSME : PlatformType.ME;
                        }
                    }
                }
            }
            catch (DllNotFoundException dllNotFoundException)
            {
                // The specific catch has to come before the general one. It is the only path that
                // marks the DLL as missing.
                Messages.WriteDebugLine($"We have an exception: {dllNotFoundException.ToString()}");
                FwVersions = null;
                FwPlatformType = PlatformType.None;
                DllFilePresent = false;
            }
            catch (Exception ex)
            {
                Messages.WriteDebugLine($"We have an exception: {ex.ToString()}");
                FwVersions = null;
                FwPlatformType = PlatformType.None;
            }
            finally
            {
                ((HeciWrapper) heci)?.Dispose();
            }
        }

        /// <summary>
        /// Only called after FwVersions has been checked for null. An absent operational version
        /// counts as not TXE.
        /// </summary>
        private bool isTxePlatform() {
            if (FwVersions.OperationalFwVersion == null) {
                return false;
            }
            if ((FwVersions.OperationalFwVersion.Major == 3) || (FwVersions.OperationalFwVersion.Major == 4)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An absent operational version counts as not CSME.
        /// </summary>
        private bool IsCsmePlatform() {
            if (FwVersions.OperationalFwVersion == null) {
                return false;
            }
            if (FwVersions.OperationalFwVersion.Major >= 11) {
                return true;
            }
            return false;
        }
    }
}
