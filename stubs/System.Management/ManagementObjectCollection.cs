// Stand-in for WMI's ManagementObjectCollection, for machines without WMI: the instances a search
// found.
using System.Collections;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly ManagementObject[] instances;

        internal ManagementObjectCollection(ManagementObject[] instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
