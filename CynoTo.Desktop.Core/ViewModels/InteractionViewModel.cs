/*
 * Builds the list of interactions shown for the selected interactors. Each selected interactor is
 * expanded to generic ids: a brand gives its generics, anything else gives its own id.
 * InteractionMaster is queried once for the distinct ids, and each returned interaction becomes
 * one row for every pair of different interactors owning its first and second generic.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CynoTo.Desktop.DataAccess;

namespace CynoTo.Desktop.ViewModels
{
    /// <summary>
    /// One interaction between two of the selected interactors. The static list holds the
    /// interactions among EntityViewModel.SelectedInteractors.
    /// </summary>
    public class InteractionViewModel
    {
        public string FirstInteractor { get; set; }
        public string SecondInteractor { get; set; }
        public string Severity { get; set; }
        public string Effect { get; set; }
        public string Mechanism { get; set; }
        public string Management { get; set; }

        /// <summary>
        /// A new collection replaces this one on every update and on Reset, so views must be given
        /// the new instance again, as MainPage.RefreshInteractions does.
        /// </summary>
        public static ObservableCollection<InteractionViewModel> Interactions { get; private set; }

        /// <summary>
        /// A selected brand brings its generics, any other interactor its own id. Each interaction
        /// between generics of two different interactors is listed under their titles.
        /// </summary>
        public static void UpdateInteractions()
        {
            // The list is replaced before the null check, so a null selection leaves an empty list
            // rather than the previous rows.
            Interactions = new ObservableCollection<InteractionViewModel>();
            if (EntityViewModel.SelectedInteractors == null)
            {
                return;
            }

            // A list of pairs is used instead of a dictionary because one generic id can belong to
            // several selected interactors, such as two brands sharing a generic.
            var genericOwners = new List<KeyValuePair<int, EntityViewModel>>();
            foreach (var interactor in EntityViewModel.SelectedInteractors)
            {
                var genericIds = interactor.Type == EntityType.Brand ? interactor.BrandGenericIds : new List<int> { interactor.Id };
                genericIds.ForEach(id => genericOwners.Add(new KeyValuePair<int, EntityViewModel>(id, interactor)));
            }

            // Distinct asks for each generic only once, even when several interactors share it.
            var interactions = InteractionMaster.GetInteractionsByGenericsSync(genericOwners.Select(x => x.Key).Distinct().ToList());
            foreach (var interaction in interactions)
            {
                foreach (var first in genericOwners.Where(x => x.Key == interaction.FirstGeneric))
                {
                    // Owners are compared by reference, which drops interactions inside one
                    // interactor. Example: brand A owns generics {1,2} and brand B owns {1}. An
                    // interaction (1,2) gives first owners A and B and second owner A. The pair
                    // A–A is skipped, and B–A becomes a single row.
                    foreach (var second in genericOwners.Where(x => x.Key == interaction.SecondGeneric && x.Value != first.Value))
                    {
                        Interactions.Add(new InteractionViewModel
                        {
                            FirstInteractor = first.Value.Title,
                            SecondInteractor = second.Value.Title,
                            Severity = interaction.Severity,
                            Effect = interaction.Effect,
                            Mechanism = interaction.Mechanism,
                            Management = interaction.Management
                        });
                    }
                }
            }
        }

        public static void Reset()
        {
            Interactions = new ObservableCollection<InteractionViewModel>();
        }
    }
}
