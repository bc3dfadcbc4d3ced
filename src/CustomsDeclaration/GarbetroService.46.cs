/*
 * Defines a fixed op_type value for the dynamic count submit check, and adds to the partial
 * GarbetroService class (a BaseService that implements IGarbetroService and IAppService) a
 * protected delegate type for LPN creation, so a method with that shape can be passed around or
 * swapped as a value.
 */
using SCM.WMS7.Service.Common.ApplicationService;
using Dapper;
using Nest;
using Newtonsoft.Json;
using Quantum.Applications.EntityFrameworkCore;
using Quantum.FrameWork.Plugin.New.Extend;
using Quantum.FrameWork.WebApp.Web;
using Quantum.FrameWorkCore.Application;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Environment;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Pagination;
using Quantum.FrameWorkCore.QuantumException;
using Quantum.FrameWorkCore.Security;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.COM;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InterFace.Customization;
using SCM.WMS7.DTO.InterFace.Engine;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Rule.Pick;
using SCM.WMS7.DTO.TMS;
using SCM.WMS7.DTO.Wave;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Async;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CommonRule.SkU;
using SCM.WMS7.Service.Customization;
using SCM.WMS7.Service.Customization.Garbetro;
using SCM.WMS7.Service.GenerateDocument;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.IDocument;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Receipt;
using SCM.WMS7.Service.SerialNumber;
using SCM.WMS7.Service.Shipping;
using SCM.WMS7.Service.TMS;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 写死的盘点操作类型描述
    /// 请求参数"op_type"的值
    /// </summary>
    public sealed class GarbeTroInvOperationDesc
    {
        /// <summary>
        /// 随机盘点提交校验
        /// </summary>
        [Description("随机盘点提交校验")]
        public const string CheckDynamicCountSameLots = "CheckDynamicCountSameLots";
    }
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {

        /// <summary>
        /// Any method that matches this signature fits the delegate: it takes receipt_detail_lpn
        /// rows, the warehouse configuration, the logged-in user and a userssid string, and returns
        /// a map from decimal to decimal. Because the delegate is nested and protected, only
        /// GarbetroService and its subclasses can name it. The returned ConcurrentDictionary can be
        /// written safely from several threads.
        /// </summary>
        protected delegate ConcurrentDictionary<decimal, decimal> CreateLpn(List<receipt_detail_lpn> receiptDetailLpnList, RoleManage.DTO.WHConfigQueryDTO wh, DTO_LOGIN_USER_INFO loginUser, string userssid);
    }
}
