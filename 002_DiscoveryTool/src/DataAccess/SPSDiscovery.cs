/*
 * Reads SPS firmware versions through a native helper library that comes in 32-bit and 64-bit
 * builds. SPS routes each call to the matching import. SPSInfo.Read initializes the library, reads
 * the recovery and operational version blocks, falls back to a firmware-status check for some
 * older versions, then deinitializes. Any exception inside Read makes it return false.
 */
using System.Runtime.InteropServices;
using DiscoveryTool.DataAccess.MeData;

namespace DiscoveryTool.DataAccess
{
    /// <summary>
    /// Uses the Cdecl calling convention, and each bool return is marshalled by default as a 4-byte
    /// Win32 BOOL.
    /// </summary>
    class SPSDiscovery_x86
    {
        [DllImport("SPSDiscovery_x86.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_Initialize();

        [DllImport("SPSDiscovery_x86.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_Deinitialize();

        [DllImport("SPSDiscovery_x86.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_GetFwStatus(out uint fwSts1, out uint fwSts2);

        /// <summary>
        /// Both blocks use the 8-byte FW_VERSION_BLOCK layout and are filled in place by the native
        /// side.
        /// </summary>
        [DllImport("SPSDiscovery_x86.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_GetFwVersion(ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr);
    }
    class SPSDiscovery_x64
    {
        [DllImport("SPSDiscovery_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_Initialize();

        [DllImport("SPSDiscovery_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_Deinitialize();

        [DllImport("SPSDiscovery_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_GetFwStatus(out uint fwSts1, out uint fwSts2);
        
        [DllImport("SPSDiscovery_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_GetFwVersion(ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr);
    }

    /// <summary>
    /// A native DLL is loaded only on the first call into it, so a missing DLL surfaces as an
    /// exception at that call.
    /// </summary>
    internal class SPS
    {
        public static bool Initialize() {
            // The chosen import must match the running process's bitness, because a process loads
            // only native DLLs built for its own bitness.
            if (Utils.is64Bit()) {
                return SPSDiscovery_x64.SPS_Initialize();
            }
            return SPSDiscovery_x86.SPS_Initialize();
        }
        public static bool Deinitialize() {
            if (Utils.is64Bit()) {
                return SPSDiscovery_x64.SPS_Deinitialize();
            }
            return SPSDiscovery_x86.SPS_Deinitialize();
        }
        public static bool GetFwStatus(out uint fwSts1, out uint fwSts2) {
            if (Utils.is64Bit()) {
                return SPSDiscovery_x64.SPS_GetFwStatus(out fwSts1, out fwSts2);
            }
            return SPSDiscovery_x86.SPS_GetFwStatus(out fwSts1, out fwSts2);
        }
        public static bool GetFwVersion(ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr) {
            if (Utils.is64Bit()) {
                return SPSDiscovery_x64.SPS_GetFwVersion(ref rcv, ref opr);
            }
            return SPSDiscovery_x86.SPS_GetFwVersion(ref rcv, ref opr);
        }
    }

    public class SPSInfo
    {
        public Versions SPSFwVersions { get; private set; }

        public SPSInfo() {
            SPSFwVersions = new Versions();
        }

        /// <summary>
        /// Returns the result of the last native call made, either the version read or the status
        /// read. For example, if the version read succeeds, IsSps is false, MajorHi is 2 and the
        /// status read fails, Read returns false even though the versions were filled.
        /// </summary>
        public bool Read() {
            try {
                // When initialization fails, the method returns without calling Deinitialize.
                if (!SPS.Initialize()) {
                    Messages.WriteDebugLine("SPS not initialized");
                    return false;
                }

                var rcv = new MkhiHeci.FW_VERSION_BLOCK();
                var opr = new MkhiHeci.FW_VERSION_BLOCK();

                bool state = SPS.GetFwVersion(ref rcv, ref opr);
                Messages.WriteDebugLine($"SPS status {state}");
                if (state) {
                    SPSFwVersions.SetRecovery(rcv);
                    SPSFwVersions.SetOperational(opr);
                    Messages.WriteDebugLine($"IsSps {SPSFwVersions.IsSps}");

                    if (!SPSFwVersions.IsSps) {
                        /* For old SPS which doesn't have right GUID
                         * Check for fwsts1[19:16]=0xf to be sure
                         */
                        if ((SPSFwVersions.OperationalFwVersionBlock.MajorHi == 0x1) || (SPSFwVersions.OperationalFwVersionBlock.MajorHi == 0x2)) {
                            Messages.WriteDebugLine("May be old SPS, checking...");

                            uint fwSts1 = 0;
                            uint fwSts2 = 0;
                            state = SPS.GetFwStatus(out fwSts1, out fwSts2);
                            Messages.WriteDebugLine($"SPS fwstatus {state}");
                            Messages.WriteDebugLine($"fwsts1 {fwSts1}");
                            Messages.WriteDebugLine($"fwsts2 {fwSts2}");
                            
                            // Mask 0xF0000 requires all four bits 16 to 19 to be set. For example,
                            // fwSts1 0x000F0245 passes, while 0x00070245 does not.
                            if (state && ((fwSts1 & 0xF0000) == 0xF0000)) {
                                SPSFwVersions.IsSps = true;
                            }
                            Messages.WriteDebugLine($"IsSps {SPSFwVersions.IsSps}");
                        }
                    }
                }

                // The result of Deinitialize is ignored, and state keeps the last read result.
                SPS.Deinitialize();
                return state;
            }
            catch (System.Exception) {
                return false;
            }
        }
    }
}
