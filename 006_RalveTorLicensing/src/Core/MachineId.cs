/*
 * Represents a machine as three component hash strings plus a display name, and decides whether
 * two such ids describe the same machine. Null inputs become empty strings, so an empty slot means
 * a missing component, and ValidCount counts the non-empty slots. Both comparisons match slots by
 * position with ordinal equality. ToJson and FromJson carry the id to and from the API, and
 * FromJson rejects components that are not hashes.
 */
using System;
using RalveTor.Licensing.Json;

namespace RalveTor.Licensing.Core
{
    /// <summary>
    /// 机器码：3 个单向散列的哈希分量（原始值由应用侧一次性哈希，永不离机），
    /// 加明文机器名（展示用，不参与判定）。
    /// 判定：两侧均 ≥2 个可比较分量时需 ≥2 个分量命中（单个分量匹配不算同一台）；
    /// 有一侧 <2 时退化为「两侧重合分量一致即同一台」。
    /// </summary>
    internal sealed class MachineId
    {
        public MachineId(string mg, string bb, string sd, string name)
        {
            Mg = mg ?? string.Empty;
            Bb = bb ?? string.Empty;
            Sd = sd ?? string.Empty;
            Name = name ?? string.Empty;
        }

        public string Mg { get; }
        public string Bb { get; }
        public string Sd { get; }
        public string Name { get; }
        public int ValidCount => (Mg.Length > 0 ? 1 : 0) + (Bb.Length > 0 ? 1 : 0) + (Sd.Length > 0 ? 1 : 0);

        /// <summary>
        /// Returns a new array on each access, always ordered Mg, Bb, Sd, so index i names the same
        /// component on both sides.
        /// </summary>
        private string[] Components => new[] { Mg, Bb, Sd };

        /// <summary>
        /// 宽松判定：两侧均 ≥2 个可比较分量时需 ≥2 个分量命中（单个分量匹配不算）；
        /// 有一侧 <2 时退化为分量较少一侧的有效分量全部相等即视为同一台。
        /// </summary>
        public static bool IsSameMachine(MachineId a, MachineId b)
        {
            if (a.ValidCount == 0 || b.ValidCount == 0)
            {
                return false;
            }
            if (a.ValidCount >= 2 && b.ValidCount >= 2)
            {
                // E.g. {x, y, z} against {x, q, z} matches in two slots and gives true; against
                // {x, q, r} only one slot matches, so false.
                return CountMatches(a, b) >= 2;
            }
            // Fallback when either side has fewer than two components; on a tie, a is taken as
            // fewer. Every non-empty slot of fewer must equal the other side's slot, and slots
            // empty in fewer are ignored. E.g. {x, y, z} against {x, -, -} gives true, and against
            // {w, -, -} gives false.
            var fewer = a.ValidCount <= b.ValidCount ? a : b;
            var other = ReferenceEquals(fewer, a) ? b : a;
            var fc = fewer.Components;
            var oc = other.Components;
            for (var i = 0; i < fc.Length; i++)
            {
                if (fc[i].Length > 0 && !string.Equals(fc[i], oc[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 严格判定：≥2 个分量必须两侧都有且命中（任一侧缺失该分量即不计入命中），不做宽松退化。
        /// </summary>
        public static bool IsSameMachineStrong(MachineId a, MachineId b)
        {
            return CountMatches(a, b) >= 2 && a.ValidCount >= 2 && b.ValidCount >= 2;
        }

        private static int CountMatches(MachineId a, MachineId b)
        {
            var ac = a.Components;
            var bc = b.Components;
            var matches = 0;
            for (var i = 0; i < ac.Length; i++)
            {
                // A slot counts only when a's value is non-empty and ordinally equal to b's, which
                // makes b's value non-empty too.
                if (ac[i].Length > 0 && string.Equals(ac[i], bc[i], StringComparison.Ordinal))
                {
                    matches++;
                }
            }
            return matches;
        }

        public JsonObject ToJson(bool includeName)
        {
            // All three keys are always written, empty strings included; the name is added only on
            // request.
            var o = new JsonObject()
                .Set(Strings.MachineGuidKey(), Mg)
                .Set(Strings.BaseBoardKey(), Bb)
                .Set(Strings.SystemDiskKey(), Sd);
            if (includeName)
            {
                o.Set(Strings.MachineNameKey(), Name);
            }
            return o;
        }

        /// <summary>
        /// 严格校验：分量必须是空串或合法哈希串，否则整体视为无效（返回 null）。
        /// </summary>
        public static MachineId FromJson(JsonObject json)
        {
            if (json == null)
            {
                return null;
            }
            var mg = json.GetString(Strings.MachineGuidKey()) ?? string.Empty;
            var bb = json.GetString(Strings.BaseBoardKey()) ?? string.Empty;
            var sd = json.GetString(Strings.SystemDiskKey()) ?? string.Empty;
            foreach (var c in new[] { mg, bb, sd })
            {
                // One malformed component invalidates the whole id rather than being dropped to
                // empty; the name is not checked.
                if (c.Length > 0 && !Sha256Hex.IsHash(c))
                {
                    return null;
                }
            }
            return new MachineId(mg, bb, sd, json.GetString(Strings.MachineNameKey()) ?? string.Empty);
        }
    }
}
