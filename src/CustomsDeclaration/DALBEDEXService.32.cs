/*
 * Nests a plain holder of three strings in the partial service class; it has no logic of its own.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        public class YN_ORDER_TYPE
        {
            /// <summary>
            /// All three properties start as null and are never checked here.
            /// </summary>
            public string ORDER_TYPE { get; set; }
            public string ORDER_TYPE_SYS { get; set; }
            public string ORDER_TYPE_SC { get; set; }
        }
    }
}
