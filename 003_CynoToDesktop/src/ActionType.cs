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
        DownloadData,
        // The startup view model reads these steps under the names below.
        Error = ReportError,
        Reset = ResetApp,
        DownloadFromBlobStorage = Download,
        Terminal = TerminalLogin,
        GetDownloadToken = SelectDataSet,
        DownloadFiles = DownloadData,
        ImageDownloadComplete = DownloadImages,
        ApplicationReady = BeginApp
    }
}
