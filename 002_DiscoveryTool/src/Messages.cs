/*
 * Collects the fixed English texts for console and report output as compile-time constants. It
 * also holds WriteDebugLine, whose body is empty, so text passed to it, such as the firmware lines
 * from AssessRisk, is discarded.
 */
namespace DiscoveryTool
{ 
    public class Messages
    {
        public const string MSG_NOT_VULNERABLE = "This system is not vulnerable.";
        public const string MSG_VULNERABLE = "This system is vulnerable.";
        public const string MSG_PATCHED = "This system is not vulnerable. It has already been patched.";
        public const string MSG_RISK_ASSESSMENT = "Risk Assessment";
        public const string MSG_PER_RESULT = "Based on the analysis performed by this tool:";
        public const string MSG_EXPL = "Explanation:";
        /// <summary>
        /// Format template with one {0} slot for string.Format; the embedded CRLF splits it over
        /// two lines when printed.
        /// </summary>
        public const string CONTACT_OEM_MSG = "The detected version of the {0} firmware is considered vulnerable for INTEL-SA-00125.\r\nContact your system manufacturer for support and remediation of this system.";
        public const string MSG_APP_NAME = "INTEL-SA-00125 Detection Tool";
        public const string MSG_APP_VER = "Application Version:";
        public const string MSG_SCAN_DATE = "Scan date:";
        public const string MSG_SYS_INFO = "Host Computer Information";
        public const string MSG_NAME = "Name:";
        public const string MSG_MANUFACTURER = "Manufacturer:";
        public const string MSG_MODEL = "Model:";
        public const string MSG_PROC = "Processor Name:";
        public const string MSG_OS = "OS Version:";
        public const string MSG_ME_INFO = "Intel(R) ME Information";
        public const string MSG_ENGINE = "Engine:";
        public const string MSG_FW_VERSION = "Version:";
        /// <summary>
        /// Wider than MSG_MAY_BE: it covers both a missing host driver and a manufacturer blocking
        /// host access, and riskFullNames returns the resource of the same name for
        /// HECI_NOT_INSTALLED.
        /// </summary>
        public const string MSG_MAY_BE_DRIVER = "Detection Error: This system may be vulnerable, either the Intel(R) MEI/TXEI driver is not installed (available from your system manufacturer) or the system manufacturer does not permit access to the ME/TXE from the host driver.";
        public const string MSG_MAY_BE = "Detection Error: This system may be vulnerable.";
        public const string MSG_PRIV = "This tool needs elevated privileges to run.";
        /// <summary>
        /// Ends with a colon and a space so that MORE_INFO_STR_LINK can follow it directly.
        /// </summary>
        public const string MORE_INFO_STR = "For more information refer to the SA-00125 Detection Tool Guide or the Intel security advisory Intel-SA-00125 at the following link: ";
        public const string MORE_INFO_STR_LINK = "https://advisories.example/advisory.aspx?intelid=INTEL-SA-00125&languageid=en-fr";
        /// <summary>
        /// The two service texts tell apart a service that is absent from one that is installed but
        /// stopped.
        /// </summary>
        public const string TPM_SERVICE_NOT_INSTALLED = "Service Intel(R) TPM Provisioning Service is not installed. Please install the Intel(R) Capability Licensing Service Client software (available from your system manufacturer).";
        public const string TPM_SERVICE_NOT_RUNNING = "Service Intel(R) TPM Provisioning Service is not running. Please contact your system manufacturer for support.";
        public const string MSG_COMPUTER_NAME = "Computer Name:";
        public const string MSG_OPERATIONAL_FW_VERSION = "Operational Version:";
        public const string MSG_RECOVERY_FW_VERSION = "Recovery Version:";
        public const string COPYRIGHT_MSG = "Copyright(C) 2017-2018, Intel Corporation, All rights reserved.";
        public const string RUNNING_MSG = "System analysis running - please wait...";

        /// <summary>
        /// Accepts a message and returns without using it, so calls can stay in place while nothing
        /// is written.
        /// </summary>
        public static void WriteDebugLine(string msg)
        {
        }
    }
}
