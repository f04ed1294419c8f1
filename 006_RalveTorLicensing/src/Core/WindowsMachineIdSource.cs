/*
 * Reads the three raw machine identifiers on Windows: the machine GUID value from the 64-bit
 * registry view, plus two WMI lookups for the base board serial and the serial of the system
 * volume's disk. Each read sits in its own try block, so a failure leaves that value null, sets
 * hadError and still lets the other reads run. Read does not throw from any of these reads.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace RalveTor.Licensing.Core
{
    /// <summary>
    /// 机器码原始组件的 Windows 读取实现。任何失败该分量留空并标记 hadError，绝不向上抛。
    /// </summary>
    internal sealed class WindowsMachineIdSource : IMachineIdSource
    {
        public string MachineName => Environment.MachineName;

        public void Read(out string machineGuid, out string baseBoardSerial, out string systemDiskSerial, out bool hadError)
        {
            // All outputs are set before any read, so each out value is defined whichever read
            // fails.
            hadError = false;
            machineGuid = null;
            baseBoardSerial = null;
            systemDiskSerial = null;
            try
            {
                // The 64-bit view is opened explicitly, so a 32-bit process reads the same key as
                // a 64-bit one. A missing key gives null without marking an error.
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = root.OpenSubKey(Strings.MachineGuidRegistryPath()))
                {
                    machineGuid = key?.GetValue(Strings.MachineGuidValueName()) as string;
                }
            }
            catch (Exception)
            {
                hadError = true;
            }
            try
            {
                baseBoardSerial = ReadBaseBoardSerial();
            }
            catch (Exception)
            {
                hadError = true;
            }
            try
            {
                systemDiskSerial = ReadSystemDiskSerial();
            }
            catch (Exception)
            {
                hadError = true;
            }
        }

        /// <summary>
        /// NoInlining keeps this method compiled separately, so System.Management types are
        /// resolved only when it is called inside Read's try block. A load failure there sets
        /// hadError instead of escaping Read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadBaseBoardSerial()
        {
            using (var searcher = new ManagementObjectSearcher(Strings.BaseBoardQuery()))
            using (var results = searcher.Get())
            {
                foreach (ManagementBaseObject obj in results)
                {
                    using (obj)
                    {
                        // Returns the first result only; a non-string serial yields null, which
                        // normalizes to empty.
                        return obj[Strings.SerialNumberProperty()] as string;
                    }
                }
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadSystemDiskSerial()
        {
            // 系统卷所在分区对应的磁盘中，取 Index 最小者的序列号。
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }
            // E.g. a system directory under C:\ gives root C:\ and drive C:, which is spliced into
            // the partition query.
            var drive = root.TrimEnd('\\');
            string bestSerial = null;
            var bestIndex = long.MaxValue;
            using (var partitions = new ManagementObjectSearcher(Strings.PartitionQueryPrefix() + drive + Strings.PartitionQuerySuffix()))
            using (var partitionResults = partitions.Get())
            {
                foreach (ManagementBaseObject partition in partitionResults)
                {
                    using (partition)
                    {
                        var id = partition[Strings.DeviceIdProperty()] as string;
                        if (id == null)
                        {
                            continue;
                        }
                        using (var disks = new ManagementObjectSearcher(Strings.DiskQueryPrefix() + id + Strings.DiskQuerySuffix()))
                        using (var diskResults = disks.Get())
                        {
                            foreach (ManagementBaseObject disk in diskResults)
                            {
                                using (disk)
                                {
                                    // A missing Index counts as long.MaxValue, which never beats
                                    // the starting bestIndex, and the strict < keeps the first
                                    // disk on a tie. E.g. disks with Index 1 and then 0 leave the
                                    // serial of disk 0.
                                    var index = Convert.ToInt64(disk[Strings.DiskIndexProperty()] ?? long.MaxValue);
                                    if (index < bestIndex)
                                    {
                                        bestIndex = index;
                                        bestSerial = disk[Strings.SerialNumberProperty()] as string;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return bestSerial;
        }
    }
}
