using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Dapper;

using Quantum.Framework.DataAccess;
using Quantum.Framework.Utility;
using Quantum.Framework.Common.Logging;
using Quantum.Framework.DataAccess.Util;
using Quantum.Framework.Common.Loop;
using Quantum.Framework.Messaging;
using Quantum.FrameWorkCore.Services;
using Quantum.FrameWorkCore.BaseClass.DTO.Message;
using Quantum.FrameWorkCore.Core;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.BaseClass.Service;

using SCM.ModelCloud.Models;
using SCM.ContractCloud.IDAL;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit.Api;
using SCM.WMS7.DTO.Query.Api;
using SCM.WMS7.DTO.Query.Api.WCS;
using SCM.WMS7.DTO.Query.Api.MCS;
using SCM.WMS7.DAL;

using SCM.Common.Configration;
using SCM.WMS7.Interactive.AGV.MCS.Service.IService;
using SCM.WMS7.Interactive.AGV.MCS.Service.Service;
using SCM.WMS7.Interactive.AGV.MCS.Service;

/// <summary>
/// 基础信息管理
/// </summary>
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

    }
}
