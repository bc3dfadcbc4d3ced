using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Setting.AllocateRule;

namespace SCM.WMS7.Service.Inv.InvProvide;

/// <summary>
/// 所有库存分配流程均基于此接口
/// </summary>
public interface IHasLog
{
    /// <summary>
    /// Allocation steps write their trace lines into the log given here.
    /// </summary>
    void SetLog(Log.IBusinessListLog log);
}

/// <summary>
/// 库存获取规则
/// </summary>
public interface IInvProvide
{
    /// <summary>
    /// 当前库存分配规则
    /// </summary>
    allocate_rule_detail Rule { get; }

    /// <summary>
    /// 剩余未分配数量
    /// </summary>
    decimal SurplusQty { get; set; }
    /// <summary>
    /// 获取库存信息
    /// </summary>
    /// <returns>库存信息，每次返回一条规则下的所满足条件的库存列表</returns>
    IEnumerable<List<vinventory>> GetInvs();

    /// <summary>
    /// Turns the selected inventory rows into allocation results for the current Rule.
    /// </summary>
    List<AllocateInvData> GetAllocateInvDatas(List<vinventory> invs);
}
