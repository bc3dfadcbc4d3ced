using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheCartonRuleRelatedData
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ruleId"></param>
        void Register(string ruleId);
        /// <summary>
        /// 获取整合DTO
        /// </summary>
        /// <returns></returns>
        carton_rule Get();

        /// <summary>
        /// Takes no rule id. It relies on the id passed to Register.
        /// </summary>
        List<carton_rule_detail> GetDetails();
    }
}
