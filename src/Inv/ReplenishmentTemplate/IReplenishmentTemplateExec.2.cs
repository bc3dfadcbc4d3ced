using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.ReplenishmentTemplate
{
    /// <summary>
    /// 补货执行
    /// </summary>
    public interface IReplenishmentTemplateExec
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="template"></param>
        void Init(replenishment_template template, List<ReplenishmentPreViewDTO> preViewDTOs);

        /// <summary>
        /// 计算补货视图
        /// </summary>
        /// <returns></returns>
        ReplenishmentPreViewDTO CalcPreView(ReplenishmentPreViewDTO replenishmentPreViewDTO);

        /// <summary>
        /// 根据补货视图判断是否需要补货
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        bool IsNeedRep(ReplenishmentPreViewDTO result);

        /// <summary>
        /// Works from a preview such as the one CalcPreView returns. IsNeedRep on that same preview
        /// tells whether replenishment is wanted.
        /// </summary>
        List<ReplenishmentRenturnInv> GetRepInvs(ReplenishmentPreViewDTO replenishmentPreViewDTO);

    }
}
