using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Common.SuggestLoc
{
    /// <summary>
    ///  上架建议库位工厂
    /// </summary>
    public class PutawaySuggestLocFactory
    {
    }
}
