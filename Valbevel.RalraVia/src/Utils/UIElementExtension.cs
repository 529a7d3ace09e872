/*
 * Searches a WPF visual tree depth-first and returns the first element of type T, checking the
 * start element itself first.
 */
using System.Windows;
using System.Windows.Media;

namespace Valbevel.RalraVia.Utils
{
    public static class UIElementExtension
    {
        public static T FindVisualChild<T>(this UIElement parentControl) where T : UIElement
        {
            // A null input gives null, and a start element that already is a T is returned as is.
            if (parentControl == null || parentControl is T)
            {
                return (T) parentControl;
            }

            var childrenCount = VisualTreeHelper.GetChildrenCount(parentControl);

            for (var i = 0; i < childrenCount; i++)
            {
                // Children that are not UIElement become null here and return null from the
                // recursive call, so they are skipped.
                var child = VisualTreeHelper.GetChild(parentControl, i) as UIElement;
                var ret = FindVisualChild<T>(child);

                if (ret != null)
                {
                    return ret;
                }
            }

            return default(T);
        }
    }
}
