using System.Collections;

namespace DiscoveryTool.DataAccess.MeData
{
    /// <summary>
    /// Code versions reported by the AMTHI client, keyed by component name, for example "AMT" to
    /// "11.8.50".
    /// </summary>
    public class MeCoreVersions
    {
        public Hashtable Versions = new Hashtable();
    }
}
