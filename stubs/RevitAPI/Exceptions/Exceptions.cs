// Stand-in for the host's API (in-memory): the host's exception types.
// Each derives from its System counterpart, so a catch of either kind sees it.
namespace Autodesk.Revit.Exceptions
{
    public class InvalidOperationException : System.InvalidOperationException
    {
        public InvalidOperationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when the model is changed while no transaction is open.
    /// </summary>
    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message)
            : base(message)
        {
        }
    }

    public class ArgumentException : System.ArgumentException
    {
        public ArgumentException(string message)
            : base(message)
        {
        }

        public ArgumentException(string message, string paramName)
            : base(message, paramName)
        {
        }
    }

    public class ArgumentNullException : System.ArgumentNullException
    {
        public ArgumentNullException(string paramName)
            : base(paramName)
        {
        }
    }
}
