/*
 * Guards the tool's start-up in two steps. It checks that every access rule on a directory names
 * the built-in Administrators group, and it verifies the signatures of the native helper DLLs that
 * match the process bitness. Program calls the folder check first and Authenticate after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Reflection;

namespace DiscoveryTool
{
    internal static class FileExtractor
    {
        private static readonly string[] X64 = new string[] { "HeciWrapper64.dll", "SPSDiscovery_x64.dll", "RunAs_x64.dll" };
        private static readonly string[] X86 = new string[] { "HeciWrapper32.dll", "SPSDiscovery_x86.dll", "RunAs_x86.dll" };

        public class CertSignException : Exception
        {
            public CertSignException(string message) : base(message) { }
        }

        public static void Authenticate()
        {
            // An 8-byte pointer selects the 64-bit DLL names, and otherwise the 32-bit names are
            // used.
            string[] components = Is64Bit() ? X64 : X86;
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            foreach (string component in components)
            {
                // Each DLL must pass WinVerifyTrust and also match its signing certificate hash
                // against a fixed list. The first failure stops the loop.
                if(!Intel.Cyrator.Security.Authenticode.Authenticode.AuthernicateDLL(Path.Combine(dir, component)))
                {
                    throw new CertSignException(component);
                }
            }
        }

        private static bool Is64Bit() { return IntPtr.Size == 8; }

        private static void CopyFromResourceToDisk(String resourceName, String fullPath)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // CreateNew throws if the file already exists, so an existing file is never
                // overwritten.
                using (FileStream fileStream = new FileStream(fullPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, FileShare.None))
                {
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    stream.CopyTo(fileStream);
                    fileStream.Flush();
                }
            }

        }
        public static bool FolderAdminsAccessOnly(string dirPath)
        {
            DirectoryInfo di = new DirectoryInfo(dirPath);
            // Inherited and explicit rules are both included, and any rule for another SID,
            // whether allow or deny, makes the result false. A directory with no rules returns
            // true, because All over an empty sequence is true.
            return di.GetAccessControl(AccessControlSections.All)
                .GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<AuthorizationRule>()
                .All(rule => (rule.IdentityReference as SecurityIdentifier).IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
        }
    }
}
