/*
 * Client for WMS Apis endpoints bound to one session and one warehouse, both fixed at
 * construction. The single-argument constructor takes the session from the current user context.
 * Each call wraps these values in an Args body as tk and whgid and sends it through the inherited
 * Push. The responses are discarded.
 */
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore;
using SCM.Contract;
using SCM.Contract.Configration;
using SCM.Contract.Cloud;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebApi;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Log;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Query;
using System.Dynamic;
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels.ApiRequest;

namespace SCM.WMS7.Proxy.ThirdParty
{
    public class WMSApisServiceClient : ServiceClient
    {
        private readonly string ssId;
        private readonly string whGid;
        public WMSApisServiceClient(string whGid)
            : this(UserContext.GetUserSessionID(), whGid)
        { }

        /// <summary>
        /// The base address is a fixed localhost path, not one read from configuration as the other
        /// clients do.
        /// </summary>
        public WMSApisServiceClient(string ssId, string whGid)
            : base("http://localhost/SCM.WMS7.Apis")
        {
            this.ssId = ssId;
            this.whGid = whGid;
        }

        /// <summary>
        /// 根据出库数据重算拣货位ABC
        /// </summary>
        /// <param name="id">数据主键</param>
        public void SkuPieceLocABCAnalysis(string id)
        {
            Push<object, Args<string>>("Api/SkuPieceLocOptimizeAdj/SkuPieceLocABCAnalysis", new Args<string>()
            { tk = ssId, whgid = whGid, v = id });
        }

        public void OrderChangeRetry()
        {
            // Only tk and whgid are set; the v member of Args keeps its default.
            Push<object, object>("Api/WES/OrderChangeRetry", new Args<string>()
            { tk = ssId, whgid = whGid });
        }
        
    }

}
