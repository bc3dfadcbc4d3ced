/*
 * Tip provider selection by module; Receive is the only module listed.
 */
namespace SCM.WMS7.Service.ModuleTip;

/// <summary>
/// 简要提示
/// </summary>
public enum TipModule
{
    [System.ComponentModel.Description("收货")]
    Receive
}

public interface ITipMouduleFactory
{
    ITip CreateTipProvide(TipModule module);
}
