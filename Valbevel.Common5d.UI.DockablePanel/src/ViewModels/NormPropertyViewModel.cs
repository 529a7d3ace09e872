/*
 * Immutable name and value pair for one norm property, with an optional error message that decides
 * its validity.
 */
namespace Valbevel.Common5d.UI.DockablePanel.ViewModels
{
    public class NormPropertyViewModel
    {
        public NormPropertyViewModel(string name, string value, string errorInfo = null)
        {
            Name = name;
            Value = value;
            // A null error becomes empty, so IsValid is true when none is given.
            ErrorInfo = errorInfo ?? string.Empty;
        }

        public string Name { get; }

        public string Value { get; }

        public bool IsValid => string.IsNullOrEmpty(ErrorInfo);

        public string ErrorInfo { get; }
    }
}
