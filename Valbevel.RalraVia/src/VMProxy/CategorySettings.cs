/*
 * Describes one Revit built-in category as a selectable row that carries its parameter enable
 * settings. Sel raises change notifications through the base Set helper, and ToString returns Name
 * for display. Equality and hashing use only Id, so two instances for the same category count as
 * equal in sets and dictionaries whatever their Name, Sel or parameter list.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Valbevel.CommonUI.Mvvm;

namespace Valbevel.RalraVia.VMProxy
{
    public class CategorySettings : ObservableObject
    {
        private bool _sel;

        public CategorySettings(BuiltInCategory id, string name, List<ParameterEnableSettings> categoryParams, bool sel = true)
        {
            Id = id;
            Name = name;

            CategoryParameters = categoryParams;

            _sel = sel;
        }

        public BuiltInCategory Id { get; }
        public string Name { get; }

        public List<ParameterEnableSettings> CategoryParameters { get; }

        public bool Sel
        {
            get { return _sel; }
            set { Set(ref _sel, value); }
        }

        public override string ToString()
        {
            return Name;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            // The runtime types must match exactly, so a derived instance never equals a base
            // instance even when both have the same Id.
            if (this.GetType() != obj.GetType())
            {
                return false;
            }

            return CheckEquality(this, (CategorySettings)obj);
        }

        protected static bool CheckEquality(CategorySettings first, CategorySettings second)
        {
            return first.Id == second.Id;
        }
    }
}
