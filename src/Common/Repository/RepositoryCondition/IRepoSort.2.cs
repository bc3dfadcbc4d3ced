/*
 * Supplies a sort clause as a string through GetSort.
 */
namespace SCM.WMS7.Service.Common.Repository.RepositoryCondition
{
    public interface IRepoSort
    {
        string GetSort();
    }
}
