using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.DataProvide;

/// <summary>
/// 关联组件数据提供器
/// </summary>
public interface IComponentRelationDataProvide
{
    /// <summary>
    /// 初始化数据
    /// </summary>
    /// <param name="ruleIds"></param>
    void Init(List<string> ruleIds);

    /// <summary>
    /// 获取过滤组件信息
    /// </summary>
    /// <returns></returns>
    List<inv_filter_component> GetFilterComponent();
}
