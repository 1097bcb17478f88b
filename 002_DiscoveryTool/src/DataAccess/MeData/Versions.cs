using System;
using System.Collections.Generic;

namespace DiscoveryTool.DataAccess.MeData
{
    /// <summary>
    /// Holds the versions of the operational and recovery firmware images. Either one stays null
    /// until its Set method runs.
    /// </summary>
    public class Versions
    {
        /// <summary>
        /// FW Version for operational (ROM or SEG) firmware (set for Sandy Bridge CPUs or firmwares before the reorganization for Ivy Bridge (Kingsport)
        /// </summary>
        public Version OperationalFwVersion { get; set; }

        /// <summary>
        /// FW Version for Recovery/Full FW
        /// </summary>
        public Version RecoveryFwVersion { get; set; }

        /// <summary>
        /// Raw data
        /// </summary>
        public MkhiHeci.FW_VERSION_BLOCK RecoveryFwVersionBlock { get; set; }

        /// <summary>
        /// Raw data
        /// </summary>
        public MkhiHeci.FW_VERSION_BLOCK OperationalFwVersionBlock { get; set; }

        /// <summary>
        /// True when ME is SPS firmware
        /// </summary>
        public bool IsSps { get; set; }

        /// <summary>
        /// The version is built from MajorHi, Minor, HotFix and BuildNo. MajorLo is not part of the
        /// version: nonzero means SPS firmware. Whichever Set method runs last decides IsSps.
        /// </summary>
        public void SetOperational(MkhiHeci.FW_VERSION_BLOCK versionBlock)
        {
            OperationalFwVersion = new Version(versionBlock.MajorHi, versionBlock.Minor, versionBlock.HotFix, versionBlock.BuildNo);
            OperationalFwVersionBlock = versionBlock;
            IsSps = versionBlock.MajorLo != 0;
        }

        /// <summary>
        /// For sources that give no raw block. A default-constructed block is stored in place of
        /// raw data.
        /// </summary>
        public void SetOperational(Version version, bool sps)
        {
            OperationalFwVersion = version;
            OperationalFwVersionBlock = new MkhiHeci.FW_VERSION_BLOCK();
            IsSps = sps;
        }

        public void SetRecovery(MkhiHeci.FW_VERSION_BLOCK versionBlock)
        {
            RecoveryFwVersion = new Version(versionBlock.MajorHi, versionBlock.Minor, versionBlock.HotFix, versionBlock.BuildNo);
            RecoveryFwVersionBlock = versionBlock;
            IsSps = versionBlock.MajorLo != 0;
        }

        /// <summary>
        /// No MajorLo is available here, so the firmware is not taken as SPS.
        /// </summary>
        public void SetRecovery(Version version)
        {
            RecoveryFwVersion = version;
            RecoveryFwVersionBlock = new MkhiHeci.FW_VERSION_BLOCK();
            IsSps = false;
        }

        /// <summary>
        /// Recovery comes first, then operational. The list is empty when neither is set.
        /// </summary>
        public List<Version> GetAllVersions()
        {
            var ret = new List<Version>();
            if(RecoveryFwVersion != null)
                ret.Add(RecoveryFwVersion);
            if(OperationalFwVersion != null)
                ret.Add(OperationalFwVersion);
            return ret;
        }
    }
}
