/*
 * Tracks a named parameter's enabled flag against the value it was created with.
 */
namespace Valbevel.RalraVia.VMProxy
{
    public class ParameterEnableSettings
    {
        private bool _initialEnabled;
        private bool _isEnabled;

        public ParameterEnableSettings(string name, bool isEnabled)
        {
            Name = name;
            _initialEnabled = _isEnabled = isEnabled;
        }

        public string Name { get; }

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    // IsChanged compares against the value given at construction, not the previous
                    // one: created true and set false gives true, and setting it back to true
                    // gives false again.
                    IsChanged = _isEnabled != _initialEnabled;
                }
            }
        }

        public bool IsChanged { get; private set; }
    }
}
