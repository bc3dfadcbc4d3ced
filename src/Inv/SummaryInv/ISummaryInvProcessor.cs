using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.SummaryInv;

/// <summary>
/// 汇总库存处理器
/// </summary>
public interface ISummaryInvProcessor
{
    /// <summary>
    /// 初始化参数
    /// </summary>
    /// <param name="summaryDimension">汇总维度</param>
    void Init(List<string> summaryDimension);

    /// <summary>
    /// 汇总
    /// </summary>
    /// <param name="invs"></param>
    /// <param name="isUsedFirstInv">是否用来首个库存信息作为debugId</param>
    /// <returns></returns>
    List<vinventory> Summary(List<vinventory> invs,bool isUsedFirstInv=false);


    /// <summary>
    /// Maps summarised rows back to their original inventory rows.
    /// </summary>
    List<vinventory> OrignalMapping(List<vinventory> invs);

}
