// Stand-in for the one member of the framework's Microsoft.VisualBasic that LuSetup calls and Debian's Mono lacks:
// ComputerInfo.TotalPhysicalMemory, read from this machine's /proc/meminfo (MemTotal, in kB).
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        public ulong TotalPhysicalMemory
        {
            get { return ulong.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s*(\d+) kB").Groups[1].Value) * 1024; }
        }
    }
}
