/*
 * Returns a sort clause as a string, just as IRepoWhere returns its where clause as a string.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Common.Repository.RepositoryCondition
{
    /// <summary>
    /// solr 排序条件设置
    /// </summary>
    public interface IRepoSort
    {
        string GetSort();
    }
}
