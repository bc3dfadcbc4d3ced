/*
 * Declares cached data for one inv_random_count_rule, registered by rule id and read back through
 * Get.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheInvRandomCountRuleRelatedData
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ruleId"></param>
        void Register(string ruleId);

        inv_random_count_rule Get();
    }
}
