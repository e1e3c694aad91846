/*
 * Plain data holder for an interaction category's id, name and type, together with a generic name.
 */
namespace CynoTo.Desktop.DataAccess
{
    class DrugModel
    {
        public int DrugInteractCtgID { get; set; }
        public string DrugInteractCtgName { get; set; }
        public string DrugInteractCtgType { get; set; }
        public string GenericName { get; set; }
    }
}
