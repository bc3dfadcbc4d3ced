/*
 * Client for the WMS Apis service at a fixed local base address, used to call the SKU ABC analysis
 * and order-change retry routes. Each instance captures a session id (by default the current
 * user's) and a warehouse gid when it is built, and both methods send them as tk and whgid in an
 * Args body, adding the SKU id as v where one is needed. Replies are discarded, so the methods
 * return nothing.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Web;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Extensions;
using SCM.WMS7.Proxy.ApiClientEx;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// WMSApis
    /// </summary>
    public class WMSApisServiceClient : ServiceClient
    {
        readonly string ssId;
        readonly string whGid;

        /// <summary>
        /// ctor 构造方法
        /// </summary>
        public WMSApisServiceClient(string whGid)
            : this(Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), whGid)
        { }

        /// <summary>
        /// ctor 构造方法
        /// </summary>
        public WMSApisServiceClient(string ssId, string whGid)
            : base("http://localhost/SCM.WMS7.Apis")
        {
            this.ssId = ssId;
            this.whGid = whGid;
        }

        /// <summary>
        /// 货品ABC重新计算
        /// </summary>
        /// <returns></returns>
        public void SkuPieceLocABCAnalysis(string id)
        {
            this.Push<object, Args<string>>("Api/SkuPieceLocOptimizeAdj/SkuPieceLocABCAnalysis", new Args<string>() {
                tk=ssId,
                whgid=whGid,
                v=id
            });
        }

        /// <summary>
        /// 订单重新变化接口
        /// </summary>
        /// <returns></returns>
        public void OrderChangeRetry()
        {
            // The request type parameter is object, but the body is an Args<string> with only tk
            // and whgid set, so v stays null; the object reply is ignored.
            this.Push<object, object>("Api/WES/OrderChangeRetry", new Args<string>() {
                tk = ssId,
                whgid = whGid
            });
        }
    }
}
