/*
 * Checks host reading, firmware detection and risk assessment by running each read in a fresh app
 * domain with chosen WMI lines and engine settings. It also makes three plain unit checks: a
 * header bit layout, a version flag and byte replacement.
 */
using System;
using System.Threading.Tasks;
using DiscoveryTool.DataAccess;
using DiscoveryTool.DataAccess.MeData;
using Xunit;

namespace DiscoveryTool.Tests
{
    public class ScanTests
    {
        private static void ReadHost()
        {
            // VproData.Host is read before the OsData values are reported, and the local is not
            // used otherwise.
            var host = VproData.Host;
            Isolated.Report(OsData.ComputerName, OsData.ComputerManufacturer, OsData.ComputerModel,
                OsData.CpuBrandstring, OsData.CpuManufacturer, OsData.OsVersion);
        }

        [Fact]
        public void HostDetailsComeFromWmi()
        {
            var report = Isolated.Run(ReadHost, Isolated.IntelHost, "");

            Assert.Equal(new[] { "HOST-7", "Contoso", "Desk 7", "Intel(R) Core(TM) i7-7700 CPU @ 3.60GHz", "GenuineIntel", "Windows 10 Pro" }, report);
        }

        private static void Detect()
        {
            var driver = VproData.MeDriver;
            // FwVersions is null when detection finds no version, so the null-conditional reads
            // report null rather than throw.
            Isolated.Report(driver.FwPlatformType, driver.FwVersions?.OperationalFwVersion,
                driver.FwVersions?.RecoveryFwVersion, driver.errorCode, driver.DriverAvailable);
        }

        /// <summary>
        /// Pairs to note: MKHI_FIX gives TXE, and major 9 gives ME. Without HECI_CLIENTS the driver
        /// is unavailable, yet server firmware may still be found, and its operational version is
        /// then reported as recovery too. A client with no version gives code 11, and no setting at
        /// all gives code 10.
        /// </summary>
        [Theory]
        [InlineData("HECI_CLIENTS=MKHI ME_FW_VERSION=11.8.50.3425", "CSME", "11.8.50.3425", null, "0", "True")]
        [InlineData("HECI_CLIENTS=MKHI_FIX ME_FW_VERSION=3.1.50.2222", "TXE", "3.1.50.2222", null, "0", "True")]
        [InlineData("HECI_CLIENTS=MKHI ME_FW_VERSION=9.1.43.3000", "ME", "9.1.43.3000", null, "0", "True")]
        [InlineData("HECI_CLIENTS=FWU ME_FW_VERSION=11.8.55.3510", "CSME", "11.8.55.3510", null, "0", "True")]
        [InlineData("HECI_CLIENTS=MKHI ME_FW_VERSION=4.0.4.340 ME_FW_RECOVERY_VERSION=4.0.5.400 ME_FW_MAJOR_LO=10", "SPS", "4.0.4.340", "4.0.5.400", "0", "True")]
        [InlineData("ME_FW_VERSION=4.1.4.339 ME_FW_MAJOR_LO=14", "SPS", "4.1.4.339", "4.1.4.339", "0", "False")]
        [InlineData("ME_FW_VERSION=2.1.7.300 ME_FWSTS1=000F0345", "SPS", "2.1.7.300", "2.1.7.300", "0", "False")]
        [InlineData("ME_FW_VERSION=2.1.7.300 ME_FWSTS1=00070345", "None", "2.1.7.300", "2.1.7.300", "10", "False")]
        [InlineData("HECI_CLIENTS=MKHI", "None", null, null, "11", "True")]
        [InlineData("", "None", null, null, "10", "False")]
        public void FirmwareIsDetectedThroughDriverOrServerHelper(string engine, string platform, string operational, string recovery, string errorCode, string driverAvailable)
        {
            var report = Isolated.Run(Detect, Isolated.IntelHost, engine);

            Assert.Equal(new[] { platform, operational, recovery, errorCode, driverAvailable }, report);
        }

        [Fact]
        public void MkhiHeaderFieldsKeepToTheirBits()
        {
            // GroupId fills the low byte and Command starts at bit 8: 0xFF | 2<<8 = 0x2FF, with
            // the response flag clear.
            var header = new MkhiHeci.MKHI_MSG_HEADER { GroupId = 0xFF, Command = 2 };
            Assert.Equal(0x2FFu, header.data);
            Assert.False(header.IsResponse);

            // The response flag is bit 15, and changing Command afterwards keeps it: 0x8000 | 3<<8
            // | 0xFF = 0x83FF.
            header.IsResponse = true;
            header.Command = 3;
            Assert.Equal(0x83FFu, header.data);
            Assert.True(header.IsResponse);
        }

        [Fact]
        public void PlainRecoveryVersionIsNotServerFirmware()
        {
            var versions = new Versions();
            // Setting only a recovery version is not enough to mark the versions as SPS.
            versions.SetRecovery(new Version(11, 8, 50, 3425));

            Assert.False(versions.IsSps);
        }

        [Fact]
        public async Task ReplacementHoldingTheTargetIsInsertedOncePerMatch()
        {
            // Runs on a worker with a 5 second race, so a replacement that keeps matching its own
            // inserted 1 fails the test instead of hanging it. Each original 1 becomes 1,2 once.
            var replace = Task.Run(() => Utils.ReplaceAllInByteArray(new byte[] { 1, 3, 1 }, new byte[] { 1 }, new byte[] { 1, 2 }));

            Assert.Same(replace, await Task.WhenAny(replace, Task.Delay(5000)));
            Assert.Equal(new byte[] { 1, 2, 3, 1, 2 }, await replace);
        }

        private static void Assess()
        {
            var risk = BizLogic.AssessRisk();
            Isolated.Report(risk, VproData.MeDriver.errorCode, BizLogic.riskFullNames(risk));
        }

        /// <summary>
        /// Same host with only the processor manufacturer changed to AMD.
        /// </summary>
        private static readonly string[] AmdHost = Array.ConvertAll(Isolated.IntelHost, line => line.Replace("GenuineIntel", "AuthenticAMD"));

        /// <summary>
        /// A null host makes WMI unreachable and gives code 12, and AMD is not vulnerable whatever
        /// the firmware. Build 54 versus 55 in 11.8 and 3.0 splits unpatched from patched, and 12.0
        /// is not vulnerable. The last three rows cover server firmware by recovery version and
        /// ME_FW_MAJOR_LO.
        /// </summary>
        public static TheoryData<string[], string, string, string, string> RiskCases = new TheoryData<string[], string, string, string, string>
        {
            { null, "HECI_CLIENTS=MKHI ME_FW_VERSION=11.8.50.3425", "DISCOVERY_UNKNOWN", "12", Messages.MSG_MAY_BE },
            { AmdHost, "HECI_CLIENTS=MKHI ME_FW_VERSION=11.8.50.3425", "NOTVULNERABLE", "0", Messages.MSG_NOT_VULNERABLE },
            { Isolated.IntelHost, "", "HECI_NOT_INSTALLED", "10", Messages.MSG_MAY_BE_DRIVER },
            { Isolated.IntelHost, "HECI_CLIENTS=MKHI", "HECI_ERROR", "11", Messages.MSG_MAY_BE },
            { Isolated.IntelHost, "HECI_CLIENTS=MKHI ME_FW_VERSION=11.8.54.3510", "DISCOVERY_VULNERABLE_NOT_PATCHED", "0", Messages.MSG_VULNERABLE },
            { Isolated.IntelHost, "HECI_CLIENTS=MKHI ME_FW_VERSION=11.8.55.3510", "DISCOVERY_VULNERABLE_PATCHED", "0", Messages.MSG_PATCHED },
            { Isolated.IntelHost, "HECI_CLIENTS=MKHI ME_FW_VERSION=3.0.54.1200", "DISCOVERY_VULNERABLE_NOT_PATCHED", "0", Messages.MSG_VULNERABLE },
            { Isolated.IntelHost, "HECI_CLIENTS=MKHI ME_FW_VERSION=3.0.55.1200", "DISCOVERY_VULNERABLE_PATCHED", "0", Messages.MSG_PATCHED },
            { Isolated.IntelHost, "HECI_CLIENTS=MKHI ME_FW_VERSION=12.0.10.1000", "NOTVULNERABLE", "0", Messages.MSG_NOT_VULNERABLE },
            { Isolated.IntelHost, "ME_FW_VERSION=4.0.5.400 ME_FW_RECOVERY_VERSION=4.0.4.340 ME_FW_MAJOR_LO=10", "DISCOVERY_VULNERABLE_NOT_PATCHED", "0", Messages.MSG_VULNERABLE },
            { Isolated.IntelHost, "ME_FW_VERSION=4.0.5.400 ME_FW_MAJOR_LO=14", "DISCOVERY_VULNERABLE_PATCHED", "0", Messages.MSG_PATCHED },
            { Isolated.IntelHost, "ME_FW_VERSION=4.0.4.340 ME_FW_MAJOR_LO=1", "NOTVULNERABLE", "0", Messages.MSG_NOT_VULNERABLE },
        };

        [Theory]
        [MemberData(nameof(RiskCases))]
        public void RiskFollowsProcessorDriverAndFirmwareVersion(string[] host, string engine, string risk, string errorCode, string verdict)
        {
            // Each case runs in its own domain, so the shared VproData instances are rebuilt from
            // that case's host and engine.
            var report = Isolated.Run(Assess, host, engine);

            Assert.Equal(new[] { risk, errorCode, verdict }, report);
        }
    }
}
