/*
 * Builds an XML report of the scan in memory and saves it as a file named from the folder, the
 * computer name and a timestamp. writeDoc creates the static XmlDocument first, then appends a
 * System root with base details and three sections filled by the helper methods. All helpers
 * create their nodes through that same document, so they rely on writeDoc having assigned doc
 * before they run. The document is saved only if the target folder exists; otherwise a message is
 * printed and nothing is written. Exceptions are reported to the console rather than rethrown.
 */
using System;
using System.Reflection;
using System.Xml;

namespace DiscoveryTool
{
    public class xmlDocWriter
    {
        static XmlDocument doc;

        public static void writeDoc(string path, DateTime date)
        {
            string fname;

            try
            {
                // Each call starts a fresh document, so nodes from an earlier report are not
                // carried over.
                doc = new XmlDocument();

                // Write down the XML declaration
                XmlNode declarationNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(declarationNode);

                // Create the root element
                XmlNode SystemInfo = doc.CreateElement("System");
                // An XML document allows only one root element, so every section hangs under this
                // System node.
                doc.AppendChild(SystemInfo);
                WriteBaseInfo(SystemInfo);

                // Create the Hardware inventory section
                XmlNode SectionInfo = doc.CreateElement("Hardware_Inventory");
                SystemInfo.AppendChild(SectionInfo);
                WriteHwInventory(SectionInfo);

                // Create the ME inventory section
                SectionInfo = doc.CreateElement("ME_Firmware_Information");
                SystemInfo.AppendChild(SectionInfo);
                WriteMeInventory(SectionInfo);

                // Create the Status section
                SectionInfo = doc.CreateElement("System_Status");
                SystemInfo.AppendChild(SectionInfo);
                WriteStatus(SectionInfo);

                // Save the results
                fname = path + "\\SA-00125-" + DiscoveryTool.DataAccess.OsData.ComputerName + "-" + date.ToString("yyyy-MM-dd-HH-mm-ss") + ".xml";

                // The folder check comes after the whole document is built, so the document is
                // built even when it will not be saved.
                if (!System.IO.Directory.Exists(path))
                {
                    Console.WriteLine(string.Format("The path specified does not exist {0}", path));
                }
                else
                {
                    Console.WriteLine(string.Format("Saving results in: {0}", fname));
                    doc.Save(fname);
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(string.Format("Exception while writing xml data. {0}", err.Message));
            }
        }

        private static void WriteBaseInfo(XmlNode SystemInfo)
        {
            XmlNode node = doc.CreateElement("Application_Name");
            node.AppendChild(doc.CreateTextNode("INTEL-SA-00125 Detection Tool"));
            SystemInfo.AppendChild(node);

            node = doc.CreateElement("Application_Version");
            node.AppendChild(doc.CreateTextNode(Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            SystemInfo.AppendChild(node);

            node = doc.CreateElement("Computer_Name");
            node.AppendChild(doc.CreateTextNode(DiscoveryTool.DataAccess.OsData.ComputerName));
            SystemInfo.AppendChild(node);

            node = doc.CreateElement("Scan_Date");
            // Uses the current time at the moment of writing, separate from the date argument that
            // names the file.
            node.AppendChild(doc.CreateTextNode(DateTime.Now.ToString()));
            SystemInfo.AppendChild(node);
        }

        private static void WriteHwInventory(XmlNode SectionInfo)
        {
            XmlNode node = doc.CreateElement("Computer_Manufacturer");
            node.AppendChild(doc.CreateTextNode(DiscoveryTool.DataAccess.OsData.ComputerManufacturer));
            SectionInfo.AppendChild(node);

            node = doc.CreateElement("Computer_Model");
            node.AppendChild(doc.CreateTextNode(DiscoveryTool.DataAccess.OsData.ComputerModel));
            SectionInfo.AppendChild(node);

            node = doc.CreateElement("OperatingSystem");
            node.AppendChild(doc.CreateTextNode(DiscoveryTool.DataAccess.OsData.OsVersion));
            SectionInfo.AppendChild(node);

            node = doc.CreateElement("Processor");
            node.AppendChild(doc.CreateTextNode(DiscoveryTool.DataAccess.OsData.CpuBrandstring));
            SectionInfo.AppendChild(node);
        }

        /// <summary>
        /// Has its own try, so a failure here leaves this section partly filled while WriteStatus
        /// still runs.
        /// </summary>
        private static void WriteMeInventory(XmlNode sectionInfo)
        {
            try
            {
                // Create the driver status
                XmlNode node = doc.CreateElement("Driver_Installed");
                node.AppendChild(doc.CreateTextNode(VproData.MeDriver.DriverAvailable.ToString()));
                sectionInfo.AppendChild(node);

                // Create the Version number
                node = doc.CreateElement("FW_Version");
                // Falls back to Unknown when either the version set or its operational version is
                // null.
                node.AppendChild(doc.CreateTextNode((VproData.MeDriver.FwVersions != null) && (VproData.MeDriver.FwVersions.OperationalFwVersion != null) ? VproData.MeDriver.FwVersions.OperationalFwVersion.ToString() : "Unknown"));
                sectionInfo.AppendChild(node);

                // Create the Recovery Version number (if given)
                if (VproData.MeDriver.FwVersions != null && VproData.MeDriver.FwVersions.RecoveryFwVersion != null)
                {
                    // The recovery element is left out entirely when there is no recovery version,
                    // so readers must treat it as optional.
                    node = doc.CreateElement("FW_Recovery_Version");
                    node.AppendChild(doc.CreateTextNode((VproData.MeDriver.FwVersions).RecoveryFwVersion.ToString()));
                    sectionInfo.AppendChild(node);
                }
                // Create the ME family
                node = doc.CreateElement("Platform");
                node.AppendChild(doc.CreateTextNode(DiscoveryTool.DataAccess.MeDriverData.PlatformTypeString(VproData.MeDriver.FwPlatformType)));
                sectionInfo.AppendChild(node);
            }
            catch (Exception err)
            {
                Console.WriteLine(string.Format("WriteMeInventory: {0} ", err.Message));
            }
        }

        private static void WriteStatus(XmlNode sectionInfo)
        {
            // Create system risk
            XmlNode node = doc.CreateElement("System_Risk");
            // The risk text comes from riskFullNames, so a report written before AssessRisk runs
            // shows the fallback message for UNSET.
            node.AppendChild(doc.CreateTextNode(BizLogic.riskFullNames(BizLogic.currentRisk)));
            sectionInfo.AppendChild(node);

            node = doc.CreateElement("System_Risk_Value");
            // The numeric error code is written in its default string form next to the risk text.
            node.AppendChild(doc.CreateTextNode(string.Format("{0}", VproData.MeDriver.errorCode)));
            sectionInfo.AppendChild(node);

            // Create System exposure
            node = doc.CreateElement("System_Exposure");
            // System_Exposure is appended with no content, which gives an empty element.
            sectionInfo.AppendChild(node);
        }
    }
}
