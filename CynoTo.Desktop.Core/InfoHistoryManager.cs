/*
 * Keeps one shared back/forward history of entity view models: adding after stepping back drops
 * the forward entries, and the previous/next methods move a cursor that stops at either end.
 */
using System.Collections.Generic;
using CynoTo.Desktop.ViewModels;

namespace CynoTo.Desktop
{
    public static class InfoHistoryManager
    {
        #region Properties
        public static List<EntityViewModel> HistoryEntityList { get; set; }
        public static int CurrentIndex { get; set; }
        #endregion

        #region Methods
        public static void AddNewEntity(EntityViewModel entity)
        {
            if (HistoryEntityList is null)
            {
                HistoryEntityList = new List<EntityViewModel>();
                // Starts at -1 so the increment below puts the first entry at index 0.
                CurrentIndex = -1;
            }
            else if (CurrentIndex != HistoryEntityList.Count - 1)
            {
                // Example: with 5 entries and CurrentIndex 2, this removes indices 3 and 4 before
                // the append.
                HistoryEntityList.RemoveRange(CurrentIndex + 1, HistoryEntityList.Count - CurrentIndex - 1);
            }
            HistoryEntityList.Add(entity);
            CurrentIndex++;
        }

        public static EntityViewModel GoToPreviousEntity()
        {
            if (CurrentIndex != 0)
                CurrentIndex--;
            return HistoryEntityList[CurrentIndex];
        }

        public static EntityViewModel GoToNextEntity()
        {
            if (CurrentIndex != HistoryEntityList.Count - 1)
                CurrentIndex++;
            return HistoryEntityList[CurrentIndex];
        }

        public static void ResetHistory()
        {
            // CurrentIndex is left as is; the next AddNewEntity sees the null list and sets it
            // back to -1.
            HistoryEntityList = null;
        }
        #endregion
    }
}
