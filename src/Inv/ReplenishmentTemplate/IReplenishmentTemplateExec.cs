using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.ReplenishmentTemplate;

/// <summary>
/// 补货模板执行器
/// </summary>
public interface IReplenishmentTemplateExec
{
    /// <summary>
    /// 初始化预览数据的条件
    /// </summary>
    /// <param name="template">补货模板</param>
    /// <param name="preViewDTOs">补货计算后的预览数据集合</param>
    void Init(replenishment_template template,List<ReplenishmentPreViewDTO> preViewDTOs);

    /// <summary>
    /// 计算补货预览数据
    /// </summary>
    /// <param name="replenishmentPreViewDTO">补货模板的计算结果</param>
    /// <returns></returns>
    ReplenishmentPreViewDTO CalcPreView(ReplenishmentPreViewDTO replenishmentPreViewDTO);

    /// <summary>
    /// Tells whether the calculated preview requires a replenishment.
    /// </summary>
    bool IsNeedRep(ReplenishmentPreViewDTO result);

    /// <summary>
    /// Lists the inventory to draw on for the replenishment in this preview.
    /// </summary>
    List<ReplenishmentRenturnInv> GetRepInvs(ReplenishmentPreViewDTO replenishmentPreViewDTO);
}
