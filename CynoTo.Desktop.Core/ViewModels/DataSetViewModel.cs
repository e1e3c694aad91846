/*
 * Wraps data set models and the lists AppProfileManager exposes as view-model objects for display.
 * The model-based constructor copies the id and name and converts nested subsets recursively. The
 * static properties build new lists from AppProfileManager on every read. ToString returns the
 * name, so a bound control can show an instance as text.
 */
using System.Collections.Generic;
using CynoTo.WebApiModels.JsonDataModel;
using CynoTo.Desktop.BLL;

namespace CynoTo.Desktop.ViewModels
{
    public class DataSetViewModel
    {
        #region Properties

        public int DataSetId
        {
            get;
            set;
        }

        public string DataSetName
        {
            get;
            set;
        }

        #endregion

        #region Subsets

        public List<DataSetViewModel> Subsets
        {
            get;
            set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Recursion follows DataSubsets to any depth. A null DataSubsets leaves Subsets null
        /// rather than empty, so callers must check before iterating.
        /// </summary>
        public DataSetViewModel(DataSetModel dataSet)
        {
            this.DataSetId = dataSet.DataSetId;
            this.DataSetName = dataSet.DataSetName;

            if (dataSet.DataSubsets != null)
            {
                this.Subsets = new List<DataSetViewModel>();
                foreach (DataSetModel subset in dataSet.DataSubsets)
                {
                    this.Subsets.Add(new DataSetViewModel(subset));
                }
            }
        }

        public DataSetViewModel(int dataSetId, string dataSetName)
        {
            this.DataSetId = dataSetId;
            this.DataSetName = dataSetName;
        }

        public DataSetViewModel()
        {

        }

        #endregion

        public override string ToString()
        {
            return this.DataSetName;
        }

        /// <summary>
        /// Unlike the model constructor, this copies only one level. Each free data set gets a
        /// non-null Subsets list, and its children carry only an id and name, so their own Subsets
        /// stay null.
        /// </summary>
        public static List<DataSetViewModel> FreeDataset
        {
            get
            {
                var freeDataSets = new List<DataSetViewModel>();
                foreach (var set in AppProfileManager.FreeDataSets)
                {
                    var freeDataset = new DataSetViewModel(set.DataSetId, set.DataSetName);
                    freeDataset.Subsets = new List<DataSetViewModel>();
                    if (set.DataSubsets != null)
                    {
                        set.DataSubsets.ForEach(x =>
                        {
                            freeDataset.Subsets.Add(new DataSetViewModel()
                            {
                                DataSetId = x.DataSetId,
                                DataSetName = x.DataSetName
                            });
                        });
                    }
                    freeDataSets.Add(freeDataset);
                }
                return freeDataSets;

            }
        }

        /// <summary>
        /// A new copy is built on each read, so changes made to the returned object are not kept.
        /// </summary>
        public static DataSetViewModel SelectedDataSubset
        {
            get
            {
                return new DataSetViewModel(AppProfileManager.SelectedDataSubset);
            }
        }


        /// <summary>
        /// Returns an empty list, not null, when AppProfileManager.AllSubsets is null. Each entry
        /// is converted with its full nested subset tree.
        /// </summary>
        public static List<DataSetViewModel> AllSubsets
        {
            get
            {
                var allSubsets = new List<DataSetViewModel>();
                if (AppProfileManager.AllSubsets != null)
                {
                    foreach (DataSetModel subset in AppProfileManager.AllSubsets)
                    {
                        allSubsets.Add(new DataSetViewModel(subset));
                    }
                }
                return allSubsets;
            }
        }
    }
}
