/*
 * Plain data for one classifier entry (code, name, Revit category number and depth level), plus
 * the event arguments that carry a selected classifier view model up its tree.
 */
using System;

namespace Valbevel.RalraVia.ViewModels
{
    public class ClassificationItem
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public long CategoryId { get; set; }

        public UInt32 Level { get; set; }
    }

    public class ClassificationItemEventArgs : EventArgs
    {
        public ClassificationItemViewModel SelectedItem { get; }

        public ClassificationItemEventArgs(ClassificationItemViewModel item)
        {
            this.SelectedItem = item;
        }
    }
}
