/*
 * Declares the contract for searching label records and for making label strings from a rule id or
 * from a rule type.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ILabelService
    {
        /// <summary>
        /// 根据SearchParameters返回一个动态模型的列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<label> Search(SearchParameters searchParameters);
        string Create(string ruleId);
        string CreateByType(string ruleType);
        /// <summary>
        /// A call that passes only ruleType binds to the single-string overload, so count must be
        /// given to get a list.
        /// </summary>
        List<string> CreateByType(string ruleType, int count = 1);
    }
}
