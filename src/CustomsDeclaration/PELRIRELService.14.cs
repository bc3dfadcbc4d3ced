/*
 * Declares the base class and interfaces of PELRIRELService without adding members here, and
 * defines operation-name constants plus two request DTOs for moving empty pallets into and out of
 * storage. Each constant in PELRIRELOperationDesc holds a string equal to its own identifier, and
 * its Description attribute pairs it with a Chinese display label. Because the constants are
 * compile-time values, any code comparing against them sees the literal text, so renaming a
 * constant's value changes the string that callers send or match. The two DTOs share WH_ID,
 * TemporaryDeposit, Loc and UserName. They differ only in the port field: Outbound for leaving
 * storage, Inbound for entering it.
 */
using Autofac;
using MySqlConnector;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework.CommonLib.Unts.StringUtilits;
using Quantum.Framework.WebApp.Controllers.WebApi;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Contract.ConvertValue;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api.PELRIREL;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.QueryConditionCollect;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.BasicArchives;
using SCM.WMS7.Service.IService.OrderManage;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.ComponentModel;
using FluentFTP;
using SCM.WMS7.Service.Common.XmlMsgCommon;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// WMS与原WMS交互的服务
    /// </summary>
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
    }

    /// <summary>
    /// wms与原WMS交互 用到的 服务方法的描述
    /// </summary>
    public sealed class PELRIRELOperationDesc
    {
        /// <summary>
        /// 立体库盘点
        /// </summary>
        [Description("立体库盘点")]
        public const string WareHouseInvCount = "WareHouseInvCount";

        /// <summary>
        /// 空托盘入库
        /// </summary>
        [Description("空托盘入库")]
        public const string EmptyPalletsInStorage = "EmptyPalletsInStorage";

        /// <summary>
        /// 直接返库
        /// </summary>
        [Description("直接返库")]
        public const string BackInStorage = "BackInStorage";

        /// <summary>
        /// 生成生产补料单
        /// </summary>
        [Description("生成生产补料单")]
        public const string SaveProductionFeedOrder = "SaveProductionFeedOrder";
    }

    /// <summary>
    /// 接口DTO
    /// 空托盘出库
    /// </summary>
    public sealed class EmptyPalletsOutOfStorageDTO
    {
        /// <summary>
        /// 单据的WH_ID
        /// </summary>
        public string WH_ID { get; set; }

        /// <summary>
        /// 暂存位
        /// </summary>
        public string TemporaryDeposit { get; set; }

        /// <summary>
        /// 出库口
        /// </summary>
        public string Outbound { get; set; }

        /// <summary>
        /// 立库位置
        /// </summary>
        public string Loc { get; set; }

        /// <summary>
        /// 系统账户
        /// </summary>
        public string UserName { get; set; }
    }

    /// <summary>
    /// 接口DTO
    /// 空托盘入库
    /// </summary>
    public sealed class EmptyPalletsInStorageDTO
    {
        /// <summary>
        /// WH_ID of the document, as in EmptyPalletsOutOfStorageDTO. These plain auto-properties do
        /// no checks, so a missing value in the incoming data stays null here. Anything that reads
        /// this DTO has to handle that null.
        /// </summary>
        public string WH_ID { get; set; }

        /// <summary>
        /// 暂存位
        /// </summary>
        public string TemporaryDeposit { get; set; }

        /// <summary>
        /// 入库口
        /// </summary>
        public string Inbound { get; set; }

        /// <summary>
        /// 立库位置
        /// </summary>
        public string Loc { get; set; }

        /// <summary>
        /// 系统账户
        /// </summary>
        public string UserName { get; set; }
    }
}
