/*
 * Enumerates entity kinds, such as brands, generics, synonyms, categories and companies.
 */
namespace CynoTo.Desktop
{
    public enum EntityType
    {
        Brand, Generic, GenericSynonym, TheraCtg, Content, ContentSynonym, DrugCtg, Company, Miscellaneous, UnIdentified, ItemCtg, Misc
    }

}
