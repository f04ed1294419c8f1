/*
 * Supplies the naming and dimension rules: it ranks parameter names against a fixed priority list,
 * removes duplicates while keeping order, picks the widest structural layer, gives that layer the
 * whole change in total width, finds the next free numbered type name and validates entered
 * values. Every name comparison ignores case. The exception is Sort's grouping, which uses the
 * default exact comparer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace RenameFamily.Core
{
    internal static class DimensionRules
    {
        // 常用参数排前面；其余保持原始顺序。
        private static readonly string[] Priority =
        {
            StringTable.ThicknessNameA(), StringTable.PriorityNameOne(), StringTable.PriorityNameTwo(),
            StringTable.PriorityNameThree(), StringTable.PriorityNameFour(), StringTable.TotalThicknessName(),
            StringTable.PriorityNameFive(), StringTable.PriorityNameSix()
        };

        private static int Rank(string name)
        {
            int index = Array.FindIndex(Priority, item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
            // Unlisted names get int.MaxValue, so they sort after every listed name.
            if (index < 0) return int.MaxValue;
            else return index;
        }

        public static bool IsPriority(string name) => Rank(name) != int.MaxValue;

        /// <summary>
        /// GroupBy keeps the first item for each exact name. OrderBy is a stable sort, so items of
        /// equal rank, including every unlisted one, keep their input order.
        /// </summary>
        public static System.Collections.Generic.List<T> Sort<T>(IEnumerable<T> items, Func<T, string> name)
            => items.GroupBy(name).Select(group => group.First())
                .OrderBy(item => Rank(name(item))).ToList();

        public static bool RepeatsTotalThickness(string name) => Array.Exists(
            new[] { StringTable.TotalThicknessName(), StringTable.ThicknessNameA(), StringTable.ThicknessNameB() },
            item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));

        // 取宽度最大的结构层。
        public static int? StructureLayer(IList<(bool Structure, double Width)> layers)
        {
            int? index = null;
            for (int i = 0; i < layers.Count; i++)
                if (layers[i].Structure && (index == null || layers[i].Width > layers[index.Value].Width))
                    index = i;
            return index;
        }

        // 总宽的变化量整体落到该层上。
        public static double NewLayerWidth(double layerWidth, double totalWidth, double newTotalWidth)
            => layerWidth + newTotalWidth - totalWidth;

        public static string NextTypeName(string name, IEnumerable<string> others)
        {
            var existing = others.ToList();
            int space = name.LastIndexOf(' ');
            // For "Wall 3" the base is "Wall" and the search starts at 4. Requiring space > 0
            // rejects a leading space. "Wall -1" parses, but since -1 < 0 the whole name becomes
            // the base and the search starts at 2.
            bool numbered = int.TryParse(name.Substring(space + 1), out var parsed) && space > 0 && parsed >= 0;
            var baseName = numbered ? name[..space] : name;
            int number = numbered ? parsed + 1 : 2;
            while (IsNameTaken(baseName + StringTable.CopySuffixSeparator() + number, existing)) number++;
            return baseName + StringTable.CopySuffixSeparator() + number;
        }

        public static bool IsNameTaken(string name, IEnumerable<string> others)
            => others.Any(other => string.Equals(other, name, StringComparison.OrdinalIgnoreCase));

        public static string Check(string name, double? value)
        {
            if (value == null) return name + StringTable.MissingValueSuffix();
            // The negated comparison also catches NaN. The method returns null only for a positive
            // value.
            if (!(value > 0)) return name + StringTable.NonPositiveSuffix();
            return null;
        }
    }
}
