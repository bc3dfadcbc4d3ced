using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ExceptionServices;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Receiving.Processor.AutoReceiveProcessor;
using System.Security.Principal;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Core.NetCore.Api;
using SCM.WMS7.Service.Common.Cache.EventSource;
using SCM.WMS7.Service.Common.ViewServices;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Enum;
using SCM.WMS7.Service.DBOperateExt;
using SCM.Contract.Common;
using SCM.WMS7.Service.Common.AutoData;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 终端操作的APP服务
    /// </summary>
    public class TerminalOperateAPPService : AppServiceBase
    {
        /// <summary>
        /// 首次扫描的记录
        /// </summary>
        TerminalOperateQueryDTO firstScanRecord;
        /// <summary>
        /// 操作统计信息
        /// </summary>
        TerminalOperateStatisticsEditDTO statisticsInfo;
        /// <summary>
        /// 服务代理
        /// </summary>
        ITerminalOperateService serviceProxy = new TerminalOperateService();
    }
}
