// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.Runtime): the exception the drawing API throws.
namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        OK = 0,
        InvalidInput,
        KeyNotFound,
        DuplicateKey,
        WasErased,
        NotOpenForWrite,
        FileNotFound,
        NotApplicable,
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus)
            : this(errorStatus, errorStatus.ToString()) { }

        public Exception(ErrorStatus errorStatus, string message)
            : base(message)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }
}
