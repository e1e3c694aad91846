/*
 * Declares an enum with three named values.
 */
namespace CynoTo.Desktop.DataAccess
{
    public enum ConfigTitle
    {
        /// <summary>
        /// Underlying values follow declaration order from 0 to 2, so reordering changes them.
        /// </summary>
        serverRootUrl,
        applicationVersion,
        applicationId
    }
}
