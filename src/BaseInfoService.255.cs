/*
 * Gives API callers one entry point for warehouse work: inbound receipts, outbound shipping,
 * packing, loading, transfers, billing and sending documents to external systems. Most methods
 * pass their arguments unchanged to a static Instance of a rule or service class (ShippingRule,
 * ReceiptRule, PackRule, ContractRule, StatisBillRule and others) and hand back its result or
 * exceptions. A few methods do their own work against the Db context. AnalysisLastBillNo maps a
 * bill-number type code to a table and key column. ExecEndLoading closes a shipping order.
 * GetSelectAllShippingPickDetail builds pick details from joined tables, cached lookups and
 * dynamic queries.
 */
using SCM.WMS7.Proxy;
using SCM.TMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Panda.DynamicWebApi.Attributes;
using System.Threading.Tasks;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.RuleInit;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.ContractIntelligence;
using SCM.Contract.WebWork.IService;
using Microsoft.AspNetCore.Hosting;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Excel;
using AutoMapper;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using Quantum.Applications.Common;
using SCM.WMS7.Service.HttpClients;
using SCM.WMS7.DTO.Enum;
using Microsoft.AspNetCore.Http.Features;
using Dapper;
using SCM.Contract.Mobile;
using System.Data.Common;
using SCM.Contract.WMS7;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// BaseInfoService 标识...
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
		#region  集团公司数据控 基础资料管理  20110407 修改版 (单据编号)
		/// <summary>
		/// 检查单据是否已经存在
		/// </summary>
		/// <param name="BILL_NO">单据编号</param>
		/// <returns></returns>
		public async Task<string> AnalysisLastBillNo(string BILL_NO)
        {
            // Both names stay empty unless one of the type codes below matches, and the empty
            // check at the end then returns early.
            var TABLE_NAME = "";
            var FIELD_NAME = "";
            // The type code starts at index 4 of the bill number. For example, a bill number
            // "XXXXRN0001" gives Substring(4,2) == "RN" and selects the receipt table. There is no
            // else, so every check runs even after a match. BILL_NO must therefore have at least 7
            // characters, or the three-character Substring calls throw
            // ArgumentOutOfRangeException; a null BILL_NO throws at the first Substring.
            if(BILL_NO.Substring(4,2) == "RN") {
                TABLE_NAME = "receipt";
                FIELD_NAME= "RECEIPT_ID";
            }

            // Two-character code SN selects the shipping order table and its id column.
            if(BILL_NO.Substring(4,2) == "SN") {
                TABLE_NAME = "shipping_order";
                FIELD_NAME = "SHIPPING_ORDER_ID";
            }

            // Two-character code LN selects the load order table.
            if(BILL_NO.Substring(4,2) == "LN") {
                TABLE_NAME = "load_order";
                FIELD_NAME = "LOAD_ID";
            }

            // Three-character codes begin with 'A' at index 4, while the two-character codes begin
            // with R, S or L, so at most one branch can assign the pair.
            if(BILL_NO.Substring(4,3) == "AMV") {
                TABLE_NAME = "inv_move";
                FIELD_NAME = "MOVE_ID";
            }

            // ATR and ATO both read inventory transfer tables but pick different tables and key
            // columns, so the third character decides which.
            if(BILL_NO.Substring(4,3) == "ATR") {
                TABLE_NAME = "inv_transfer";
                FIELD_NAME = "TRANSFER_ID";
            }

            // Code ATO selects the outbound transfer table.
            if(BILL_NO.Substring(4,3) == "ATO") {
                TABLE_NAME = "inv_otransfer";
                FIELD_NAME = "OTRANSFER_ID";
            }

            // Code AID selects the inventory count table.
            if(BILL_NO.Substring(4,3) == "AID") {
                TABLE_NAME = "inv_count";
                FIELD_NAME = "INVCOUNT_ID";
            }

            // Code ABL selects assembly orders, and ABC on the next check selects disassembly
            // orders; only the third character tells them apart.
            if(BILL_NO.Substring(4,3) == "ABL") {
                TABLE_NAME = "assembly_order";
                FIELD_NAME = "ASSEMBLY_ID";
            }

            // Code ABC selects the disassembly order table.
            if(BILL_NO.Substring(4,3) == "ABC") {
                TABLE_NAME = "disassembly_order";
                FIELD_NAME = "DISASSEMBLY_ID";
            }

            // Code AAS selects the value-added service order table.
            if(BILL_NO.Substring(4,3) == "AAS") {
                TABLE_NAME = "vas_order";
                FIELD_NAME = "VAS_ORDER_ID";
            }

            // An unknown code returns an empty string without a database call, so callers get ""
            // both here and for any empty result from CommonRule.
            if (TABLE_NAME == "" || FIELD_NAME == "") {
                return "";
            }

            // The lookup itself is done by CommonRule with the resolved table and key column name.
            return await CommonRule.Instance.GetAnalysisLastBillNo(BILL_NO, TABLE_NAME, FIELD_NAME);
        }

		#endregion

		#region 集团公司数据控 基础资料管理
		#region  出库业务发送到接口表
		/// <summary>
		/// 把WMS的出库单传递到接口库（上表指令明细）
		/// </summary>
		/// <param name="SHIPPING_ORDER_ID">出库单编号</param>
		public async Task ExecSendOrderNew(string SHIPPING_ORDER_ID)
        {
            // Passes the shipping order id straight to ShippingRule; nothing is checked here.
            await ShippingRule.Instance.ExecSendOrderNew(SHIPPING_ORDER_ID);
        }
        #endregion

        #region 同步WMS的收单据到BMS中进行运费计算
        /// <summary>
        /// 同步WMS的收单据到BMS中进行运费计算
        /// </summary>
        public async Task SynReceiptInfoToBMS(string receiptId)
        {
			// Forwards the receipt id to ReceiptRule unchanged and awaits it.
			await ReceiptRule.Instance.SynReceiptInfoToBMS(receiptId);
		}
		#endregion

		#region 设备管理（车辆管理）

		/// <summary>
		/// 根据调度单Id查询分配的设备列表
		/// </summary>
		/// <param name="shippingId">调度单Id</param>
		/// <returns></returns>
		public async Task<List<OrderEquipmentTypeApiDTO>> GetEquimentPickedInfo(string shippingId)
        {
            // Starts with an empty list, so a shipping order with no equipment rows returns an
            // empty list, never null.
            List<OrderEquipmentTypeApiDTO> listData = new List<OrderEquipmentTypeApiDTO>();
            // Loads every equipment row tied to the shipping order id in one query.
            IList<shipping_equipment_detail> lstEqType = await Db.Queryable<shipping_equipment_detail>().Where(c => c.SHIPPING_ORDER_ID == shippingId).ToListAsync();
            if(lstEqType.Count == 0) {
                return listData;
            }

            // Makes one DTO per row without removing duplicates. The row's EQUIPMENT_NO is placed
            // in the DTO's EQUIPMENT_ID field.
            listData = lstEqType.Select(n =>new OrderEquipmentTypeApiDTO() {
                 DRIVER_NAME = n.DRIVER_NAME,
                 EQUIPMENT_ID = n.EQUIPMENT_NO,
                 EQUIPMENT_TYPE_ID = n.EQUIPMENT_TYPE_ID,
                 TEL = n.TEL
            }).ToList();

            return listData;
        }
		#endregion

		#endregion

		#region 出库作业

		#region 获取预约
		/// <summary>
		/// 获取预约API
		/// 1.修改通用方法，不走动态查询。
		/// </summary>
		/// <param name="ownerId">货主Id</param>
		/// <param name="date">预约日期</param>
		/// <param name="docCode">单据编号</param>
		/// <param name="source">订单来源</param>
		/// <returns>
		///  DOC_CODE=shippingOrderId，CREATED_DATE=CREATED_DATE，DATA_SOURCE=OrderSource，ORDER_TYPE=OrderTypeId，OTHER_BILL_TYPE=OrderTypeName，ORDER_QTY=总订单量
		/// </returns>
		public async Task<ApiRspModel<IList<OrderBookingApiDTO>>> GetPickingApi(string ownerId, DateTime? date, string docCode, string source)
        {
            // ShippingRule builds the booking list from owner, date, document code and source;
            // this wrapper adds nothing.
            return await ShippingRule.Instance.GetPickingApi(ownerId, date, docCode, source);
        }

		/// <summary>
		/// 获取预约API（临时版本）
		/// </summary>
		/// <param name="ext">扩展参数以JSON传递</param>
		public async Task<ApiRspModel<IList<OrderBookingApiDTO>>> GetPickingApiTemp(int? page, int? rows, string ext)
        {
            // Paging values and the JSON extension string pass through untouched; null page or
            // rows are handled by ShippingRule.
            return await ShippingRule.Instance.GetPickingApiTemp(page, rows, ext);
        }
		#endregion

		#region 根据外部订单号(reference_no)得到相应所有的单据信息
		/// <summary> 
		/// 读取订单详情
		/// 1.增加订单属性的读取
		/// </summary>
		/// <param name="referenceNo">外部订单号</param>
		/// <param name="source">订单来源</param>
		/// <param name="shippingOrderId">出库单编号</param>
		/// <returns></returns>
		public async Task<ApiRspModel<IList<OrderLineDTO>>> GetTradingData(string referenceNo, string source, string shippingOrderId)
        {
           // The result comes from QueryMapCacheLst under the name "GetTradingData". Only
           // referenceNo is passed to the cache helper, not source or shippingOrderId.
           // ShippingRule is reached only through the supplied delegate.
           return await this.QueryMapCacheLst<OrderLineDTO>("GetTradingData", () =>
            {
                return ShippingRule.Instance.GetTradingData(referenceNo, source, shippingOrderId);
            },referenceNo);
        }
		#endregion

		#region API调度生成
		/// <summary>
		/// 调度单的生成 API 接口
		/// </summary>
		/// <param name="orderSource">订单来源</param>
		/// <param name="ownerId">货主Id</param>
		/// <param name="equipmentTypeId">设备类型Id</param>
		/// <param name="sumQty">总量</param>
		/// <param name="fitInProp">初始化传送的列表单据编号前缀 ['IL202101003', 'SO202101001']</param>
		/// <returns></returns>
		public async Task<ApiRspModel<int>> ApiDispatchMade(string orderSource, string ownerId, string equipmentTypeId, string sumQty, List<string> fitInProp)
        {
            // All five arguments, including the list of document-number prefixes, go to
            // ShippingRule unchanged.
            return await ShippingRule.Instance.ApiDispatchMade(orderSource, ownerId, equipmentTypeId, sumQty, fitInProp);
        }
		#endregion

		#region API出库订单超卖时，获取其他订单的未配量，并做未配处理
		/// <summary>
		///  API出库订单超卖时，获取其他订单的未配量，并做未配处理
		/// 1.删除超卖货主的特殊处理。
		/// </summary>
		/// <param name="shippingOrderId"></param>
		public async Task<ApiRspModel<int>> GetOtherOrderNotMatchedQty(string shippingOrderId)
        {
            // Forwards to ShippingRule, which returns the count in an ApiRspModel<int>.
            return await ShippingRule.Instance.GetOtherOrderNotMatchedQty(shippingOrderId);
        }
		#endregion
		#endregion

		#region 计费作业

		/// <summary>
		/// API获取单据对应必须的计费规则
		/// </summary>
		/// <param name="param"></param>
		public async Task<ApiRspModel<Dictionary<string, List<billing_rate_data>>>> GetBillingRateApi(ApiGetBillRateModel param)
        {
            // ContractRule returns the billing rates keyed by string, each with a list of
            // billing_rate_data rows.
            return await ContractRule.Instance.GetBillingRateApi(param);
        }
		#endregion

		#region 发送计费单据到BMS

		/// <summary>
		/// 执行发送网仓发送单据到BMS
		/// </summary>
		public async Task<ApiRspModel> ExecSendBillingOrderToBMS(ApiBillSendModel param)
        {
            // Overload for ApiBillSendModel; a second ExecSendBillingOrderToBMS below takes
            // ApiContractBillOrderDTO, and both go to ContractRule.
            return await ContractRule.Instance.ExecSendBillingOrderToBMS(param);
        }
		#endregion

		#region 发送单据到TOS
		/// <summary>
		/// 调用TOS的它的服务进行单据的申成
		/// </summary>
		public async Task<ApiRspModel> ExecSendOutbound(ApiSendDTO param)
        {
            // Forwards the send DTO to ShippingRule and returns its response model as is.
            return await ShippingRule.Instance.ExecSendOutbound(param);
        }
		#endregion

		#region ASRS包装箱发货 OK
		/// <summary>
		/// ExecASRSShippingDock ASRS发货
		/// </summary>
		/// <param name="vePacking">包装信息</param>
		/// <returns></returns>
		public async Task<ApiRspModel<int>> ExecASRSShippingDock(VePacking vePacking)
        {
            // The packing model goes straight to ShippingRule; the int payload comes from there.
            return await ShippingRule.Instance.ExecASRSShippingDock(vePacking);
        }
		#endregion

		#region ASRS 发货校验
		/// <summary>
		/// ASRS 发货校验
		/// </summary>
		/// <param name="param">LPN</param>
		/// <returns></returns>
		public async Task<ApiRspModel<int>> ExecASRSShippingCheck(ExecASRSShippingCheckDTO param)
        {
            // Passes the LPN check DTO to ShippingRule.
            return await ShippingRule.Instance.ExecASRSShippingCheck(param);
        }
		#endregion

		#region asrs发货移动LPN
		/// <summary>
		/// asrs发货移动LPN SetTransferLPNLocANSRSInternal
		/// </summary>
		public async Task<ApiRspModel> SetTransferLPNLocANSRSInternal(ExecASRSShippingCheckDTO param)
        {
            // Uses the same DTO type as ExecASRSShippingCheck but calls a different ShippingRule
            // method.
            return await ShippingRule.Instance.SetTransferLPNLocANSRSInternal(param);
        }
		#endregion

		#region subs to confirm the order
		/// <summary>
		/// 发货单状态变更时间(托运发货单)
		/// </summary>
		public async Task<ApiRspModel<int>> ExecHostTMSReceive(ApiSendDTO param)
        {
            // Forwards to ShippingRule with the same ApiSendDTO type used by ExecSendOutbound.
            return await ShippingRule.Instance.ExecHostTMSReceive(param);
        }
        #endregion

        #region API回传调度单出库状态
        public async Task<ApiRspModel<int>> ExecCallBackLoadOrderStates(ApiSendDTO param)
        {
            // Load order status callbacks are handled by LoadRule, not ShippingRule.
            return await LoadRule.Instance.ExecCallBackLoadOrderStates(param);
        }
        #endregion

        #region 重算发货波次状态
        /// <summary>
        /// 重算发货波次状态
        /// </summary>
        public async Task ShippingCalculateWaveStatus(string PICK_WAVE_ID)
        {
            // Recalculation is done entirely in ShippingRule, keyed by the pick wave id.
            await ShippingRule.Instance.ShippingCalculateWaveStatus(PICK_WAVE_ID);
		}
		#endregion

		#region 手工变更调度单状态  
		/// <summary>
		/// 手工变更调度单状态 
		/// </summary>
		public async Task ManualManipulationLoadStatus(string LOAD_ORDER_ID)
        {
            // LoadRule changes the load order status; no result comes back to the caller.
            await LoadRule.Instance.ManualManipulationLoadStatus(LOAD_ORDER_ID);
        }
        #endregion

        #region  作业报表统计
        /// <summary>
        /// 作业报表统计
        /// </summary>
        /// <param name="BillId">单据编号</param>
        /// <param name="BillType">单据类型</param>
        public async Task<int> ExecOgReport(string BillId, OgReportBillType BillType, OgReportEditDTO otherData = null)
        {
            // otherData defaults to null and is passed through as null when omitted.
            return await OgReportRule.Instance.ExecOgReport(BillId, BillType, otherData);
        }

        /// <summary>
        /// 作业报表统计(出库唯一码统计) 
        /// </summary>
        /// <param name="LOAD_ORDER_ID">调度单编号</param>
        public async Task ExecSkuUniqueOgReport(string LOAD_ORDER_ID)
        {
            // Unique-code report statistics are computed by OgReportRule per load order.
            await OgReportRule.Instance.ExecSkuUniqueOgReport(LOAD_ORDER_ID);
        }
        #endregion

        /// <summary>
        /// 保存用户默认配置
        /// </summary>
        /// <param name="account">账号</param>
        /// <param name="code">键</param>
        /// <param name="Object">值对象</param>
        public async Task SaveCustomSetting(string account, ConfigKeys code, object Object)
        {
            // The setting is written inside the callback passed to GetNewId under the name
            // "UserCustomSetting", so it runs only when GetNewId calls it. Object is cast to
            // OgReportEditDTO, which throws InvalidCastException for any other non-null type.
            await IDService.Instance.GetNewId("UserCustomSetting", a => CommonService
             .Instance.CustomSetting.SetConfig(code, account, (OgReportEditDTO)Object));
        }
        #region 订单超卖部分配
        /// <summary>
        /// 订单超卖部分配
        /// </summary>
        public async Task ApiPartialAssignment(string shippingOrderId)
        {
            // Partial assignment for the order is done by PendingPickRule.
            await PendingPickRule.Instance.ApiPartialAssignment(shippingOrderId);
        }
        #endregion



        #region 公用方法
        /// <summary>
        /// 执行发货单任务
        /// </summary>
        public Task ExecSendOrder(shipping_order shippingOrder, bool appendRemark = true)
        {
            // Returns ShippingRule's task directly instead of awaiting it, so the caller's await
            // picks up any failure. appendRemark defaults to true.
            return ShippingRule.Instance.ExecSendOrder(shippingOrder, appendRemark);
        }
        #endregion

        #region MSGBUS发送EDI接口所有数据
        /// <summary>
        /// 入库推送EDI
        /// </summary>
        /// <param name="model">入库推送数据</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task<string> ReceiptPushEDI(ApiEdiReceiptDTO model)
        {
            // Overwrites any CALL_BACK_URL set by the caller with the configured API base URL plus
            // the receipt callback path.
            model.CALL_BACK_URL = ProjectPath.WEBQMApiBaseUrl + "/HttpReceipt/UpdCallBackDTO";
            // EDIApi sends the data and returns a model with Flag and Message.
            var sendResult = await EDIApi.Instance.ReceiptPushEDI(model);
            // Any Flag other than ApiFlagType.Success becomes an exception carrying the API
            // message, so failures are never returned as a string.
            if(sendResult.Flag != ApiFlagType.Success.Value) {
                throw new Exception(sendResult.Message);
            }

            // On success the API message itself is the return value.
            return sendResult.Message;
        }

        /// <summary>
        /// 出库推送EDI
        /// </summary>
        /// <param name="model">出库推送数据</param>
        public async Task<List<string>> WmsOrderPushEDI(ApiEdiShippingDTO model)
        {
            // Same callback override as for receipts, but with the shipping callback path. The EDI
            // list is returned without a success check.
            model.CALL_BACK_URL = ProjectPath.WEBQMApiBaseUrl + "/HttpShipping/UpdCallBackDTO";
            return await EDIApi.Instance.WmsOrderPushEDI(model);
        }
        #endregion

        #region 入库重启事务
        /// <summary>
        /// 入库重启事务
        /// </summary>
        /// <param name="bilId"></param>
        /// <param name="bilType"></param>
        public async Task ReceiptRestartWorkflow(string bilId, string bilType)
        {
            // Restart of the receipt workflow is left to ReceiptRule; bilType is a plain string
            // here.
            await ReceiptRule.Instance.ReceiptRestartWorkflow(bilId, bilType);
        }
        #endregion

        #region 出库重启事务
        /// <summary>
        /// 出库重启事务
        /// </summary>
        /// <param name="bilId"></param>
        /// <param name="bilType"></param>
        public async Task ShippingRestartWorkflow(string bilId, OgReportBillType bilType)
        {
            // Unlike the receipt restart, the bill type here is an OgReportBillType.
            await ShippingRule.Instance.ShippingRestartWorkflow(bilId, bilType);
        }
        #endregion

        #region API返回值
        /// <summary>
        /// API返回值处理
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="RESULT"></param>
        /// <returns></returns>
        public static ApiRspModel deCodeData<T>(string RESULT)
        {
            // Reads the JSON twice. First it deserializes the envelope as ApiRspModel<T>, then it
            // turns Data back into JSON and deserializes it as T, so the non-generic result's Data
            // holds a T instance. If the helper returns null for the envelope, model.Flag throws.
            ApiRspModel returnResutl = new ApiRspModel();
            var model = JsonHelper.DeCodeToObj<ApiRspModel<T>>(RESULT);
            returnResutl.Flag = model.Flag;
            // Serializing and deserializing Data again makes sure the stored value is a T even
            // when the envelope's Data came back in another shape.
            returnResutl.Data = JsonHelper.DeCodeToObj<T>(JsonHelper.GetJsonString(model.Data));
            returnResutl.ErrorCode = model.ErrorCode;
            returnResutl.Message = model.Message;
            returnResutl.Source = model.Source;
            return returnResutl;
        }
        #endregion


        #region 调拨、移仓出库后自动入库
        public async Task ExecInnerTransfer(string sourceType, string transferId, string Reference = null)
        {
            // Reference is optional and passed through as null when omitted.
            await TransferRule.Instance.ExecInnerTransfer(sourceType, transferId, Reference);
        }
		#endregion

		#region 保存入库设备
		/// <summary>
		/// 保存入库设备
		/// </summary>
		/// <param name="param"></param>
		public async Task<ApiRspModel> SaveReceiptEquipment(ApiReceiptEquipmentModel param)
        {
            // ReceiptRule stores the equipment data and builds the response.
            return await ReceiptRule.Instance.SaveReceiptEquipment(param);
        }
        #endregion
        #region 通过订单编码查询计费配置
        /// <summary>
        /// 通过订单编码查询计费配置
        /// </summary>
        /// <param name="param"></param>
        public async Task<ApiRspModel> QueryBllingRateByOrder(ApiBillRateByOrderDTO param)
        {
            // Calls ContractRule.QueryBllingRateByOrder. QueryBillingRateByOrder further down
            // takes the same DTO type but calls the differently named
            // ContractRule.QueryBillingRateByOrder.
            return await ContractRule.Instance.QueryBllingRateByOrder(param);
        }
        #endregion

        #region 首开、末开流程处理
        /// <summary>
        /// 首开、末开流程处理
        /// </summary>
        public async Task ExecOpenFlow(receipt receipt)
        {
            // The whole receipt entity goes to ReceiptRule, which handles the first/last open
            // flow.
            await ReceiptRule.Instance.ExecOpenFlow(receipt);
        }
        #endregion

        #region 新增单据处罚创建动作
        /// <summary>
        /// 新增单据处罚创建动作
        /// </summary>
        public void ApiCreateReceiptActionFilter(ApiCreateDocActionFilterDTO param)
        {
            // Runs synchronously and returns nothing, so the caller sees only exceptions.
            DocActionRule.Instance.ApiCreateReceiptActionFilter(param);
        }
        #endregion

        #region 新增出库单据触发创建动作
        /// <summary>
        /// 新增出库单据触发创建动作
        /// </summary>
        public void ApiCreateShippingActionFilter(ApiCreateDocActionFilterDTO param)
        {
             // Synchronous like the receipt variant, but calls the shipping action filter.
             DocActionRule.Instance.ApiCreateShippingActionFilter(param);
        }
        #endregion

        #region 修改单据触发动作
        /// <summary>
        /// 修改单据触发动作
        /// </summary>
        public void ApiUpdateActionFilter(ApiUpdateDocActionFilterDTO param)
        {
            // Synchronous forward of the update DTO to DocActionRule.
            DocActionRule.Instance.ApiUpdateActionFilter(param);
        }
        #endregion

        #region 库存历史归集
        /// <summary>
        /// 库存历史归集
        /// </summary>
        public async Task ExecInventoryHistoryCollection()
        {
            // Takes no arguments; InventoryRule decides what history to collect.
            await InventoryRule.Instance.ExecInventoryHistoryCollection();
        }
        #endregion

        #region 按日生成计费
        /// <summary>
        /// 按日生成计费
        /// </summary>
        public async Task<ApiRspModel> GetBilingPlacedOrdersByDay(ApiBillRateByDayDTO param)
        {
            // Forwards the per-day billing DTO to ContractRule.
            return await ContractRule.Instance.GetBilingPlacedOrdersByDay(param);
        }
        #endregion

        #region 发送计费单据到BMS
        /// <summary>
        /// 发送计费单据到BMS
        /// </summary>
        public async Task<ApiRspModel> ExecSendBillingOrderToBMS(ApiContractBillOrderDTO param)
        {
            // Overload for ApiContractBillOrderDTO; the parameter type decides which overload
            // runs.
            return await ContractRule.Instance.ExecSendBillingOrderToBMS(param);
        }
		#endregion

		#region 删除重复的库存

		#region 删除重复的库存
		/// <summary>
		/// 删除重复的库存
		/// </summary>
		public async Task DelogicalCopys()
        {
            // InventoryRule finds and removes the duplicate inventory records; nothing is
            // returned.
            await InventoryRule.Instance.DelogicalCopys();
        }
        #endregion

        #region 删除重复的计费下架单
        /// <summary>
        /// 删除重复的计费下架单
        /// </summary>
        public async Task DelogicalSendCopys()
        {
            // Duplicate billing removal is done by ContractRule.
            await ContractRule.Instance.DelogicalSendCopys();
        }
        #endregion

        #region 补充省市数据
        /// <summary>
        /// 补充省市数据
        /// </summary>
        public async Task<dynamic> ExecDelogicalCopyProvince()
        {
            // Returns BasicRule's dynamic result, so callers get no compile-time type.
            return await BasicRule.Instance.ExecDelogicalCopyProvince();
        }
        #endregion
        #endregion


        #region 获取调拨预约
        /// <summary>
        /// 获取调拨预约API
        /// </summary>
        /// <param name="param"></param>
        public async Task<ApiRspModel<IList<OrderBookingApiDTO>>> GetTransferApi(ApiGetTransferModel param)
        {
            // Transfer bookings come from ShippingRule, not TransferRule.
            return await ShippingRule.Instance.GetTransferApi(param);
        }
        #endregion

        #region 获取调拨预约(临时版本)
        /// <summary>
        /// 获取调拨预约API（临时版本）
        /// </summary>
        /// <param name="param">扩展参数以JSON传递</param>
        public async Task<ApiRspModel<IList<OrderBookingApiDTO>>> GetTransferApiTemp(ApiGetTransferModel param)
        {
            // Temporary variant that calls ShippingRule.GetTransferApiTemp with the same model
            // type.
            return await ShippingRule.Instance.GetTransferApiTemp(param);
        }
        #endregion

        #region 根据订单ID获取订单明细数据
        /// <summary>
        /// 根据订单ID获取订单明细数据，用于内部移仓
        /// </summary>
        /// <param name="transferId">订单编号</param>
        public async Task<ApiRspModel<IList<OrderLineDTO>>> GetTradingDataForInternal(string transferId)
        {
           // Cached with QueryMapCacheLst under "GetTradingDataForInternal", with transferId
           // passed to the helper.
           return await this.QueryMapCacheLst<OrderLineDTO>("GetTradingDataForInternal", () =>
            {
                return ShippingRule.Instance.GetTradingDataForInternal(transferId);
            }, transferId);
        }
        #endregion

        #region 根据订单ID获取订单明细数据
        /// <summary>
        /// 根据订单ID获取订单明细数据，用于入库转运
        /// </summary>
        /// <param name="receiptInnerId">订单编号</param>
        public async Task<ApiRspModel<IList<OrderLineDTO>>> GetTradingDataForReceiptInner(string receiptInnerId)
        {
           // Same caching pattern as above, under its own name "GetTradingDataForReceiptInner",
           // with receiptInnerId passed to the helper.
           return await this.QueryMapCacheLst<OrderLineDTO>("GetTradingDataForReceiptInner", () =>
            {
                return ShippingRule.Instance.GetTradingDataForReceiptInner(receiptInnerId);
            }, receiptInnerId);
        }
        #endregion

        #region 获取盘点预约
        /// <summary>
        /// 获取盘点预约API
        /// </summary>
        /// <param name="param"></param>
        public async Task<ApiRspModel<IList<OrderBookingApiDTO>>> GetInvCountApi(ApiGetInvCountModel param)
        {
            // Inventory count bookings also come from ShippingRule.
            return await ShippingRule.Instance.GetInvCountApi(param);
        }
        #endregion

        #region 获取盘点预约(临时版本)
        /// <summary>
        /// 获取盘点预约API（临时版本）
        /// </summary>
        /// <param name="param">扩展参数以JSON传递</param>
        public async Task<ApiRspModel<IList<OrderBookingApiDTO>>> GetInvCountApiTemp(ApiGetInvCountModel param)
        {
            // Temporary count-booking variant, forwarded unchanged.
            return await ShippingRule.Instance.GetInvCountApiTemp(param);
        }
        #endregion

        #region 执行下架波次
        /// <summary>
        /// 执行下架波次
        /// </summary>
        /// <param name="SHIPPING_ORDER_ID">OrderID</param>
        public async Task<ApiRspModel<int>> ExecShippingPickUp(string SHIPPING_ORDER_ID)
        {
            // ShippingRule runs the pick-up for the order and returns an int payload.
            return await ShippingRule.Instance.ExecShippingPickUp(SHIPPING_ORDER_ID);
        }
        #endregion


        #region API单据接收
        /// <summary>
        /// API单据接收
        /// SRM对接的时候，在使用供应商往收货点（WMS进行送货的时候）
        /// 事前都会在SRM发送ASN通知单，然后WMS发起到货接收，所以实际是SRM主导
        /// </summary>
        /// <param name="vendor">供应商</param>
        /// <param name="msgDocCode">前方传来的单据编号</param>
        /// <param name="docCode">WMS传的单据编号</param>
        public async Task UpdReceiptByVendor(V_Vendor vendor, string msgDocCode, string docCode = null)
        {
            // Goes to ReceiptService instead of a rule class; docCode defaults to null.
            await ReceiptService.Instance.UpdReceiptByVendor(vendor, msgDocCode, docCode);
        }
        #endregion


        #region 执行包装作业
        /// <summary>
        /// 执行包装作业
        /// </summary>
        public async Task<ApiRspModel<string>> ExecPacking(ApiExecPackingModel packingModel)
        {
            // PackRule runs the packing and returns a string payload.
            return await PackRule.Instance.ExecPacking(packingModel);
        }
        #endregion

        #region 检查包装箱是否连续，需要校验箱号是否已经存在，以及LPN的单据类型是否相同

        /// <summary>
        /// 发货包装箱校验
        /// </summary>
        /// <param name="vmode"></param>
        /// <returns></returns>
        public async Task<(List<lpn>, List<string>, DateTime?)> GetExecCheckPacking(List<VmShippingPacking> vmode)
        {
            // Returns PackRule's tuple unchanged: the LPNs, a list of strings and a nullable date.
            return await PackRule.Instance.GetExecCheckPacking(vmode);
        }
        #endregion

        #region 发货包装箱
        /// <summary>
        /// 发货包装箱
        /// </summary>
        public async Task<ApiRspModel<int>> ExecShippingPacking(ApiShippingPackingDTO param)
        {
            // Forwards the shipping packing DTO to PackRule.
            return await PackRule.Instance.ExecShippingPacking(param);
        }
        #endregion

        #region 根据LPN获取串码以及LPNID
        /// <summary>
        /// 根据LPN获取串码以及LPNID
        /// </summary>
        public async Task<string> GetSerialAndLpnIdByLPNId(VmShippingPacking vmShippingPacking)
        {
            // PackRule builds the returned string from the packing view model.
            return await PackRule.Instance.GetSerialAndLpnIdByLPNId(vmShippingPacking);
        }
        #endregion


        #region 写入提货点UcnCode
        /// <summary>
        /// 写入提货点UcnCode
        /// </summary>
        /// <param name="SHIPPING_ORDER_ID">订单号</param>
        public async Task WriteBackPickCode(string SHIPPING_ORDER_ID)
        {
            // ShippingRule writes the pick code back for the given order.
            await ShippingRule.Instance.WriteBackPickCode(SHIPPING_ORDER_ID);
        }
        #endregion

        #region 整车装车校验
        /// <summary>
        /// 整车装车校验
        /// </summary>
        public async Task<ApiRspModel<int>> ExecFullLoadingCheck(string EquipmentID, string LpnID, bool noRegisteredBill = false)
        {
            // noRegisteredBill defaults to false and goes to PackRule with the equipment and LPN
            // ids.
            return await PackRule.Instance.ExecFullLoadingCheck(EquipmentID, LpnID, noRegisteredBill);
        }
        #endregion

        #region 出库LPN校验

        #region 出库LPN校验
        /// <summary>
        /// 出库LPN校验 
        /// 出库LPN校验(指单个LPN进行校验)
        /// </summary>
        /// <param name="LPN_ID">LPN信息</param>
        public async Task ShippingGetLpnInfo(lpn LPN_ID)
        {
            // Takes a whole lpn entity even though the parameter is named LPN_ID; ShippingRule
            // does the check.
            await ShippingRule.Instance.ShippingGetLpnInfo(LPN_ID);
        }
        #endregion

        #region 校验LPN和指定当前分配量

        /// <summary>
        /// 按LPNId校验出库
        /// </summary>
        /// <param name="lpnModel"></param>
        /// <param name="maxQty"></param>
        public async Task<(List<v_shipping_detail_list>, decimal?)> ValidLPNLocationAndAllocatedQty(lpn lpnModel, decimal? maxQty)
        {
            // Returns ShippingRule's matching detail rows and the nullable quantity as a tuple;
            // maxQty may be null.
            return await ShippingRule.Instance.ValidLPNLocationAndAllocatedQty(lpnModel, maxQty);
        }

        /// <summary>
        /// 校验LPN和指定当前分配量
        /// </summary>
        /// <param name="LPN_ID">lpnId</param>
        /// <param name="ALLOCATED_QTY">当前分配量</param>
        public async Task ExecCheckLPNLocationByValidLPNLocationAndAllocatedQty(string LPN_ID, decimal? ALLOCATED_QTY)
        {
            // Takes the LPN by id string, while ValidLPNLocationAndAllocatedQty above takes an lpn
            // entity.
            await ShippingRule.Instance.ExecCheckLPNLocationByValidLPNLocationAndAllocatedQty(LPN_ID, ALLOCATED_QTY);
        }
        #endregion

        #endregion

        #region 包装箱装车
        /// <summary>
        /// 包装箱装车
        /// </summary>
        /// <param name="boxTypeID">箱型编码</param>
        /// <param name="equipmentId">车辆Id</param>
        public async Task<ApiRspModel<int>> ExecCaseOfLoadingForPackType(string boxTypeID, string equipmentId)
        {
            // PackRule loads the box type onto the vehicle and returns an int payload.
            return await PackRule.Instance.ExecCaseOfLoadingForPackType(boxTypeID, equipmentId);
        }
		#endregion

		#region 关闭装车
		/// <summary>
		/// Marks a shipping order as shipped directly in the database, with checks on the id, the
		/// order's existence and its status.
		/// </summary>
		public async Task<ApiRspModel> ExecEndLoading(string shippingOrderId)
        {
            // A null or empty id throws before any query.
            if(string.IsNullOrEmpty(shippingOrderId)) {
                throw new Exception("未拿到参数，请检查传入参数");
            }

            // FirstAsync gives null when no order matches, which the next check turns into an
            // exception.
            var shippingOrder = await Db.Queryable<shipping_order>().FirstAsync(t => t.SHIPPING_ORDER_ID == shippingOrderId);
            if(shippingOrder == null) {
                throw new Exception("出库单不存在");
            }

            // Allowed statuses run from INVALID's value up to, but not including, SHIPPED's value.
            // Anything below that range, or already shipped or beyond, throws. For example, an
            // order already at SHIPPED fails the second comparison, so closing it twice throws.
            if(shippingOrder.SHIPPING_ORDER_STATUS < ShippingStatus.INVALID.Value || shippingOrder.SHIPPING_ORDER_STATUS >= ShippingStatus.SHIPPED.Value) {
                throw new Exception("出库单状态异常，无法操作");
            }

            // The in-memory entity is updated too, so it matches the values written to the
            // database.
            shippingOrder.SHIPPING_ORDER_STATUS = ShippingStatus.SHIPPED.Value;
            shippingOrder.SHIPPED_DATE = DateTime.Now;
            shippingOrder.SHIPPED_IND = Const.BoolYN.Y;
            // Only the three columns named in the anonymous object are written; the other columns
            // of the row keep their stored values.
            await Db.Updateable(shippingOrder).UpdateColumns(a => new {
                SHIPPED_DATE = DateTime.Now,
                SHIPPING_ORDER_STATUS = ShippingStatus.SHIPPED.Value,
                SHIPPED_IND = Const.BoolYN.Y
            }).ExecuteCommandAsync();

            // Returns a fixed success message with no data payload.
            return ApiRspModel.Success("关闭装车成功");
        }
		#endregion

		#region

		/// <summary>
		/// 发往前方的数据
		/// </summary>
		/// <param name="param"></param>
		/// <returns></returns>
		public async Task<bool> WmsServiceSend(Dictionary<string, dynamic> param)
        {
            // An empty dictionary returns false and sends nothing; a null dictionary throws at
            // Count.
            if(param.Count == 0) {
                return false;
            }

            // The whole dictionary is serialized into one JSON message.
            var busMsg = JsonHelper.GetJsonString(param);
            // The send is a synchronous call, and no result from it is checked.
            BusMsgHelper.WmsMsgBusSend(busMsg);
            // Returns true whenever the send call returns without throwing.
            return await Task.FromResult(true);
        }
        #endregion

        #region 根据单据编号获取所有分配明细集合
        /// <summary>
        ///根据单据编号获取所有分配明细集合
        /// </summary>
        public async Task<List<ShippingReservationVASDTO>> GetSelectAllShippingPickDetail(string shippingOrder)
        {
            // Starts empty, so the method returns an empty list when no pack_uom rows are found
            // and null only when no sort rows exist.
            List<ShippingReservationVASDTO> listData = new List<ShippingReservationVASDTO>();
            //出库LPN数据
            var sortList = await this.QueryMapCacheLst<shipping_sort_detail>("GetSelectAllShippingPickDetail", () =>
            {
                // Inner-joins sort detail, pick detail, pick header and LPN on pick id, pick line
                // and LPN id. It keeps rows of this order with positive sort quantity and positive
                // picked quantity on the pick detail, and applies Distinct. The result is cached
                // under "GetSelectAllShippingPickDetail", with shippingOrder passed to the helper.
                var entity = Db.Queryable<shipping_sort_detail, shipping_pick_detail, shipping_pick, lpn>((SSD, PD, PA, LP) => SSD.PICK_ID == PD.PICK_ID && SSD.PICK_LINE_ID == PD.PICK_LINE_ID && SSD.PICK_ID == PA.PICK_ID && SSD.LPN_ID == LP.LPN_ID).Distinct().Where((SSD, PD, PA, LP) => SSD.SHIPPING_ORDER_ID == shippingOrder && SSD.SORT_QTY > 0 && PD.PICKED_QTY > 0);
                // Quantities and units come from the pick detail, packed flag and date from the
                // pick header, and LPN quantity, status and serial from the LPN.
                return entity.Select((SSD, PD, PA, LP) => new shipping_sort_detail {
                    OWNER_ID = PD.OWNER_ID,
                    PACK_ID = PD.PACK_ID,
                    UOM_ID = PD.UOM_ID,
                    PACK_UOM = PD.PACK_UOM,
                    PICKED_QTY = PD.PICKED_QTY,
                    PACKED_IND = PA.PACKED_IND,
                    PACKED_DATE = PA.PACKED_DATE,
                    PICK_ID = PD.PICK_ID,
                    PICK_LINE_ID = PD.PICK_LINE_ID,
                    LPN_QTY = LP.LPN_QTY,
                    STATUS = LP.STATUS,
                    LPN_ID = LP.LPN_ID,
                    SERIAL_NO = LP.SERIAL_NO
                }).ToList() as List<shipping_sort_detail>;
            }, shippingOrder);

            // When the join yields nothing, for example when sort rows have no matching LPN row,
            // sort detail rows are read alone. Here the picked-quantity filter uses the sort
            // detail's own column, and the cache name is "GetSelectAllShippingPickDetail1".
            if(sortList == null || sortList.Count == 0) {
                sortList = await this.QueryMapCacheLst<shipping_sort_detail>("GetSelectAllShippingPickDetail1", () =>
                {
                    return Db.Queryable<shipping_sort_detail>().Where(SSD1 => SSD1.SHIPPING_ORDER_ID == shippingOrder && SSD1.SORT_QTY > 0 && SSD1.PICKED_QTY > 0).ToList() as List<shipping_sort_detail>;
                }, shippingOrder);
            }

            // Returns null, not an empty list, when neither query found rows, so callers must
            // check for null.
            if(sortList == null || sortList.Count == 0) {
                return null;
            }

            // Collects distinct non-null, non-empty pick ids for one batched pick-detail lookup.
            var pickIds = sortList.Where(a => a.PICK_ID != null && a.PICK_ID != "").Select(a => a.PICK_ID).Distinct();
            var queryPackUomExps = new List<IExpression>();
            var queryPackUomResult = new PagedQueryResult();
            // The dynamic query runs only when there is at least one pick id. Otherwise the result
            // stays a new PagedQueryResult, and the "as" cast below yields null when its Data is
            // not a List<shipping_pick_detail>.
            if(pickIds.Count() > 0) {
               queryPackUomExps.Add(new LambdaExp<shipping_pick_detail>(a => pickIds.Contains(a.PICK_ID)));
               queryPackUomResult = await this.DynamicQuery(queryPackUomExps, false, "shipping_pick_detail");
            }
            //出库明细
            var ShippingPicklst = queryPackUomResult.Data as List<shipping_pick_detail>;
            // When the lookup found nothing, rows keep the PACK_ID they already had.
            if(ShippingPicklst != null && ShippingPicklst.Count > 0 && sortList.Count > 0) {
                // Each sort row takes PACK_ID from the first pick detail with the same pick id and
                // pick line. Rows without a match keep their value. The lookup is a linear scan
                // per row.
                sortList.ForEach(sortL => {
                    var shippingPick = ShippingPicklst.FirstOrDefault(PD => sortL.PICK_ID == PD.PICK_ID && sortL.PICK_LINE_ID == PD.PICK_LINE_ID);
                    if(shippingPick != null) {
                        sortL.PACK_ID = shippingPick.PACK_ID;
                    }
                });
            }

            // Reads PACK_ID after the refresh above, so pack_uom is queried with the updated pack
            // ids.
            var packUomIds = sortList.Where(a => a.PACK_ID != null && a.PACK_ID != "").Select(a => a.PACK_ID).Distinct();
            var queryPackUomExps1 = new List<IExpression>();
            var queryPackUomResult1 = new PagedQueryResult();
            if (packUomIds.Count() > 0)
            {
               // One batched pack_uom query covers all distinct pack ids.
               queryPackUomExps1.Add(new LambdaExp<pack_uom>(a => packUomIds.Contains(a.PACK_ID)));
               queryPackUomResult1 = await this.DynamicQuery(queryPackUomExps1, false, "pack_uom");
            }
            
            //获取包装信息
            var packUomList = queryPackUomResult1.Data as List<pack_uom>;
            // DTOs are built only when pack_uom rows were found. Rows missing PICK_ID or
            // PICK_LINE_ID are dropped, and PICK_LINE_ID is not carried into the DTO.
            // INNERPACK_QTY comes from the first pack_uom row matching both PACK_ID and UOM_ID, or
            // the type's default when none matches. For example, with pack_uom rows (P1, EA, 12)
            // and (P1, CS, 1), a sort row with P1 and EA gets 12.
            if(packUomList != null && packUomList.Count > 0 && sortList.Count > 0) {
                listData = sortList.Where(s => s.PICK_ID != null && s.PICK_LINE_ID != null).Select(s => new ShippingReservationVASDTO() {
                    OWNER_ID = s.OWNER_ID,
                    PACK_ID = s.PACK_ID,
                    UOM_ID = s.UOM_ID,
                    PACK_UOM = s.PACK_UOM,
                    PICKED_QTY = s.PICKED_QTY,
                    INNERPACK_QTY = packUomList.Where(PU => PU.PACK_ID == s.PACK_ID && PU.UOM_ID == s.UOM_ID).Select(PU1 => PU1.INNERPACK_QTY).FirstOrDefault(),
                    PACKED_IND = s.PACKED_IND,
                    PACKED_DATE = s.PACKED_DATE,
                    PICK_ID = s.PICK_ID,
                    LPN_QTY = s.LPN_QTY,
                    STATUS = s.STATUS,
                    LPN_ID = s.LPN_ID,
                    SERIAL_NO = s.SERIAL_NO
                }).Distinct().ToList();
            }

            // Gives back the built list, or the empty starting list when no pack units matched.
            return listData;
        }
		#endregion

		#region 订单下载(临时方案)
		/// <summary>
		/// 读取订单详情(临时方案)
		/// </summary>
		/// <param name="referenceNo">外部订单号</param>
		/// <param name="source">订单来源</param>
		/// <param name="shippingOrderId">出库单编号</param>
		/// <returns></returns>
		public async Task<ApiRspModel<IList<OrderLineDTO>>> GetTradingDataTemp(string referenceNo, string source, string shippingOrderId)
        {
            // Temporary variant; unlike GetTradingData it calls ShippingRule directly with no
            // cache.
            return await ShippingRule.Instance.GetTradingDataTemp(referenceNo, source, shippingOrderId);
        }
		#endregion

		#region 当面交易
		/// <summary>
		/// 当面交易
		/// </summary>
		/// <param name="shippingOrder"></param>
		public async Task<ApiRspModel<bool>> SetTransferLPNLocFaceToFace(string shippingOrder)
        {
            // ShippingRule handles the face-to-face handover for the order id and returns a bool
            // payload.
            return await ShippingRule.Instance.SetTransferLPNLocFaceToFace(shippingOrder);
        }
        #endregion

        #region 出库费用统计
        /// <summary>
        /// 出库费用统计
        /// </summary>
        /// <param name="shippingId"></param>
        /// <param name="shippingType"></param>
        public async Task ExecShippingBilStatistics(string shippingId, string shippingType)
        {
            // Statistics are computed by BillingRule from the shipping id and type string.
            await BillingRule.Instance.ExecShippingBilStatistics(shippingId, shippingType);
        }
        #endregion

        #region 查询是否存在指定LPN
        /// <summary>
        /// 查询是否存在指定LPN
        /// </summary>
        /// <param name="lpn"></param>
        public async Task CheckVinventoryLpn(lpn lpn)
        {
            // InventoryRule does the LPN existence check; a failed check can surface only as an
            // exception, since nothing is returned.
            await InventoryRule.Instance.CheckVinventoryLpn(lpn);
        }
        #endregion

        #region  API接口同步入库单与箱型数据
        /// <summary>
        /// API接口同步入库单与箱型数据
        /// </summary>
        public async Task<ApiRspModel<int>> SyncReceiptLPN(ApiSyncReceiptLPNDTO param)
        {
            // Receipt and box-type sync is done by ReceiptRule.
            return await ReceiptRule.Instance.SyncReceiptLPN(param);
        }
        #endregion

        #region 根据发安单查询包装箱数据
        /// <summary>
        /// 根据发安单查询包装箱数据
        /// </summary>
        public async Task<ApiRspModel<List<ApiShippingLPNTaskData>>> GetShippingLPNData(ApiShippingLPNTaskDTO param)
        {
            // Returns ShippingRule's list of LPN task data for the request DTO.
            return await ShippingRule.Instance.GetShippingLPNData(param);
        }
        #endregion

        #region 执行出库吊牌
        /// <summary>
		/// 执行出库吊牌
		/// 该方法只允许从PDA端调用。
		/// </summary>
		/// <param name="param"></param>
		public async Task<ApiRspModel> ExecShippingLablePrint(ApiShippingLableExecDTO param)
        {
            // Forwards to ShippingRule; nothing here checks that the caller is a PDA.
            return await ShippingRule.Instance.ExecShippingLablePrint(param);
        }
        #endregion

        #region 出库订单全部分配未完成场景处理
        /// <summary>
        /// 出库订单全部分配未完成场景处理
        /// </summary>
        public async Task ShippingOrderNotAllocated(string WAVE_ID, string SHIPPING_ORDER_ID)
        {
            // Both the wave id and the order id are passed on.
            await ShippingRule.Instance.ShippingOrderNotAllocated(WAVE_ID, SHIPPING_ORDER_ID);
        }
        #endregion

        #region 获取出库单拣货波次
        /// <summary>
        /// 获取出库单拣货波次
        /// </summary>
        public async Task<ApiRspModel<List<string>>> GetShippingOrderWave(string SHIPPING_ORDER_ID)
        {
            // Returns the order's wave ids as a list wrapped in ApiRspModel.
            return await ShippingRule.Instance.GetShippingOrderWave(SHIPPING_ORDER_ID);
        }

        /// <summary>
        /// Companion to GetShippingOrderWave that returns the waves as a single string built by
        /// ShippingRule.
        /// </summary>
        public async Task<string> GetShippingOrderWaveListString(string SHIPPING_ORDER_ID)
        {
            // Forwards the order id and returns the string unchanged.
            return await ShippingRule.Instance.GetShippingOrderWaveListString(SHIPPING_ORDER_ID);
        }
		#endregion

		#region 发送单据数据到MDM库
		/// <summary>
		/// 发送单据数据到MDM库
		/// </summary>
		/// <param name="isCheck">是否是通过批量检查的加载数据</param>
		public async Task SendBillData(string orderType, Dictionary<string, dynamic[]> data, bool isCheck)
        {
            // The data maps each key to an array of dynamic values and goes unchanged to
            // StatisBillRule.
            await StatisBillRule.Instance.SendBillData(orderType, data, isCheck);
        }
        #endregion

        #region 获取计费单据体
        /// <summary>
        /// 获取计费单据体
        /// </summary>
        public async Task<Dictionary<string, dynamic[]>> GetBillDetail(string orderId, BillLoadType loadType, string orderType, string filterCol, string filterVal)
        {
            // The filter column and value pass through as plain strings; StatisBillRule builds the
            // detail dictionary.
            return await StatisBillRule.Instance.GetBillDetail(orderId, loadType, orderType, filterCol, filterVal);
        }
		#endregion

		#region 通过订单编码查询计费配置
		/// <summary>
		/// 通过订单编码查询计费配置
		/// </summary>
		/// <param name="param"></param>
		public async Task<ApiRspModel> QueryBillingRateByOrder(ApiBillRateByOrderDTO param)
        {
            // Calls ContractRule.QueryBillingRateByOrder, a different method from the one
            // QueryBllingRateByOrder above uses.
            return await ContractRule.Instance.QueryBillingRateByOrder(param);
        }
        #endregion


        #region 单据提交
        /// <summary>
        /// 提交单据
        /// </summary>
        public async Task<ApiRspModel<List<Dictionary<string, dynamic[]>>>> BillSubmit(ApiBillSubmitCheckDTO param)
        {
            // Returns StatisBillRule's list of per-bill dictionaries.
            return await StatisBillRule.Instance.BillSubmit(param);
        }
		#endregion

		#region 接口获取BMS的状态
		/// <summary>
		/// 标记来源
		/// </summary>
		public async Task<ApiRspModel> BillMarkSource(ApiBillStatisticsMarkDTO param)
        {
            // Source marking is done by StatisBillRule.
            return await StatisBillRule.Instance.BillMarkSource(param);
        }
        #endregion

        #region 开启临时下架
        /// <summary>
        /// 开启临时下架
        /// </summary>
        /// <param name="param"></param>
        public async Task<ApiRspModel<object>> StartTempStockRemoval(ApiStartTempStockRemovalDTO param)
        {
            // ShippingRule starts the temporary stock removal and returns an object payload.
            return await ShippingRule.Instance.StartTempStockRemoval(param);
        }
        #endregion

        #region 库存差异调整
        /// <summary>
        /// 库存差异调整
        /// </summary>
        /// <param name="lpns">功能模块：串码调整</param>
        /// <param name="runMode">0:GOPS和WMS页面操作运行模式;1、指派运行模式</param>
        /// <returns></returns>
        public async Task<string> InventoryDiffPallet(List<SCM.WMS7.DTO.Other.lpnsDto> lpns, string runMode)
        {
            // runMode is a string, and its meaning is left to InventoryRule.
            return await InventoryRule.Instance.InventoryDiffPallet(lpns, runMode);
        }
        #endregion
        #region 部分分配
        /// <summary>
        /// Partial reservation for a whole pick wave, as opposed to ApiPartialAssignment, which
        /// takes one shipping order.
        /// </summary>
        public async Task<ApiRspModel<int>> ExecReservePartialAssignment(string WAVE_ID)
        {
            // Forwards the wave id and returns ShippingRule's int response.
            return await ShippingRule.Instance.ExecReservePartialAssignment(WAVE_ID);
        }
        #endregion


        /// <summary>
        /// 波次重新分配(分配事务中的方法直接调容器事务方法存在问题)
        /// </summary>
        /// <param name="SHIPPING_ORDER_ID">出库单Id</param>
        public async Task<ApiRspModel<BillboardDto>> AllotAgainShipping(string SHIPPING_ORDER_ID)
        {
            // Reallocation for the shipping order is done entirely in ShippingRule.
            return await ShippingRule.Instance.AllotAgainShipping(SHIPPING_ORDER_ID);
        }
        #region API调度修改
        /// <summary>
        /// 调度单的修改 API 接口
        /// </summary>
        /// <param name="ids">单据编号集合</param>
        public async Task<ApiRspModel<int>> ApiDispatchUpd(List<string> ids)
        {
            // The list of document ids goes to ShippingRule in one call.
            return await ShippingRule.Instance.ApiDispatchUpd(ids);
        }
        #endregion

        /// <summary>
        /// 复核重做
        /// 进行出库单复核重做加上回滚，包装箱的数据最好改为驳回状态
        /// </summary>
        /// <param name="LOAD_ORDER_ID">调度单Id</param>
        public async Task<ApiRspModel<List<string>>> ExecReSubmit(string LOAD_ORDER_ID)
        {
            // ShippingRule redoes the check for the load order and returns a list of strings.
            return await ShippingRule.Instance.ExecReSubmit(LOAD_ORDER_ID);
        }

        /// <summary>
        /// Takes a list of order ids and returns ShippingRule's string list response.
        /// </summary>
        public async Task<ApiRspModel<List<string>>> UpdateAgain(List<string> orderLists)
        {
            // Passes the list through unchanged.
            return await ShippingRule.Instance.UpdateAgain(orderLists);
        }

        #region 出库ASRS分配临时方法
        /// <summary>
        /// SortsOutAllocation 出库ASRS分配临时方法 
        /// </summary>
        public async Task SortsOutAllocation(ShippingSearch shippingSearch, List<shippingorderdetailDto> shippingorderdetails,
            V_stock_level vStockLevel, string orderType, string channelId, NumberRuleInitService numberRuleInitService,
            List<receipt_detail_lpn> RLDS, shipping_packing_detail_list SPDL, shipping_detail shipping_detail, IGenericIdRuleService<inv_transfer> genericIdRuleServiceTransfer)
        {
            // All ten arguments, including the numbering and id-rule services, go to ShippingRule
            // in the same order.
            await ShippingRule.Instance.SortsOutAllocation(shippingSearch, shippingorderdetails,
             vStockLevel, orderType, channelId, numberRuleInitService,
             RLDS, SPDL, shipping_detail, genericIdRuleServiceTransfer);
        }
        #endregion

        #region 发周单据到电子面单
        /// <summary>
        /// 发周单据到电子面单
        /// </summary>
        /// <param name="shippingOrder">出库单</param>
        public async Task<MsgBusSendModel> SendPrintTransitDocument(shipping_order shippingOrder)
        {
            // Returns the message-bus model that ShippingRule builds for the shipping order.
            return await ShippingRule.Instance.SendPrintTransitDocument(shippingOrder);
        }
        #endregion

        #region 取消绑定
        /// <summary>
        /// 取消绑定
        /// </summary>
        /// <param name="billId">单据编号</param>
        public async Task<ApiRspModel<int>> ExecCancelBinding(string billId)
        {
            // Unbinding by bill id is done by ShippingRule.
            return await ShippingRule.Instance.ExecCancelBinding(billId);
        }
        #endregion

        #region 出库LPN校验
        /// <summary>
        /// 出库LPN校验
        /// </summary>
        /// <param name="deliveryId">出库单编号</param>
        /// <param name="packNo">箱号</param>
        /// <param name="coverSkuId">替代商品编号</param>
        /// <param name="codeType">条码类型（箱码、商品条码）</param>
        /// <param name="soartNo">串码信息</param>
        public async Task<ApiRspModel> CheckShippingLpn(string deliveryId, string packNo, string coverSkuId, string codeType, string soartNo)
        {
            // All five strings go to ShippingRule; codeType picks between box code and product
            // barcode.
            return await ShippingRule.Instance.CheckShippingLpn(deliveryId, packNo, coverSkuId, codeType, soartNo);
        }
        #endregion

        #region 取消包装 LPN VMP OK
        /// <summary>
        /// 取消包装 LPN VMP
        /// </summary>
        public async Task<ApiRspModel<int>> ExecCancelPacking(string PACK_ID)
        {
            // PackRule cancels packing by pack id.
            return await PackRule.Instance.ExecCancelPacking(PACK_ID);
        }
        #endregion

        #region 取消波次
        /// <summary>
        /// 取消波次
        /// </summary>
        public async Task<ApiRspModel> ExecReserveWaveCancel(string PICK_WAVE_ID)
        {
            // Wave cancellation is done by ShippingRule.
            return await ShippingRule.Instance.ExecReserveWaveCancel(PICK_WAVE_ID);
        }
        #endregion

        #region 调拨取消分配
        /// <summary>
        /// 调拨取消分配
        /// </summary>
        /// <param name="otransferId">选择数据主键集合</param>
        public async Task<ApiRspModel<int>> DeReserveOutTransfer(string otransferId)
        {
            // Goes to TransferRule with a single id string even though the parameter doc mentions
            // a collection.
            return await TransferRule.Instance.DeReserveOutTransfer(otransferId);
        }

        #endregion

        #region 创建验收单据

        #region 根据条件获取收货单据
        /// <summary>
        /// 创建验收单据时后获取的收货单单据
        /// </summary>
        /// <param name="param"></param>
        public async Task<ApiRspModel<List<receipt>>> CreateAcceptReceiptLoad(ApiCreateAcceptReceiptLoad param)
        {
            // ReceiptRule returns the matching receipt entities.
            return await ReceiptRule.Instance.CreateAcceptReceiptLoad(param);
        }
        #endregion

        #region 创建验收单据
        /// <summary>
        /// 创建验收单据
        /// </summary>
        /// <param name="param"></param>
        public async Task<ApiRspModel<int>> CreateAcceptReceipt(ApiCreateAcceptReceipt param)
        {
            // ReceiptRule creates the acceptance receipt and returns an int payload.
            return await ReceiptRule.Instance.CreateAcceptReceipt(param);
        }
        #endregion

        #endregion

        #region 取消装车
        /// <summary>
        /// 取消装车
        /// </summary>
        public async Task<ApiRspModel> CancelLoadCar(string loadId)
        {
            // Cancelling a load goes through ReceiptRule, with the load id.
            return await ReceiptRule.Instance.CancelLoadCar(loadId);
        }
        #endregion


        #region 开始交接（源：setTransferLPNLocD2D)
        /// <summary>
        /// 开始交接
        /// </summary>
        public async Task<ApiRspModel<ApiMessageDTO>> SetTransferLPNLocD2D(string loadId)
        {
            // LoadRule starts the handover for the load and returns a message DTO.
            return await LoadRule.Instance.SetTransferLPNLocD2D(loadId);
        }
        #endregion

        #region 出库交接 
        /// <summary>
        /// 出库交接(对外 OK)
        /// 修改为：开放API
        /// </summary>
        /// <param name="param"></param>
        public async Task<int> ExecuteErpCanSend(ApiShippingErpSendDTO param)
        {
            // Calls ShippingService instead of a rule class and returns a plain int, not an
            // ApiRspModel.
            return await ShippingService.Instance.ExecuteErpCanSend(param);
        }

        #endregion

        #region 缴纳押金保护费
        /// <summary>
        /// 缴纳押金保护费
        /// </summary>
        /// <param name="RECEIPT_ID"></param>
        /// <returns></returns>
        public async Task<ApiRspModel> PayMargin(string RECEIPT_ID)
        {
            // Margin payment for the receipt is done by ContractChargeRule.
            return await ContractChargeRule.Instance.PayMargin(RECEIPT_ID);
        }
        #endregion
        #region WebServie接口服务 onlineOrderCheckOut
        /// <summary>
        /// onlineOrderCheckOut
        /// </summary>
        /// <param name="rentorderID"></param>
        /// <param name="remark"></param>
        /// <returns></returns>
        public async Task<ApiRspModel> GetOnlineOrderCheckOut(string rentorderID, string remark)
        {
            // RentRule handles the online order check-out with the order id and remark.
            return await RentRule.Instance.GetOnlineOrderCheckOut(rentorderID, remark);
        }
            #endregion

            #region 车辆预约
            /// <summary>
            /// RecordVehicle
            /// </summary>
            public ApiRspModel RecordVehicle(CarAppointment carAppointment)
            {
                // Synchronous; ReceiptService records the vehicle appointment.
                return ReceiptService.Instance.RecordVehicle(carAppointment);
            }
            #endregion

            #region 车辆签到
            /// <summary>
            /// 车辆签到
            /// </summary>
            public ApiRspModel VehicleCheckIn(string loadId)
            {
                // Synchronous check-in by load id, also through ReceiptService.
                return ReceiptService.Instance.VehicleCheckIn(loadId);
            }
            #endregion
        }
}
