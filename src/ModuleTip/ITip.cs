using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.ModuleTip;

/// <summary>
/// 简要提示
/// </summary>
public interface ITip
{
    /// <summary>
    /// 获取提示语
    /// </summary>
    /// <returns></returns>
    string GetTip(TipDataSource data);
}
