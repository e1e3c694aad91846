/*
 * Extension methods that clear in-memory view-model and history state, either alone or after a
 * full application reset.
 */
namespace CynoTo.Desktop
{
    using System.Threading.Tasks;
    using System.Windows.Controls;

    using CynoTo.Desktop.BLL;
    using CynoTo.Desktop.ViewModels;

    public static class ExtensionProvider
    {
        public static async Task ResetApplication(this MainPage page)
        {
            // The update timer stops before the reset is awaited, and in-memory data is cleared
            // only after the reset finishes.
            page.StopUpdateCheckTimer();
            await AppProfileManager.ResetApplication();

            ResetDataInMemory();
        }

        public static void ResetDataSoft(this Page page)
        {
            ResetDataInMemory();
        }

        private static void ResetDataInMemory()
        {
            EntityViewModel.Reset();
            InteractionViewModel.Reset();
            InfoHistoryManager.ResetHistory();
        }
    }
}
