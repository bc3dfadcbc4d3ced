/*
 * Handles outbound steps for shipping orders and inventory moves, and reports most failures as
 * SyncResult entries with IS_OK set to "N" rather than by throwing. AllocateByLpn checks the order
 * and its line, then matches allocatable inventory to the given pallets. It hands those matches to
 * the outbound service to allocate, pick and ship, in that order. Other methods read stock-up rows
 * with a raw SQL query, flag shipping UDF rows, drive an InvMoveService from building details to
 * confirmation, and close orders inside one database transaction. Private helpers recompute a
 * stock-up detail's status from its stocked and picked quantities.
 */
using AutoMapper;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Config;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Mivetro;
using SCM.WMS7.DTO.Query.ShippingStockup;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Mivetro;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// MIVETRO 出库相关服务
    /// </summary>
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// 库存分配
        /// </summary>
        public List<SyncResult> AllocateByLpn(string shippingorderid, string lineid, List<ReceiptDetailLpnEditDTO> lpnList)
        {
            var para = new { shippingorderid };
            var result = new List<SyncResult>();
            // A null or empty pallet list fails before any database read, and the result holds a
            // single error entry.
            if (lpnList == null || lpnList.Count == 0)
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = CR_WMS7_SERVICE.托盘信息必传() ?? "" });
                return result;
            }
            var order = _repo.Get<shipping_order>(q => q.SHIPPING_ORDER_ID == para.shippingorderid, false);
            if (order == null)
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = CR_WMS.出库订单不存在或已删除() ?? "" });
                return result;
            }
            else if (order.ORDER_STATUS_SC == CommonStatus.Closed)
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(CR_WMS7_SERVICE.出库单已关闭Cannot分配库存(), para.shippingorderid) ?? "" });
                return result;
            }
            // decimal.Parse throws on a null or non-numeric lineid, and that exception is not
            // turned into a SyncResult.
            var para1 = new { shippingorderid, lineId = decimal.Parse(lineid) };
            var d = _repo.Get<shipping_order_detail>(w => w.SHIPPING_ORDER_ID == para.shippingorderid && w.LINE_ID == para1.lineId);
            // A missing line and a closed line get the same message, built from the order id and
            // the raw lineid text.
            if (d == null || d.ORDER_STATUS_SC == CommonStatus.Closed)
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format(CR_WMS7_SERVICE.出库单明细不存在或已关闭(), para.shippingorderid, lineid) ?? "" });
                return result;
            }
            else
            {
                var detailEditDTO = new ShippingPickDetailEditDTO();
                // An empty edit DTO and default search parameters are passed, so the candidate
                // rows come straight from the outbound service's manual-allocation query for this
                // order line.
                var invList = _outboundService.GetManualAllocateData(para.shippingorderid, lineid, detailEditDTO, new SearchParameters(), true);
                if (invList == null || invList.Count == 0)
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format("未获取到{0} {1} 的库存信息", para.shippingorderid, para1.lineId) });
                    return result;
                }
                // 按托盘匹配库存
                var pickDetails = new List<ShippingPickDetailQueryDTO>();
                // An inventory row is kept only when a pallet in lpnList has the same LPN_ID, and
                // the first such pallet is used. Example: inventory on LPNs A, B and C with
                // pallets B and D gives one pick detail, for B, and D is ignored.
                foreach (var inv in invList)
                {
                    var lpn = lpnList.FirstOrDefault(f => f.LPN_ID == inv.LPN_ID);
                    if (lpn != null)
                    {
                        var pickDetail = WmsAutoMapper.Mapper.Map<ShippingWhDetailQueryDTO, ShippingPickDetailQueryDTO>(inv);
                        // The allocated quantity is taken from the pallet's PALLETIZED_QTY, not
                        // from the inventory row. .Value throws if that quantity is null. If two
                        // inventory rows share an LPN_ID, both get the full pallet quantity.
                        pickDetail.ALLOCATED_QTY = lpn.PALLETIZED_QTY.Value;
                        pickDetail.EDI_SYNC_FLG = "N";
                        pickDetails.Add(pickDetail);
                    }
                }
                if (pickDetails.Count == 0)
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format("{0} {1} 未匹配到对应托盘的库存信息", para.shippingorderid, para1.lineId) });
                    return result;
                }
                // A non-empty message from ManualAllocate counts as failure and stops the method
                // before pick and ship.
                string msg = _outboundService.ManualAllocate(pickDetails, false, null, _unity);
                if (!string.IsNullOrEmpty(msg))
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = msg });
                    return result;
                }
                // On success the returned list is empty, so an empty list is how callers see that
                // allocation, pick and ship all ran.
                _outboundService.AutoPick(para.shippingorderid);
                _outboundService.Shipping(para.shippingorderid, null, "SHIPPING_ORDER");
                return result;
            }
        }
        /// <summary>
        /// 获取出库备货单数据
        /// </summary>
        public List<SyncResult> GetShippingStockupList()
        {
            var result = new List<SyncResult>();
            // The SQL text takes no parameters. All rows are returned in DATA of a single entry
            // with IS_OK "Y".
            var list = _repo.SqlQuery<ShippingStockupDetailQueryDTO3>(MivetroSql.MIVETRO_SHIPPING_STOCKUP_ZONE_QUERY);
            if (list == null || list.Count == 0)
            {
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = "未查询到数据" });
                return result;
            }
            else
            {
                result.Add(new SyncResult() { IS_OK = "Y", DATA = list });
                return result;
            }
        }
        /// <summary>
        /// MLILY同步出库备货标识
        /// </summary>
        /// <param name="Id"></param>
        public void UpdateShippingAllocateFlg(List<string> Id)
        {
            //使用上下文获取Db进行开启事务
            var tranFact = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // Every shipping_udf row whose SHIPPING_ORDER_ID is in Id gets SO_UDF10 set to
                // "Y". Ids with no matching row are skipped without error.
                _repo.GetByQuery<shipping_udf>(w => Id.Contains(w.SHIPPING_ORDER_ID), true, false).ForEach(data =>
                {
                    data.SO_UDF10 = "Y";
                    _repo.Update<shipping_udf>(data);
                });
                // The unit of work saves the tracked changes first, and only then does the
                // database transaction commit. An exception from either step goes to the rollback.
                _unitofWork.Commit(true);
                tranFact.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // A failed rollback is only logged, so the original exception still reaches
                    // the caller.
                    tranFact.Rollback();
                }
                catch (Exception exRollback)
                {
                    LogEx.LogDebug(exRollback.Message);
                }
                throw ex;
            }
            finally
            {
                tranFact.Dispose();
            }
        }
        /// <summary>
        /// MLILY创建任务并确认
        /// </summary>
        /// <param name="InvMoveEditDTO"></param>
        /// <param name="isCreateMove"></param>
        /// <returns></returns>
        public List<SyncResult> CreatMoveUnionConfirm(InvMoveEditDTO InvMoveEditDTO, bool isCreateMove = true)
        {
            var result = new List<SyncResult>();
            // A new InvMoveService is resolved on each call. Its calls run in a fixed order: set
            // header data, build and add details, clean quantities, add completed details, then
            // change status.
            var serviceInvMove = _unity.Resolve<InvMoveService>();
            serviceInvMove.SetData(InvMoveEditDTO, isCreateMove);
            LogEx.LogInfo("生成主单结束");
            var details = serviceInvMove.BuildDetails(InvMoveEditDTO.DETAILS);
            LogEx.LogInfo("生成明细结束");
            var errors = serviceInvMove.AddDetails(details);
            // Errors from AddDetails are returned unchanged, and this method commits nothing in
            // that case.
            if (errors.Any())
            {
                return errors;
            }
            serviceInvMove.CleanDetailQty();
            serviceInvMove.AddComplatedDetails(false);
            serviceInvMove.UpdateOrderStatus(InvMoveStatus.Allocated);
            // The first commit saves the Allocated status before the status is changed to
            // Confirmed and committed again.
            _unitofWork.Commit();

            serviceInvMove.UpdateOrderStatus(InvMoveStatus.Confirmed);
            _unitofWork.Commit();
            return result;
        }

        /// <summary>
        /// 出库订单关闭
        /// </summary>
        public string CloseOrder(string shippingorderids)
        {
            var outboundService = _unity.Resolve<OutboundInfoService>();
            var result = string.Empty;
            // The ids are split on commas with empty segments dropped, and each id is wrapped in a
            // one-element object array. Example: "A,,B" becomes [["A"], ["B"]].
            var orderidList = shippingorderids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => new object[] { s }).ToList();
            //使用上下文获取Db进行开启事务
            using (var tranFact = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    // Each step's non-empty message is thrown as BusinessException, so both steps
                    // share one rollback path. The status change is kept only if the pallet-plan
                    // delete also succeeds.
                    result = outboundService.ShippingOrderStatusUpdate(orderidList, CommonStatus.Closed);
                    if (!string.IsNullOrEmpty(result)) { throw new BusinessException(result); }
                    result = outboundService.DeleteShippingPackingDetailByOrderids(shippingorderids);//删除托盘计划
                    if (!string.IsNullOrEmpty(result)) { throw new BusinessException(result); }
                    tranFact.Commit();
                }
                catch (Exception e)
                {
                    // The exception message becomes the return value, so an empty string means the
                    // orders were closed and committed.
                    result = e.Message;
                    try
                    {
                        _unitofWork.Reset();
                        tranFact.Rollback();
                    }
                    catch (Exception exRollback)
                    {
                        LogEx.LogDebug(exRollback.Message);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 填充修改人、创建人、创建日期、修改日期
        /// </summary>
        /// <param name="dto"></param>
        private void FillDate(ShippingOrderDetailEditDTO dto)
        {
            // Fills the audit fields through CommonMethod with its default options.
            // FillDetailBaseInfo passes two extra true flags.
            CommonMethod.AutoFillModelData(dto, _unity);
        }

        /// <summary>
        /// 执行SQl
        /// </summary>
        /// <param name="sql"></param>
        private void ExecuteSql(string sql)
        {
            _repo.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// 更新备货单状态
        /// </summary>
        /// <param name="entity"></param>
        private void UpdateShippingStockupDetail(shipping_stockup_detail entity)
        {
            // The detail counts as fully stocked up once the picked quantity reaches or passes the
            // stock-up quantity, and as partly stocked up otherwise. Example: STOCKUP_QTY 10 with
            // PICKED_QTY 10 gives Stockup, and with PICKED_QTY 6 gives PartStockup.
            entity.STOCKUP_STATUS_SC = (entity.STOCKUP_QTY - entity.PICKED_QTY) <= 0 ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
            entity.UPDATED_DATE = DateTime.Now;
            entity.UPDATED_BY = LoginUser.UserID;
            _repo.Update(entity);
        }

        /// <summary>
        /// 明细对象自动填充基本信息
        /// </summary>
        /// <param name="model"></param>
        private void FillDetailBaseInfo(ShippingOrderDetailEditDTO model)
        {
            CommonMethod.AutoFillModelData(model, _unity, true,true);
        }

        /// <summary>
        /// 更新状态
        /// </summary>
        /// <param name="stockup"></param>
        private void UpdateStockupStatus(shipping_stockup_detail stockup)
        {
            // Applies the same status rule and audit fields as UpdateShippingStockupDetail,
            // through the explicitly typed generic Update.
            stockup.STOCKUP_STATUS_SC = (stockup.STOCKUP_QTY - stockup.PICKED_QTY) <= 0 ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
            stockup.UPDATED_DATE = DateTime.Now;
            stockup.UPDATED_BY = LoginUser.UserID;
            _repo.Update<shipping_stockup_detail>(stockup);
        }
    }
}
