// Stand-in for the host's API (Autodesk.Revit.Exceptions): the exceptions the host throws to the add-in.
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message = null) : base(message) { }
    }

    /// <summary>Thrown by a pick when the user presses Esc (here: when no answer is queued).</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message = "The user aborted the pick operation.") : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message = null) : base(message) { }
    }

    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message = null) : base(message) { }
    }

    public class ArgumentOutOfRangeException : ArgumentException
    {
        public ArgumentOutOfRangeException(string message = null) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message = null) : base(message) { }
    }
}
