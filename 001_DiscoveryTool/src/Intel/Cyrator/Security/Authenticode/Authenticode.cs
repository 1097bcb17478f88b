using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Cyrator.Security.Authenticode
{
    /// <summary>
    /// Verifies the given file's digital signature.
    /// </summary>
    public class Authenticode
    {
        /// <summary>
        /// Certificate SHA-1 hashes.
        /// </summary>
        public static readonly string[] IntelHash = new string[] { "01A2CF108A599D56093E5CA645525FF186C95BF3", "5614077f884f5230aff20ef415a9158e90f18ff9", "c442d3bdf3d1bf5173cdb1b0ec361ea7d684c6bd" };
        /// <summary>
        /// GUID of the action to perform.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00aac56b-cd44-11d0-8cc2-00c04fc295ee}");

        /// <summary>
        /// The function checks for revocation. The hChainEngine member indicates which 
        /// certificate chain engine to use and, consequently, whether to check for revocation 
        /// of the end certificate or the entire chain. A value of NULL or HCCE_CURRENT_USER 
        /// indicates the HCCE_CURRENT_USER default chain engine. A value of HCCE_LOCAL_MACHINE 
        /// indicates the HCCE_LOCAL_MACHINE chain engine, which checks for revocation in the 
        /// entire certificate chain. Other custom chain engines also check the entire chain. 
        /// Although you can create custom chain engines that omit revocation checking of the 
        /// entire chain, the trust provider always checks revocation of the end certificate. 
        /// If the dwRevocationChecks member is not WTD_REVOKE_NONE and pRevocationData is not 
        /// NULL, pRevocationData is used.
        /// </summary>
        private const uint WTD_REVOCATION_CHECK_END_CERT = 0x00000020;

        /// <summary>
        /// Allows URL retrieval to be cached with revocation and dependency information. 
        /// If this flag is not set, the results of the URL retrieval are not cached.
        /// If the caller does not set this flag then a large delay can occur while the Wintrust 
        /// code tries to retrieve the CRL and the delay may time out the request leading to 
        /// an error.
        /// </summary>
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;
        /// <summary>
        /// Use the default code signing action.
        /// </summary>
        private const uint WTD_STATEACTION_IGNORE = 0x00000000;
        /// <summary>
        /// Default. Display no UI.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        /// <summary>
        /// The signed file is performing an executable or nonexecutable action.
        /// </summary>
        private const uint WTD_UICONTEXT_EXECUTE = 0;
        /// <summary>
        /// The file that is being verified is indicated by the value of the pFile.
        /// </summary>
        private const uint WTD_CHOICE_FILE = 1;
        /// <summary>
        /// Revocation is not checked.
        /// </summary>
        private const uint WTD_REVOKE_NONE = 0;

        /// <summary>
        /// Checks the trust using native method WinVerifyTrust and the signing certificate hash.
        /// </summary>
        /// <param name="dllPath">The file path.</param>
        /// <returns>True if successful.</returns>
        public static bool AuthernicateDLL(string dllPath)
        {
            // Both checks must pass: the system trust check and a match of the signing certificate
            // hash against the allowed list. The hash check runs only if the trust check succeeds.
            return VerifyFileTrust(dllPath) && VerifyFileSignatureRootHash(dllPath, IntelHash);
        }

        /// <summary>
        /// Returns false instead of throwing for any failure during the native call. Only an empty
        /// or null name throws.
        /// </summary>
        public static bool VerifyFileTrust(string fileName) {
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentException();
            // Environment variables in the path are expanded, so "%ProgramFiles%\\x.dll" is
            // accepted here. The hash check later receives the unexpanded name.
            string dll = Environment.ExpandEnvironmentVariables(fileName);
            IntPtr wvtTrustGuid = IntPtr.Zero;
            IntPtr wvtDataStructure = IntPtr.Zero;

            try
            {
                // Allocate Unmanaged memory for GUID
                wvtTrustGuid = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));

                // Allocate memory for data structure
                wvtDataStructure = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));

                WINTRUST_FILE_INFO wvtFileInfo = new WINTRUST_FILE_INFO
                {
                    PcwszFilePath = dll,
                    PgKnownSubject = IntPtr.Zero,
                    HFile = IntPtr.Zero,
                    CbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))
                };

                // Initialize data structure
                WINTRUST_DATA wvtData = new WINTRUST_DATA
                {
                    CbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    DwProvFlags = (WTD_REVOCATION_CHECK_END_CERT | WTD_CACHE_ONLY_URL_RETRIEVAL),
                    DwStateAction = WTD_STATEACTION_IGNORE,
                    DwUiChoice = WTD_UI_NONE,
                    DwUiContext = WTD_UICONTEXT_EXECUTE,
                    DwUnionChoice = WTD_CHOICE_FILE,
                    FdwRevocationChecks = WTD_REVOKE_NONE,
                    HWvtStateData = IntPtr.Zero,
                    PFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))),
                    PPolicyCallbackData = IntPtr.Zero,
                    PSipClientData = IntPtr.Zero,
                    PwszUrlReference = IntPtr.Zero
                };

                // The file info must be written into PFile before wvtData is copied, since the
                // native side follows that pointer.
                Marshal.StructureToPtr(wvtFileInfo, wvtData.PFile, false);

                // Push data to allocated memory
                Marshal.StructureToPtr(WINTRUST_ACTION_GENERIC_VERIFY_V2, wvtTrustGuid, true);
                // fDeleteOld is true on freshly allocated, uninitialized memory, so the old
                // contents are destroyed before anything was written there.
                Marshal.StructureToPtr(wvtData, wvtDataStructure, true);

                // Call WinVerifyTrust, 0 represents WinVerifyTrust function success. Determines if the file can be trusted.
                return (NativeMethods.WinVerifyTrust(IntPtr.Zero, wvtTrustGuid, wvtDataStructure) == 0);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (IntPtr.Zero != wvtTrustGuid)
                {
                    Marshal.FreeHGlobal(wvtTrustGuid);
                }

                if (IntPtr.Zero != wvtDataStructure)
                {
                    Marshal.FreeHGlobal(wvtDataStructure);
                }
            }
        }

        /// <summary>
        /// Compares the SHA-1 thumbprint of the signer certificate, case-insensitively, against the
        /// list. For example, the lowercase entries still match uppercase output from
        /// GetCertHashString.
        /// </summary>
        public static bool VerifyFileSignatureRootHash(string fileName, string[] hashes)
        {
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentException();
            // CreateFromSignedFile throws for an unsigned file; this exception is not caught here.
            X509Certificate xCert = X509Certificate.CreateFromSignedFile(fileName);
            string signedHash = xCert.GetCertHashString();
            return hashes.Select(hash => String.Equals(hash, signedHash, StringComparison.InvariantCultureIgnoreCase))
                   .Any(valid => valid);
        }

        /// <summary>
        /// Field order and types must match the native layout, because instances are copied with
        /// StructureToPtr.
        /// </summary>
        private struct WINTRUST_FILE_INFO : IDisposable
        {
            public UInt32 CbStruct;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string PcwszFilePath;
            public IntPtr HFile;
            public IntPtr PgKnownSubject;

            public void Dispose()
            {
                if (IntPtr.Zero != PgKnownSubject)
                {
                    Marshal.DestroyStructure(PgKnownSubject, typeof(Guid));
                    Marshal.FreeHGlobal(PgKnownSubject);
                }
            }
        }

        /// <summary>
        /// The field order must match the native WINTRUST_DATA layout; reordering the fields
        /// corrupts the native call.
        /// </summary>
        private struct WINTRUST_DATA : IDisposable
        {
            public uint CbStruct;
            public IntPtr PPolicyCallbackData;
            public IntPtr PSipClientData;
            public uint DwUiChoice;
            public uint FdwRevocationChecks;
            public uint DwUnionChoice;
            public IntPtr PFile;
            public uint DwStateAction;
            public IntPtr HWvtStateData;
            public IntPtr PwszUrlReference;
            public uint DwProvFlags;
            public uint DwUiContext;

            public void Dispose()
            {
                // Only the file union choice owns PFile, so other choices free nothing.
                if (WTD_CHOICE_FILE != DwUnionChoice) return;

                var wvtFileInfo = new WINTRUST_FILE_INFO();
                Marshal.PtrToStructure(PFile, wvtFileInfo);
                wvtFileInfo.Dispose();
                Marshal.DestroyStructure(PFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(PFile);
            }
        }

        private static class NativeMethods
        {
            [DllImport("Wintrust.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWVTData);
        }

    }
}
