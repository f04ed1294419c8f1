// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The id of an element in a document. Ids compare by value; ToString gives the number.
    /// Ids made from a <see cref="BuiltInCategory"/> carry the category's (negative) number.
    /// </summary>
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        private readonly long value;

        public ElementId(long id)
        {
            value = id;
        }

        public ElementId(BuiltInCategory category)
        {
            value = (long)category;
        }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public bool Equals(ElementId other) => other is not null && other.value == value;

        public override bool Equals(object obj) => obj is ElementId other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();

        public int CompareTo(ElementId other) => other is null ? 1 : value.CompareTo(other.value);

        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId left, ElementId right)
        {
            if (left is null)
            {
                return right is null;
            }

            return left.Equals(right);
        }

        public static bool operator !=(ElementId left, ElementId right) => !(left == right);

        internal long Number => value;
    }
}
