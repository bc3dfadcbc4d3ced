/*
 * Supplies a where clause as a string through GetWhere.
 */
namespace SCM.WMS7.Service.Common.Repository.RepositoryCondition
{
    public interface IRepoWhere
    {
        string GetWhere();
    }
}
