// Stand-in for Microsoft.VisualBasic.Devices.ComputerInfo, which is Windows-only: reads the
// physical memory of this machine. Written from the analysis library's caller.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        /// <summary>
        /// The MemTotal line of /proc/meminfo, else the memory the runtime can see.
        /// </summary>
        public ulong TotalPhysicalMemory
        {
            get
            {
                const string MemInfo = "/proc/meminfo";
                var line = File.Exists(MemInfo) ? File.ReadLines(MemInfo).FirstOrDefault(l => l.StartsWith("MemTotal:")) : null;
                if (line != null)
                {
                    return ulong.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
                }

                return (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            }
        }
    }
}
