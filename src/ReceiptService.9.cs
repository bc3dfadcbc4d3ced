/*
 * Handles inbound receipts: it moves appointment rows to a new dock, sets channel and remark
 * fields on a receipt's user-defined rows, pages serial-detail and receiving-history data, and
 * receives goods. Receiving starts in ReceivingByReceivingDatas. It validates the input, groups it
 * by receipt and runs each group through ReceivingByReceipt in its own ReadCommitted transaction.
 * ReceivingByReceipt calls Init for the receipt, then matches each entry to that receipt's open
 * detail lines with the same SKU. A failing receipt is rolled back and its error is kept, so other
 * receipts still commit. DetailReceiving spreads one requested quantity across matching detail
 * lines in order.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebApp;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库管理函数集
    /// </summary>
     public partial class ReceiptService : BaseService, IReceiptService
     {
        #region 接口实现
        /// <summary>
        /// 更新码头
        /// </summary>
        /// <param name="appointmentId"></param>
        /// <param name="actualDockId"></param>
        /// <param name="actualDockName"></param>
        public void UpdateAppointmentDock(string appointmentId, string actualDockId, string actualDockName)
        {
            // The separate BaseService instance is used only to call AutoFillModelData on each
            // updated row.
            var funcInstance = new BaseService();
            // Every detail row of the appointment is loaded. A null or empty result throws before
            // any field changes.
            var appointDatas = _repo.GetByQuery<receipt_appointment_detail>(n => n.APPOINTMENT_ID == appointmentId);
            CheckAppointmentData(appointmentId, appointDatas);

            // Each row's status is checked before its dock fields are set. If one row throws, the
            // commit below is never reached.
            foreach (var appoint in appointDatas)
            {
                CheckAppointmentStatus(appoint);
                appoint.ACTUAL_DOCK_ID = actualDockId;
                appoint.ACTUAL_DOCK_NAME = actualDockName;
                funcInstance.AutoFillModelData(appoint);
            }

            // One commit saves the dock change for all rows of the appointment together.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 检查预约单状态
        /// </summary>
        /// <param name="appoint"></param>
        private void CheckAppointmentStatus(receipt_appointment_detail appoint)
        {
            // Only statuses 10 and 20 pass. Any other value throws an error that names the
            // appointment id.
            if (appoint.APPOINTMENT_STATUS.IsNotIn(10, 20))
            {
                throw new BusinessException(string.Format(C.R("Inbound_000230"), C.R("APPOINTMENT_ID"), appoint.APPOINTMENT_ID));
            }
        }

        /// <summary>
        /// 检查预约单明细是否存在
        /// </summary>
        /// <param name="appointmentId"></param>
        /// <param name="appoints"></param>
        private void CheckAppointmentData(string appointmentId, List<receipt_appointment_detail> appoints)
        {
            // Null and empty lists are both treated as a missing appointment.
            if (appoints == null || appoints.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("APPOINTMENT_ID"), appointmentId));
            }
        }

        /// <summary>
        /// 更新入库订单渠道号
        /// </summary>
        /// <param name="value"></param>
        /// <param name="receiptId"></param>
        public bool UpdateReceiptUdf9(string value, string receiptId)
        {
            // Returns false when the receipt has no user-defined row. Otherwise every matching row
            // gets R_UDF9, and one commit saves them all.
            var receiptQty = _repo.GetByQuery<receipt_udf>(c => receiptId == c.RECEIPT_ID, true);
            if (!receiptQty.Any())
            {
                return false;
            }
            foreach (receipt_udf receiptModel in receiptQty)
            {
                receiptModel.R_UDF9 = value;
                _repo.Update(receiptModel);
            }
            _unitofWork.Commit();

            return true;
        }
        /// <summary>
        /// 更新入库订单备注
        /// </summary>
        /// <param name="value"></param>
        /// <param name="receiptId"></param>
        public bool UpdateReceiptRemark(string value, string receiptId)
        {
            // Same pattern as UpdateReceiptUdf9, but it sets R_REMARK.
            var receiptQty = _repo.GetByQuery<receipt_udf>(c => receiptId == c.RECEIPT_ID, true);
            if (!receiptQty.Any())
            {
                return false;
            }

            foreach (receipt_udf receiptModel in receiptQty)
            {
                receiptModel.R_REMARK = value;
                _repo.Update(receiptModel);
            }
            _unitofWork.Commit();

            return true;
        }

        /// <summary>
        /// 获取入库序列号明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ReceiptSerialDetailQueryDTO> SearchReceiptSerialDetail(SearchParameters seachParameters)
        {
            var repo = _repo.GetByPage<receipt_serial_detail>(seachParameters);
            // The paged result is null-guarded before it is mapped to the query DTOs.
            var receiptSrlDetails = repo?.ToList();

            return WmsAutoMapper.Mapper.Map<List<receipt_serial_detail>, List<ReceiptSerialDetailQueryDTO>>(receiptSrlDetails);
        }

        /// <summary>
        /// 查询收货历史信息
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<v_receipt_detail_history> SearchVReceiptDetailHistory(SearchParameters seachParameters)
        {
            return _repo.GetByPage<v_receipt_detail_history>(seachParameters).ToList();
        }

        /// <summary>
        /// 针对入库单进行批量收货(指定收货数量)
        /// </summary>
        /// <param name="receivingDatas"></param>
        /// <returns></returns>
        public List<receipt_detail_history> ReceivingByReceipt(List<ReceivingDataDTO> receivingDatas)
        {
            var detailHistory = new List<receipt_detail_history>();

            //检查传入的收货参数合法性
            CheckRecevingDatas(receivingDatas);

            //初始化缓存
            var tmpModel = receivingDatas.First();
            // Init receives only the first entry's RECEIPT_ID, so every entry is taken to belong
            // to that receipt. ReceivingByReceivingDatas meets this by grouping on RECEIPT_ID.
            Init(tmpModel.RECEIPT_ID);

            //将参数按SKU分组进行收货
            var groupReceiving = receivingDatas.GroupBy(g => g.SKU_ID);
            foreach (var group in groupReceiving.ToList())
            {
                foreach (var ent in group)
                {
                    detailHistory.AddRange(DetailReceivingRenHistoryDatas(Details.Where(w => w.SKU_ID == group.Key && w.EXPECTED_QTY - w.RECEIVED_QTY > 0).OrderBy(o => o.LINE_ID).ToList(), ent));
                }
            }
            // Nothing is committed here. The caller commits or rolls back.
            return detailHistory;
        }


        /// <summary>
        /// 按入库单收货(针对多个入库单收货)
        /// </summary>
        /// <param name="receivingDatas"></param>
        public void ReceivingByReceivingDatas(List<ReceivingDataDTO> receivingDatas)
        {
            // Collects one message per failed receipt, so all failures are reported together at
            // the end.
            var message = new List<string>();
            //检查传入的收货参数合法性
            CheckRecevingDatas(receivingDatas);
            //检查收货订单状态
            CheckReciepts(receivingDatas);
            var newDetailHistory = new List<receipt_detail_history>();
            //按订单分组,进行收货，支持部分成功
            foreach (var group in receivingDatas.GroupBy(g => g.RECEIPT_ID))
            {
                // Each receipt runs in its own transaction, so one receipt's failure does not undo
                // the others.
                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        newDetailHistory.AddRange(ReceivingByReceipt(group.ToList()));
                        // The unit of work commit writes the changes inside the open transaction.
                        // The transaction commit then makes them permanent.
                        _unitofWork.Commit();
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Reset runs before the rollback. If either one throws, the error is
                            // only logged and the loop goes on to the next receipt.
                            _unitofWork.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception rollbackEx)
                        {

                            LogEx.LogDebug(rollbackEx.Message);
                        }
                        // The message carries the receipt id and the original exception text.
                        message.Add(string.Format(C.R("ReceiptService_Check6"), group.Key, ex.Message));
                        // A failed receipt skips the QC/putaway step below.
                        continue;
                    }
                }

                //自动插入QC质检单
                if (newDetailHistory.Any())
                {
                    // newDetailHistory is never cleared between groups. The list passed here holds
                    // histories from every receipt processed so far, not only from group.Key.
                    _inboundFunctiion.AutoAddQcOrPutaway(group.Key, "", "", newDetailHistory, null, "RECEIVING", _whModel, _unity, _unitofWork);
                }
            }
            if (message.Any())
            {
                // Thrown only after all groups have been tried. Receipts that succeeded stay
                // committed.
                throw new BusinessException(string.Join(";", message.ToArray()));
            }
        }
        #endregion

        #region 方法
        /// <summary>
        /// 判断是不是按托盘收货
        /// </summary>
        /// <param name="searchData"></param>
        /// <returns></returns>
        private bool IsPalletized(ReceivingDataDTO searchData)
        {
            // The receipt is validated before its palletized setting is read.
            CheckReciepts(new List<ReceivingDataDTO>() { searchData });

            if (!string.IsNullOrEmpty(searchData.RECEIPT_ID))
            {
                // With a receipt id, the answer comes from the order process flag
                // IS_RECEIPT_PALLETIZED being "Y".
                _relatedData.Register(searchData.RECEIPT_ID);
                if (_relatedData.GetOrderProcess().IS_RECEIPT_PALLETIZED == "Y")
                {
                    return true;
                }
            }
            //如果是多个入库单则从明细看有没有LPN
            else
            {
                var sqlSearch = new SearchParameters();
                // Without a receipt id, a where clause built from the DTO's fields is applied to
                // receipt_detail_lpn. The result is true if any matching LPN row has IS_RECEIVED
                // "N" or null.
                CommonMethod.GetSqlWhereByModel<ReceivingDataDTO, receipt_detail_lpn>(sqlSearch, searchData);
                return _repo.GetQueryableByQuery<receipt_detail_lpn>(x => true).Where(sqlSearch.QueryModel).Where(w => w.IS_RECEIVED == "N" || w.IS_RECEIVED == null).Count() > 0;
            }
            return false;
        }

        /// <summary>
        /// 作业搜索条件校验
        /// </summary>
        /// <param name="searchData"></param>
        private void CheckReceivingSearch(ReceivingDataDTO searchData)
        {
            // Reads every DTO property whose name lacks "_QTY" and maps null to an empty string.
            // It keeps the values CheckIsNull does not flag. Example: a DTO with only RECEIVED_QTY
            // set leaves nothing, so it throws.
            var searchFields = typeof(ReceivingDataDTO).GetProperties().Where(w => !w.Name.Contains("_QTY")).ToList().Select(s => s.GetValue(searchData, null) == null ? string.Empty : s.GetValue(searchData, null).ToString()).Where(w => CommonMethod.CheckIsNull(w) == false).ToList();
            if (!searchFields.Any())
            {
                throw new BusinessException(C.R("ReceiptService_Check7"));
            }
        }

        /// <summary>
        /// 按查询条件生成入库单明细的收货历史
        /// </summary>
        /// <param name="searchDto"></param>
        /// <param name="toSaveDto"></param>
        /// <param name="isStrSplitMatching"></param>
        /// <returns></returns>
        private List<ReceiptDetailHistoryEditDTO> DetailReceiving(ReceivingDataDTO searchDto, ReceivingDataDTO toSaveDto, bool isStrSplitMatching = false)
        {
            //先把能查询的无关数据进行查询
            SearchParameters sqlSearch = new SearchParameters();
            // The where clause is built from searchDto, and isStrSplitMatching is passed through
            // to change how string fields match.
            CommonMethod.GetSqlWhereByModel<ReceivingDataDTO, v_receipt_detail_list>(sqlSearch, searchDto, "", false, false, false, isStrSplitMatching);
            var query = _repo.GetQueryableByQuery<v_receipt_detail_list>(x => true).Where(sqlSearch.QueryModel);
            //再进行预期-收货-拒收后预期大于0的数据
            var allReceiptDetails = query.AsNoTracking().Where(w => w.RECEIVED_QTY < (w.EXPECTED_QTY - w.REJECTED_QTY)).ToList();
            // Only lines with RECEIVED_QTY below EXPECTED_QTY minus REJECTED_QTY remain. Example:
            // expected 10, rejected 2, received 8 is excluded. If none remain, it throws.
            if (allReceiptDetails == null || !allReceiptDetails.Any())
            {
                throw new BusinessException(C.R("ReceiptService_Check8"));
            }

            // Receipt ids and line ids are collected separately to filter receipt_detail and
            // receipt_detail_lot.
            var receiptIds = allReceiptDetails.Select(g => g.RECEIPT_ID).Distinct().ToList();
            var lienIds = allReceiptDetails.Select(g => g.LINE_ID).Distinct().ToList();
            // Matching is done separately on receipt ids and line ids, then narrowed to the
            // receipt and line pairs that appeared in the view result.
            var Details = _repo.GetQueryableByQuery<receipt_detail>(x => receiptIds.Contains(x.RECEIPT_ID) && lienIds.Contains(x.LINE_ID)).ToList()
                .Where(d => allReceiptDetails.Any(a => a.RECEIPT_ID == d.RECEIPT_ID && a.LINE_ID == d.LINE_ID)).ToList();
            // Lot rows are not narrowed to exact pairs. The First lookup below picks the matching
            // pair and throws if a detail line has no lot row.
            var Lots = _repo.GetQueryableByQuery<receipt_detail_lot>(x => receiptIds.Contains(x.RECEIPT_ID) && lienIds.Contains(x.LINE_ID)).ToList();

            var result = new List<ReceiptDetailHistoryEditDTO>();
            var recQty = toSaveDto.RECEIVED_QTY;
            // A RECEIVED_QTY of zero or less means no cap: every open line gets a history with its
            // generated quantity.
            bool isRecQty = recQty > 0;

            foreach (var item in Details)
            {
                var dataFirst = Details.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.LINE_ID);
                var dataSecond = Lots.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.LINE_ID);
                //通过入库单明细生成其历史
                var receiptDetailHistory = _inboundFunctiion.GenerateReceiptDetailHistory(dataFirst, dataSecond);

                if (toSaveDto != null)
                {
                    //设置页面需要拆分LOT或需要设置其他值
                    CommonMethod.SetEmptyToNull(toSaveDto);
                    // Copies the caller's values onto the history, except properties named with
                    // "_QTY" or "LINE_ID". The quantities and the line stay as generated from the
                    // detail.
                    WMS7.DTO.AutoMapper.Extend(receiptDetailHistory, toSaveDto, null, false, null, typeof(ReceivingDataDTO).GetProperties().Where(w => !w.Name.Contains("_QTY") && !w.Name.Contains("LINE_ID")).Select(s => s.Name).ToArray());
                }

                if (isRecQty)
                {
                    // Example: requested 12, first history quantity 5, so recQty drops to 7 and
                    // the history keeps 5. Next quantity 10, so that history is set to 7, recQty
                    // becomes 0 and the loop stops.
                    if (recQty > receiptDetailHistory.RECEIVED_QTY)
                    {
                        recQty = CommonMethod.GetDecReduce(recQty, receiptDetailHistory.RECEIVED_QTY);
                    }
                    else
                    {
                        receiptDetailHistory.RECEIVED_QTY = recQty;
                        recQty = 0;
                    }
                }
                result.Add(receiptDetailHistory);

                if (isRecQty && recQty <= 0) break;
            }

            //收货数量超出可收数量则抛出异常
            if (recQty > 0)
            {
                // Any quantity left after all open lines means the request exceeded what can still
                // be received.
                throw new BusinessException(C.R("ReceiptService_Check9"));
            }

            return result;
        }
        #endregion
    }
}
