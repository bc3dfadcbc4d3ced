using AutoMapper;
using Dapper;
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.ViewModels;
using Quantum.FrameWorkCore.Config;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.LogEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration;
using SCM.Contract.Configration.DTO;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log.Enums;
using SCM.Contract.Mobile.DTO;
using SCM.Contract.Mobile.Enums;
using SCM.Contract.RoleManage;
using SCM.Contract.WebApi.Enums;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.DTO.Shared;
using SCM.Contract.WMS7.Enums;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Business.DemandManage;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.DataImport.ReflectionImport;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Shared;
using SCM.WMS7.Service.Tools;
using static Quantum.FrameWorkCore.JsonEx.JsonConvert;
using System.Collections.Generic;
using System.Net.Http;
using System.ServiceModel.Channels;
using System.Linq.Expressions;
using Job.DAL;
using SCM.WMS7.Service.Cloud;
using static System.Collections.Specialized.BitVector32;
using SCM.WMS7.Service.Mobile.Outbound;
using Panda.DynamicWebApi.Attributes;
using System.Collections.Concurrent;
using SCM.WMS7.Service.BaseFunction;
using SCM.WMS7.Service.Business.MobileInbound;
using SCM.WMS7.Service.Mobile.Outbound.Context;
using Quantum.FrameWorkCore.Migration;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库
    /// </summary>
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="shippingorderids">出库单Id(用 , 链接)</param>
        /// <param name="ExecStep">步骤</param>
        /// <param name="IsForward">是否向前</param>
        /// <returns></returns>
        public delegate string SaveDelegate(string shippingorderids, int ExecStep, bool IsForward, List<SyncResult> ResList, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null, object condition = null, ShippingOrderOptions options = null);

        /// <summary>
        /// 保存波次
        /// </summary>
        /// <param name="obj">参数</param>
        /// <param name="wavetemplatemodel">波次模板</param>
        /// <param name="logentity">波次日志</param>
        /// <returns></returns>
        public delegate List<SyncResult> SaveWaveDelegate(object obj, wave_template wavetemplatemodel, wave_log logentity, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null);
    }
}
