using System.ComponentModel;

namespace SCM.WMS7.Service.ModuleTip
{
    public interface ITipMouduleFactory
    {
        /// <summary>
        /// 创建提示内容的提供
        /// </summary>
        /// <param name="module"></param>
        /// <returns></returns>
        ITip CreateTipProvide(TipModule module);
    }

    /// <summary>
    /// Only Receive is defined, so it is the only module CreateTipProvide gets.
    /// </summary>
    public enum TipModule
    {
        /// <summary>
        /// 收货
        /// </summary>
        [Description("收货")]
        Receive
    }
}
