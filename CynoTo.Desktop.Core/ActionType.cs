/*
 * Names the next step a caller should take after an operation, such as reporting an error,
 * subscribing or downloading.
 */
namespace CynoTo.Desktop
{
    public enum ActionType
    {
        None,
        Repeat,
        ReportError,
        Login,
        TerminalLogin,
        Register,
        Verify,
        Subscribe,
        SelectDataSet,
        SelectDataSubset,
        CheckForUpdate,
        Download,
        DownloadImages,
        BeginApp,
        ResetApp,
        DownloadData
    }
}
