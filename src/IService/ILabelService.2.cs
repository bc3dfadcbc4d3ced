using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{

    /// <summary>
    /// 标签规则业务操作接口，实现标签管理，
    /// </summary>
    public interface ILabelService
    {
        /// <summary>
        /// 查询所有的标莸
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<label> Search(SearchParameters searchParameters);

        /// <summary>
        /// 依据ID获取标签规则
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        string Create(string ruleId);

        /// <summary>
        /// 依据类型获取标签规则
        /// </summary>
        /// <param name="ruleType"></param>
        /// <returns></returns>
        string CreateByType(string ruleType);

        /// <summary>
        /// 依据类型获取多个标签规则
        /// </summary>
        /// <param name="ruleType"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        List<string> CreateByType(string ruleType,int count=1);
    }
}
