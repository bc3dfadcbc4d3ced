using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出库
    /// </summary>
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
    }
}
