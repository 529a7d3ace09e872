// Stand-in for the host's API (in-memory): element ids.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A long-based element id, compared by value. Built-in ids (categories, built-in parameters,
    /// the project information element) are negative; elements made in a document get positive ids.
    /// </summary>
    public class ElementId : IEquatable<ElementId>
    {
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public ElementId(long id)
        {
            Value = id;
        }

        public long Value { get; }

        public bool Equals(ElementId other)
        {
            return !(other is null) && other.Value == Value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ElementId);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public static bool operator ==(ElementId left, ElementId right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(ElementId left, ElementId right)
        {
            return !(left == right);
        }
    }
}
