using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Repository.RepositoryCondition
{
    /// <summary>
    /// solr 查询条件设置
    /// 通过特性注入，方便通过Condition特性（贯穿前端界面和后端查询），控指定制条件
    /// </summary>
    public interface IRepoWhere
    {
        /// <summary>
        /// 获得本查询条件 的sql
        /// </summary>
        string GetWhere();
    }
}
