/*
 * Shares one OsData and one MeDriverData instance, created on first use, with all readers.
 */
using DiscoveryTool.DataAccess;

namespace DiscoveryTool
{
    public static class VproData
    {
        public static OsData Host { get; } = new OsData();
        public static MeDriverData MeDriver { get; } = new MeDriverData();
    }
}
