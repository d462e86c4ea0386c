// Stand-in for System.Management (WMI), which is Windows-only: answers the one query the analysis
// library asks, the processor's maximum clock speed, from this machine. Written from its caller.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Answers only this exact query text (case-insensitively), reading Linux cpufreq or
    /// /proc/cpuinfo files, and throws for any other, unlike System.Management, which passes any
    /// WQL query to WMI.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        /// <summary>
        /// Supports "select MaxClockSpeed from Win32_Processor": one object with the maximum clock
        /// in MHz, or none where the system does not expose it.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            if (!query.Equals("select MaxClockSpeed from Win32_Processor", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Unsupported query: " + query);
            }

            var speed = MaxClockSpeed();
            var objects = new List<ManagementBaseObject>();
            if (speed != null)
            {
                objects.Add(new ManagementBaseObject("MaxClockSpeed", speed.Value));
            }

            return new ManagementObjectCollection(objects);
        }

        private static uint? MaxClockSpeed()
        {
            const string CpuFreq = "/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq";
            const string CpuInfo = "/proc/cpuinfo";
            if (File.Exists(CpuFreq))
            {
                return (uint)(ulong.Parse(File.ReadAllText(CpuFreq).Trim(), CultureInfo.InvariantCulture) / 1000);
            }

            var line = File.Exists(CpuInfo) ? File.ReadLines(CpuInfo).FirstOrDefault(l => l.StartsWith("cpu MHz")) : null;
            return line == null ? null : (uint)double.Parse(line.Split(':')[1], CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly string property;
        private readonly object value;

        internal ManagementBaseObject(string property, object value)
        {
            this.property = property;
            this.value = value;
        }

        /// <summary>
        /// An unknown property throws ArgumentException here, where System.Management throws
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] => propertyName == property ? value : throw new ArgumentException("Unknown property " + propertyName);
    }
}
