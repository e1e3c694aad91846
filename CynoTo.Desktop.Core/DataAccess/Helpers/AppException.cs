using System;

namespace CynoTo.Desktop.DataAccess.Helpers
{
    /// <summary>
    /// Thrown by the local server's data access when a database call fails beyond its own
    /// handling.
    /// </summary>
    public class AppException : Exception
    {
    }
}
