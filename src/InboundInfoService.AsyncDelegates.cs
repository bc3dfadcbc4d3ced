/*
 * Declares delegate types nested in the partial inbound service class, each returning a list of
 * SyncResult. Most of the public ones take an untyped object payload, the login user and a user
 * session string. Several add a warehouse configuration parameter that defaults to null, and some
 * add further optional arguments such as a flag or a detail list. Any method bound to one of these
 * types must match its parameter types and order exactly. The private import delegate is the only
 * one that takes typed lists: receipts, details and detail lots, plus insert and status rules,
 * code settings, the user and the warehouse.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConvertValue;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.EF.Wheres;
using Quantum.FrameWorkCore.EntityModel;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkWeb.CoreWeb;
using SCM.Contract.Configration.IService;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Ser;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BusinessLogic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.RequestMode;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.ThreadTasks;
using SCM.WMS7.Service.Writer;
using System.Collections.Generic;
using Quantum.Application.Services;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications.Controllers;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.SearchOption.WMS7;
using Quantum.FrameWorkCore.DataExtensions;
using SCM.Contract.RoleManage.IServices;
using SCM.RoleManage.DTO.Edit;
using SCM.RoleManage.DTO.Query;
using SCM.Contract.TMS7;
using SCM.WMS7.Service.Common.BulkInsert;
using SCM.Contract.Cloud;
using SCM.Contract.Message.IService;
using SCM.Contract.Message;
using SCM.Contract.WebWork.IService;
using SCM.Contract.Log.IService;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Tools.Mq;
using MySqlConnector;
using SCM.WMS7.Service.BackGrourndTask;
using SCM.WMS7.Model.Models.Lmes;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Read;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库管理模块
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 轨迹上传调用的方法

        /// <summary>
        /// 异步方法委托
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <returns></returns>
        public delegate List<SyncResult> RecevingDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid
        , SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, ReceiptOptions options = null);

        /// <summary>
        /// This is the narrowest of the public signatures, with no warehouse configuration
        /// parameter. A method bound to it therefore cannot receive warehouse settings through the
        /// delegate and must get them some other way. Widening it later means changing every method
        /// assigned to it.
        /// </summary>
        public delegate List<SyncResult> SaveDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid);

        /// <summary>
        /// 添加送检单 rd
        /// </summary>
        public delegate List<SyncResult> SaveQcDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid
        , SCM.RoleManage.DTO.WHConfigQueryDTO wh = null);

        /// <summary>
        /// It has the same leading parameters as the QC save delegate plus a trailing isOneKeyQc
        /// flag. When invoked through this delegate, a caller that omits the last two arguments
        /// passes null for the warehouse and false for the flag. Those defaults come from the
        /// delegate declaration, not from the bound method.
        /// </summary>
        public delegate List<SyncResult> SaveOneKeyQcDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid,
            SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, bool isOneKeyQc = false);

        /// <summary>
        /// 取消收货的委托
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <param name="cancelTasks"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public delegate List<SyncResult> CancelReceivingDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid
        , List<putaway_task_detail> cancelTasks, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null);

        /// <summary>
        /// Its parameter list is identical to the QC save delegate's, so one method can be bound to
        /// either. The two remain distinct delegate types, though, and an instance of one cannot be
        /// assigned to a variable of the other without wrapping it in a new delegate.
        /// </summary>
        public delegate List<SyncResult> SaveWHDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid
        , SCM.RoleManage.DTO.WHConfigQueryDTO wh = null);

        /// <summary>
        /// 质检确认 rd
        /// </summary>
        public delegate List<SyncResult> QcConfirmWHDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid
        , SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, List<qc_detail> detail = null);

        #endregion 轨迹上传调用的方法
        /// <summary>
        /// 异步方法委托
        /// </summary>
        /// <param name="list"></param>
        /// <param name="receivingParm"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <param name="allReceiptList">收货单</param>
        /// <param name="allDetails">收货单明细</param>
        /// <param name="allDetailLots">收货单明细批次</param>
        private delegate List<SyncResult> ImportReceivingDelegate(List<ReceiptDetailHistoryEditDTO> list, ReceivingParameter receivingParm
         , List<receipt> allReceiptList, List<receipt_detail> allDetails, List<receipt_detail_lot> allDetailLots
         , bool allowInsert, List<int> allowReceivingStatus
         , SysCodeSetting sysCodeSetting
         , DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh);

    }

}
