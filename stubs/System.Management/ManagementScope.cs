// Stand-in for WMI's ManagementScope, for machines without WMI: not WMI itself. Connect reads the
// repository file named by WMI_REPOSITORY, one "Class.Property=Value" a line, and throws, as an
// unreachable WMI does, when the variable is unset or the file is missing.
using System.IO;

namespace System.Management
{
    public class ManagementScope
    {
        internal string[] Lines { get; private set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// The repository holds a single namespace, so the path is not read.
        /// </summary>
        public ManagementScope(string path)
        {
        }

        public void Connect()
        {
            var repository = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(repository) || !File.Exists(repository))
            {
                throw new InvalidOperationException("WMI is not reachable: WMI_REPOSITORY names no file.");
            }
            Lines = File.ReadAllLines(repository);
            IsConnected = true;
        }
    }
}
