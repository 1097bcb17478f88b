// Stand-in for WMI's ManagementObjectSearcher, for machines without WMI: finds a class's instance
// in the repository that ManagementScope read.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly ManagementScope scope;
        private readonly SelectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// The class's lines make its one instance; a class with no lines has none.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var properties = new Dictionary<string, object>();
            foreach (var line in scope.Lines)
            {
                var dot = line.IndexOf('.');
                var equals = line.IndexOf('=');
                if (dot > 0 && equals > dot && line.Substring(0, dot) == query.ClassName)
                {
                    properties[line.Substring(dot + 1, equals - dot - 1)] = line.Substring(equals + 1);
                }
            }
            return new ManagementObjectCollection(properties.Count == 0 ? new ManagementObject[0] : new[] { new ManagementObject(properties) });
        }
    }
}
