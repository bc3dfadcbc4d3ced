using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.SummaryInv
{
    /// <summary>
    /// 汇总库存数量
    /// </summary>
    public interface ISummaryInvProcessor
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="summaryDimension"></param>
        void Init(List<string> summaryDimension);
        /// <summary>
        /// 库存汇总
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="isUsedFirstInv"></param>
        /// <returns></returns>
        List<vinventory> Summary(List<vinventory> invs, bool isUsedFirstInv = false);
        /// <summary>
        /// 还原映射库存
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        List<vinventory> OrignalMapping(List<vinventory> invs);
    }
}
