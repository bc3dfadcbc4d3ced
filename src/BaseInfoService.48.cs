/*
 * Billing and closing operations for warehouse documents. CloseReceipt force-closes a receipt, its
 * detail lines and its closing process step, writes an inbound log, saves an event log in a
 * background task, and commits only if no error text was built. Each public method resolves
 * repositories from a container chosen by WHConfigQueryDTO, except the three GetShippingDetails
 * overloads, which use unity. Billing export works in pairs: a Get method lists rows whose billing
 * flag or status marks them as not yet sent, and the matching Set method overwrites that flag for
 * one document or, for inventory history, for one day.
 */
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore;
using MySql.Data.MySqlClient;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using WmsAutoMapper;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息模块
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 强制入库单关闭
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="subunity"></param>
        /// <param name="subcrud"></param>
        /// <param name="subunitofWork"></param>
        /// <returns></returns>
        private string CloseReceipt(string receiptid, IWmsWorkContext subunity, CrudRepositoryBase subcrud, UnitOfWork<Model.Models.scmwmsContext> subunitofWork)
        {
            // An empty result means success. Any other value is "id,message" text, and the caller
            // receives it in place of an exception.
            string result = string.Empty;
            try
            {
                // Stays empty when receiptid is null or empty, so that case falls through to the
                // not-found message without querying.
                List<Model.Models.receipt> CheckRepeatReceiptIDList = new List<Model.Models.receipt>();
                if (!string.IsNullOrEmpty(receiptid))
                {
                    // Only receipts that are neither Cancelled nor Closed qualify, so closing the
                    // same receipt twice returns the not-found message the second time.
                    CheckRepeatReceiptIDList = subcrud.GetByQuery<Model.Models.receipt>(c => c.RECEIPT_ID == receiptid && c.RECEIPT_STATUS_SC != CommonStatus.Cancelled && c.RECEIPT_STATUS_SC != CommonStatus.Closed);
                }
                if (!CheckRepeatReceiptIDList.Any())
                {
                    // This early return skips the commit at the end, so nothing is saved for an
                    // unknown or already closed receipt.
                    result = result + receiptid + "," + C.R("CustomizationWebApiService_000008");//不存在或状态不符合
                    return result;
                }
                receipt receiptmodel = CheckRepeatReceiptIDList.FirstOrDefault();
                // Takes the ID from the loaded row, so the detail, process and trade partner
                // lookups below use the stored value.
                receiptid = receiptmodel.RECEIPT_ID;

                receiptmodel.RECEIPT_STATUS_SC = CommonStatus.Closed;
                receiptmodel.CLOSED_DATE = DateTime.Now;
                // The header and every detail line are set to Closed and filled by
                // AutoFillModelData. They are saved by the commit at the end, not here.
                this.AutoFillModelData(receiptmodel);
                var receiptDetailList = subcrud.GetByQuery<Model.Models.receipt_detail>(d => d.RECEIPT_ID == receiptid);
                foreach (var detailmodel in receiptDetailList)
                {
                    detailmodel.RECEIPT_STATUS_SC = CommonStatus.Closed;
                    this.AutoFillModelData(detailmodel);
                }

                // Finds the process step whose execute step is Closed and marks it Complete, with
                // the same current time as its begin and end. If the receipt has no such step,
                // this part is skipped.
                receipt_process_list receiptprodess = subcrud.GetByQuery<Model.Models.receipt_process_list>(d => d.RECEIPT_ID == receiptid && d.EXECUTE_RPSTEP_SC == CommonStatus.Closed).FirstOrDefault();
                if (receiptprodess != null)
                {
                    receiptprodess.PROCESS_STATUS = ProcessStatus.Complete;
                    receiptprodess.EXECUTE_B_DATE = DateTime.Now;
                    receiptprodess.EXECUTE_E_DATE = DateTime.Now;
                }
                //入库日志
                subunity.Resolve<InboundCommonMethod>().ReceiptOperationNew(receiptid, string.Empty, "InboundInfoService_000333", "{1} {2}", "BaseInfoService_000065" + "," + "InboundInfoService_000333", subunity, subunitofWork);

                //入库记录区域
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                // The user and session ID are read here, outside the task, and are captured by the
                // lambda below.
                string userssid = UserContext.GetUserSessionID();
                ReceiptEditDTO rDto = new SCM.WMS7.DTO.Edit.ReceiptEditDTO();
                // The log payload is built in two steps. First the receipt header is mapped into
                // rDto. Then any trade partner row is mapped over it, so both sets of fields end
                // up in one JSON snapshot.
                WmsAutoMapper.Mapper.Map(receiptmodel, rDto);
                var tppDto = subcrud.Get<Model.Models.receipt_trade_partner>(g => g.RECEIPT_ID == receiptmodel.RECEIPT_ID, false);
                if (tppDto != null)  //如果订单关联了供应商信息，需要写入日志一起
                {
                    WmsAutoMapper.Mapper.Map(tppDto, rDto);
                }

                //异步写入事件日志
                MultiTaskFactory.RunTask(subunity, taskUnity =>
                {
                    // Runs through MultiTaskFactory with its own taskUnity, and the warehouse is
                    // taken from that context. The method does not wait for the log, and a failure
                    // inside the task is not caught by the catch block below.
                    MessageTool.SaveEventLog(C.R("CustomizationWebApiService_000010"), C.R("CustomizationWebApiService_000009"), JsonConvert.JsonSerializer(rDto), user, userssid, null, null, null, null, CommonMethod.GetWh(taskUnity));
                }
                );
            }
            catch (Exception ex)
            {
                // Exceptions from the query, mapping or inbound log all end up here. Because
                // result is then non-empty, the commit below is skipped.
                result = result + receiptid + "," + C.R("CustomizationWebApiService_000011") + ":" + ex.Message;
            }
            if (string.IsNullOrEmpty(result))
            {
                // This single Commit(true) saves the receipt, its lines and the process step
                // together, using the unit of work the caller passed in.
                subunitofWork.Commit(true);
            }
            return result;
        }


        /// <summary>
        /// 获取未计费入库单列表
        /// </summary>
        /// <param name="whconfig"></param>
        /// <param name="takeCount"></param>
        /// <returns></returns>
        public List<SCM.WMS7.Model.Models.v_receipt_list> GetReceiptList(WHConfigQueryDTO whconfig, int takeCount = 100)
        {
            // Lists receipts whose IS_BILLING is "N", oldest CREATED_DATE first, capped at
            // takeCount. With the default of 100 and 250 pending rows, the first call returns the
            // 100 oldest. Later calls pick up the rest once SetReceipt changes the flag.
            var receiptListCrud = UnityTool.GetUnityContainer(ref whconfig).Resolve<CrudRepository<Model.Models.v_receipt_list>>();
            string orderBy = "CREATED_DATE ASC";
            List<Model.Models.v_receipt_list> query = receiptListCrud.GetQueryableByQuery(m => true, false).Where(q => q.IS_BILLING == "N").OrderBy(orderBy).Take(takeCount).ToList();
            return Mapper.Map<List<Model.Models.v_receipt_list>, List<SCM.WMS7.Model.Models.v_receipt_list>>(query);
        }

        /// <summary>
        /// 获取入库单详情列表
        /// </summary>
        /// <param name="whconfig"></param>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        public List<ReceiptDetailEditDTO> GetReceiptDetailList(WHConfigQueryDTO whconfig, string receiptId)
        {
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref whconfig);
            var _receiptDetailListCrud = unity.Resolve<CrudRepository<Model.Models.receipt_detail>>();
            List<Model.Models.receipt_detail> query = _receiptDetailListCrud.GetByQuery(q => q.RECEIPT_ID == receiptId);
            // Each row is passed to Reload before mapping, so the DTOs are built from the reloaded
            // rows.
            query.ForEach(f => _receiptDetailListCrud.Reload(f));

            List<ReceiptDetailEditDTO> dtos = new List<ReceiptDetailEditDTO>();
            Mapper.Map(query, dtos);
            return dtos;
        }

        /// <summary>
        /// Writes Flag straight into IS_BILLING. Only the value "N" makes the receipt appear in
        /// GetReceiptList again. The receipt is loaded by primary key, and the change is saved by
        /// Commit(true).
        /// </summary>
        public void SetReceipt(WHConfigQueryDTO whconfig, string receiptId, string Flag)
        {
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref whconfig);
            var unitOfWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var receiptListCrud = unity.Resolve<CrudRepository<Model.Models.receipt>>();
            var rr = receiptListCrud.GetByID(receiptId);

            rr.IS_BILLING = Flag;
            unitOfWork.Commit(true);
        }

        public List<SCM.WMS7.Model.Models.v_shipping_list> GetShippingList(WHConfigQueryDTO whconfig, int takeCount = 100)
        {
            // Works like GetReceiptList but on the shipping list view: IS_BILLING "N" rows, oldest
            // first, at most takeCount.
            var shippingListCrud = UnityTool.GetUnityContainer(ref whconfig).Resolve<CrudRepository<Model.Models.v_shipping_list>>();
            string orderBy = "CREATED_DATE ASC";
            List<Model.Models.v_shipping_list> query = shippingListCrud.GetQueryableByQuery(m => true, false).Where(q => q.IS_BILLING == "N").OrderBy(orderBy).Take(takeCount).ToList(); ;
            return Mapper.Map<List<Model.Models.v_shipping_list>, List<SCM.WMS7.Model.Models.v_shipping_list>>(query);

        }

        public List<ShippingOrderDetailEditDTO> GetShippingDetailList(WHConfigQueryDTO whconfig, string shippingOrderId)
        {
            // Returns every detail line of one shipping order, with no billing filter. An ID that
            // matches nothing gives an empty list.
            var shippingDetailListCrud = UnityTool.GetUnityContainer(ref whconfig).Resolve<CrudRepository<shipping_order_detail>>();
            List<shipping_order_detail> query = shippingDetailListCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId);
            List<ShippingOrderDetailEditDTO> dtos = new List<ShippingOrderDetailEditDTO>();
            Mapper.Map(query, dtos);
            return dtos;
        }

        /// <summary>
        /// 获取发货单明细列表
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public List<v_shipping_detail_list> GetShippingDetails(List<string> shippingOrderIds, string skuId)
        {
            // Matches any of the given order IDs together with the SKU. An empty ID list matches
            // no rows.
            var shippingDetailListCrud = unity.Resolve<CrudRepository<v_shipping_detail_list>>();
            List<v_shipping_detail_list> shippingDetails = shippingDetailListCrud.GetByQuery(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID) && q.SKU_ID == skuId);
            return shippingDetails;
        }

        /// <summary>
        /// 获取发货单明细列表
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public List<v_shipping_detail_list> GetShippingDetails(string shippingOrderId, string skuId)
        {
            // Same view and SKU filter as the list overload, for a single order ID.
            var shippingDetailListCrud = unity.Resolve<CrudRepository<v_shipping_detail_list>>();
            List<v_shipping_detail_list> shippingDetails = shippingDetailListCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId && q.SKU_ID == skuId);
            return shippingDetails;
        }

        /// <summary>
        /// 获取波次单的发货单明细列表
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public List<v_shipping_detail_list> GetShippingDetailsByWave(string waveId, string skuId)
        {
            var shippingDetailListCrud = unity.Resolve<CrudRepository<v_shipping_detail_list>>();
            // Selects by wave instead of order, so lines from every shipping order in the wave are
            // returned for the SKU.
            List<v_shipping_detail_list> shippingDetails = shippingDetailListCrud.GetByQuery(q => q.WAVE_ID == waveId && q.SKU_ID == skuId);
            return shippingDetails;
        }

        /// <summary>
        /// Mirrors SetReceipt for shipping orders. Flag replaces IS_BILLING, and the order leaves
        /// or re-enters GetShippingList depending on whether the value is "N".
        /// </summary>
        public void SetShippingOrder(WHConfigQueryDTO whconfig, string shippingId, string Flag)
        {
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref whconfig);
            var unitOfWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var shippingCrud = unity.Resolve<CrudRepository<Model.Models.shipping_order>>();
            var shipp = shippingCrud.GetByID(shippingId);
            shipp.IS_BILLING = Flag;
            unitOfWork.Commit(true);
        }


        public List<InventoryHistoryQueryDTO> GetInventoryHistoryList(WHConfigQueryDTO whconfig, string invDay = null)
        {
            var historyRepo = UnityTool.GetUnityContainer(ref whconfig).Resolve<CrudRepository<Model.Models.inventory_history>>();
            // Returns every inventory history row still flagged "N". Unlike the receipt and
            // shipping lists, there is no ordering or row cap.
            List<Model.Models.inventory_history> query = historyRepo.GetByQuery(q => q.IS_BILLING == "N");
            List<InventoryHistoryQueryDTO> dtos = new List<InventoryHistoryQueryDTO>();
            Mapper.Map(query, dtos);
            return dtos;
        }

        public void SetInventoryHistory(WHConfigQueryDTO whconfig, string invDay)
        {
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref whconfig);
            var unitOfWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            // Marks every history row of the given day as billed with one set-based update. The
            // day is passed as a 32-character VarString parameter, not concatenated into the SQL.
            string sql = $@"update inventory_history set IS_BILLING='Y' where inv_Day = @invDay";
            var prams = new MySqlParameter("@invDay", MySqlDbType.VarString, 32);
            prams.Value = invDay;
            // ExecuteSqlRaw sends the statement straight to the database, outside the unit of
            // work's change tracking. No Commit follows it.
            unitOfWork.DataContext.Database.ExecuteSqlRaw(sql, prams);

        }


        /// <summary>
        ///  增值服务费用查询
        /// </summary>
        /// <param name="whconfig"></param>
        /// <param name="takeCount"></param>
        /// <returns></returns>
        public List<VasChargeQueryDTO> GetVasChargeList(WHConfigQueryDTO whconfig, int takeCount = 100)
        {
            var vasChargeListCrud = UnityTool.GetUnityContainer(ref whconfig).Resolve<CrudRepository<vas_charge>>();
            string orderBy = "CREATED_DATE ASC";
            // Selects charges whose VAS_CHARGE_STATUS is 20, oldest first, capped at takeCount.
            // SetVasCharge writes this same field, so any other value removes a charge from this
            // list.
            List<vas_charge> query = vasChargeListCrud.GetQueryableByQuery(m => true, false).Where(q => q.VAS_CHARGE_STATUS == 20).OrderBy(orderBy).Take(takeCount).ToList(); ;
            var vasChargeQueryDTOs = new List<VasChargeQueryDTO>();
            Mapper.Map(query, vasChargeQueryDTOs);
            return vasChargeQueryDTOs;
        }

        /// <summary>
        /// 增值服务费用详细费用项
        /// </summary>
        /// <param name="whconfig"></param>
        /// <param name="vasChargeId"></param>
        /// <returns></returns>
        public List<VasChargeDetailEditDTO> GetVasChargeDetailList(WHConfigQueryDTO whconfig, string vasChargeId)
        {
            var vasChargeDetailListCrud = UnityTool.GetUnityContainer(ref whconfig).Resolve<CrudRepository<vas_charge_detail>>();
            // Returns the charge items belonging to one VAS charge header. An unknown ID gives an
            // empty list.
            List<vas_charge_detail> query = vasChargeDetailListCrud.GetByQuery(q => q.VAS_CHARGE_ID == vasChargeId);
            List<VasChargeDetailEditDTO> dtos = new List<VasChargeDetailEditDTO>();
            Mapper.Map(query, dtos);
            return dtos;
        }

        /// <summary>
        /// 增值服务费用上传状态修改
        /// </summary>
        /// <param name="whconfig"></param>
        /// <param name="vasChargeId"></param>
        /// <param name="Flag"></param>
        public void SetVasCharge(WHConfigQueryDTO whconfig, string vasChargeId, int Flag)
        {
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref whconfig);
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var vasChargeCrud = unity.Resolve<CrudRepository<vas_charge>>();
            var vasCharge = vasChargeCrud.GetByID(vasChargeId);
            // Flag is an integer status here, unlike the "Y"/"N" text flags used for receipts and
            // shipping orders. It is saved by the Commit(true) that follows.
            vasCharge.VAS_CHARGE_STATUS = Flag;
            unitOfWork.Commit(true);
        }

    }
}
