/*
 * Turns raw hardware identifiers into component hashes. Normalize discards values that cannot tell
 * machines apart. Hash prefixes each surviving value with a fixed prefix and its component name
 * before SHA-256. Create applies both steps to the three raw values and leaves the machine name
 * unhashed.
 */
using System;
using System.Collections.Generic;

namespace RalveTor.Licensing.Core
{
    /// <summary>
    /// 机器码规范化与哈希（规范化 → SHA-256）。
    /// </summary>
    internal static class MachineIdHasher
    {
        private static readonly string Prefix = Strings.HashPrefix();

        /// <summary>平台无机器码时常返回的占位串（规范化后比较）。</summary>
        private static readonly HashSet<string> Placeholders = new HashSet<string>(StringComparer.Ordinal)
        {
            Strings.Placeholder01(), Strings.Placeholder02(), Strings.Placeholder03(), Strings.Placeholder04(),
            Strings.Placeholder05(), Strings.Placeholder06(), Strings.Placeholder07(), Strings.Placeholder08(),
            Strings.Placeholder09(), Strings.Placeholder10(), Strings.Placeholder11(), Strings.Placeholder12(),
            Strings.Placeholder13()
        };

        /// <summary>规范化：trim + 转大写；太短、全同字符、占位串一律 → 空串（该分量放弃上报）。</summary>
        public static string Normalize(string raw)
        {
            if (raw == null)
            {
                return string.Empty;
            }
            var normalized = raw.Trim().ToUpperInvariant();
            // E.g. " abc " becomes "ABC", which is shorter than 4 and so gives empty; "AAAAAAA"
            // passes this check but is caught by the all-same loop below.
            if (normalized.Length < 4 || Placeholders.Contains(normalized))
            {
                return string.Empty;
            }
            var allSame = true;
            foreach (var ch in normalized)
            {
                if (ch != normalized[0])
                {
                    allSame = false;
                    break;
                }
            }
            return allSame ? string.Empty : normalized;
        }

        /// <summary>SHA-256(前缀 + 组件名 + 分隔符 + 规范化值) 小写 hex；规范化后为空串的分量留空。</summary>
        public static string Hash(string componentName, string normalizedValue)
        {
            // Including the component name makes the same raw value hash differently in different
            // slots. An empty value stays empty, which lowers ValidCount.
            return normalizedValue.Length == 0 ? string.Empty : Sha256Hex.Of(Prefix + componentName + Strings.HashSeparator() + normalizedValue);
        }

        /// <summary>由 3 个原始组件值构造 MachineId（原始值立即哈希、永不离开）。</summary>
        public static MachineId Create(string machineGuid, string baseBoardSerial, string systemDiskSerial, string machineName)
        {
            return new MachineId(
                Hash(Strings.MachineGuidKey(), Normalize(machineGuid)),
                Hash(Strings.BaseBoardKey(), Normalize(baseBoardSerial)),
                Hash(Strings.SystemDiskKey(), Normalize(systemDiskSerial)),
                machineName);
        }
    }
}
