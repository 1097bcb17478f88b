// Stand-in for WMI's SelectQuery, for machines without WMI: a query for all instances of a class.
namespace System.Management
{
    public class SelectQuery
    {
        internal string ClassName { get; private set; }

        public SelectQuery(string className)
        {
            ClassName = className;
        }
    }
}
