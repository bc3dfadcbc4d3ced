using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CacheClient.Contract.CacheClientAbstract;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Filter;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.Enum;
using Quantum.FrameWorkCore.EFEx.EFBase;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.PageModelEx;
using Quantum.FrameWorkCore.RootLibrary;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.DataService.IService;
using SCM.Contract.Configration.IService;
using SCM.Contract.WebApi.DataService.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result.Wave;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.MsgCenter.MsgService;
using SCM.WMS7.DTO.Query.OfOrderTrackQuery;
using SCM.WMS7.Service.ExpRecord;
using MySqlConnector;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 发货作业服务类
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
    }
}
