/*
 * Prepares outbound shipping data in four ways. It resets a copied shipping order DTO to a new
 * manual draft. It recomputes a wave's stock-up status from summed detail quantities and stamps
 * execution times on the wave's status-80 row. It resets EDI sync flags on chosen shipping history
 * lines. It maps order types to codes in two steps: SetOrderTypes loads the matching
 * sys_code_detail rows into the shared _dicOrderTypes field in one query, and OrderToConvertValue
 * then reads that field for each item, so the loader must run first. Both steps do nothing while
 * _isConvertValue is true.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Dapper;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CoreUtility;
using Quantum.FrameWorkCore.CoreUtility.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using QuantumFramework.EntityExtend;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Dynamic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Received;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region  Service Handler Methods

        /// <summary>
        /// 复制出库指令时清空部分出库指令字段
        /// </summary>
        /// <param name="ShippingOrderDTO"></param>
        public void CopyOrderClearField(ShippingOrderEditDTO ShippingOrderDTO)
        {
            // Marks the copy as manually created and puts every status field back to New.
            ShippingOrderDTO.ORDER_FROM_SC = "FromManual";
            ShippingOrderDTO.ORDER_STATUS_SC = CommonStatus.New.ToString();
            // Clears identifiers tied to the source order's wave, waybill, external systems and
            // outbound, so the copy carries no links to the original's processing.
            ShippingOrderDTO.WAVE_ACTION_ID = string.Empty;
            ShippingOrderDTO.WAYBILL_NO = string.Empty;
            ShippingOrderDTO.EXTERNAL_ORDER_ID = string.Empty;
            ShippingOrderDTO.EXTERNAL_ORDER_ID2 = string.Empty;
            ShippingOrderDTO.WAVE_ID = string.Empty;
            ShippingOrderDTO.WAVE_ACTION_ID = string.Empty;
            ShippingOrderDTO.OUTBOUND_ID = string.Empty;
            ShippingOrderDTO.SO_ID = string.Empty;
            // Zeroes all running totals so that quantities, weights, amounts and volume are built
            // up again for the copy's own lines.
            ShippingOrderDTO.TOTAL_ALLOCATED_QTY = 0;
            ShippingOrderDTO.TOTAL_AMOUNT = 0;
            ShippingOrderDTO.TOTAL_CASE_QTY = 0;
            ShippingOrderDTO.TOTAL_GROSS_WGT = 0;
            ShippingOrderDTO.TOTAL_INVOICE_AMOUNT = 0;
            ShippingOrderDTO.TOTAL_NET_WGT = 0;
            ShippingOrderDTO.TOTAL_ORDER_QTY = 0;
            ShippingOrderDTO.TOTAL_ORIGINAL_QTY = 0;
            ShippingOrderDTO.TOTAL_PICKED_QTY = 0;
            ShippingOrderDTO.TOTAL_PREALLOCATED_QTY = 0;
            ShippingOrderDTO.TOTAL_REVIEWED_QTY = 0;
            ShippingOrderDTO.TOTAL_SHIPPED_QTY = 0;
            ShippingOrderDTO.TOTAL_STOCKUP_QTY = 0;
            ShippingOrderDTO.TOTAL_REP_QTY = decimal.Zero;
            ShippingOrderDTO.TOTAL_REP_CONFIRM_QTY = decimal.Zero;
            ShippingOrderDTO.TOTAL_VOLUME = 0;
            // Each process flag is set back to "N", so the copy counts as not yet waved,
            // cancelled, billed, synced or printed.
            ShippingOrderDTO.IS_WAVE = "N";
            ShippingOrderDTO.IS_CANCEL = "N";
            ShippingOrderDTO.IS_BILLING = "N";
            ShippingOrderDTO.IS_EDI_SYNC = "N";
            ShippingOrderDTO.IS_EDI_SYNC_T = "N";
            ShippingOrderDTO.IS_INVOICE_PRINT = "N";
            ShippingOrderDTO.IS_PRINT = "N";
            ShippingOrderDTO.IS_RECEIPT_PRINT = "N";
            ShippingOrderDTO.PREALLOCATED_STATUS_SC = CommonStatus.New.ToString();
            ShippingOrderDTO.STOCKUP_STATUS_SC = CommonStatus.New.ToString();
            ShippingOrderDTO.SHIPPING_STATUS_SC = CommonStatus.New.ToString();
            // Leaves ORDER_DATE as the only date set to the copy time, and REQUEST_SHIP_DATE gets
            // DateTime.MinValue rather than null.
            ShippingOrderDTO.ACTUAL_SHIP_DATE = null;
            ShippingOrderDTO.EXPENSE_CHARGE_DATE = null;
            ShippingOrderDTO.CLOSED_DATE = null;
            ShippingOrderDTO.CREATED_DATE = null;
            ShippingOrderDTO.ORDER_DATE = DateTime.Now;
            ShippingOrderDTO.REQUEST_ARRIVAL_DATE = null;
            ShippingOrderDTO.REQUEST_SHIP_DATE = DateTime.MinValue;
            ShippingOrderDTO.LOC_CONVERGE = null;
        }
        /// <summary>
        /// 波次单状态设定修正实体-已经全部备货则状态为备货完成
        /// </summary>
        /// <param name="waveid"></param>
        public void UpdateWaveOrderStart(string waveid)
        {
            // A null or empty wave id means there is no wave to recompute, so nothing is read or
            // committed.
            if (string.IsNullOrEmpty(waveid))
            {
                return;
            }
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            var unity = UnityTool.GetUnityContainer();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var V_wavedetails = unity.Resolve<CrudRepository<v_wave_detail_list>>();
            var wavestatusrepo = unity.Resolve<CrudRepository<wave_status>>();
            // Reads the view rows for the wave, whose per-row stock-up and order quantities are
            // summed below.
            List<v_wave_detail_list> waveDetails = V_wavedetails.GetByQuery(p => p.WAVE_ID == waveid);
            if (waveDetails == null)
            {
                return;
            }
            // Only waves that have a status row with STATUS 80 are recomputed. Because of this
            // check, the helper's "New" branch always receives a non-null status row from this
            // caller.
            wave_status waveStatus = wavestatusrepo.GetByQuery(s => s.WAVE_ID == waveid && s.STATUS == 80).FirstOrDefault();
            if (waveStatus == null)
            {
                return;
            }
            // The status comes from the ratio of stocked-up to ordered quantity. For example,
            // stock-up 0 gives New, 30 of 50 gives PartStockup, and 50 of 50 (or more) gives
            // Stockup.
            if (waveDetails.Sum(p => p.TOTAL_STOCKUP_QTY) == 0)
            {
                UpdateWaveStatusById(unity, waveDetails[0].WAVE_ID, loginUser, "New");
            }
            else if (waveDetails.Sum(p => p.TOTAL_STOCKUP_QTY) < waveDetails.Sum(p => p.TOTAL_ORDER_QTY))
            {
                UpdateWaveStatusById(unity, waveDetails[0].WAVE_ID, loginUser, "PartStockup");
            }
            else
            {
                UpdateWaveStatusById(unity, waveDetails[0].WAVE_ID, loginUser, "Stockup");
            }
            // Commits after the helper has applied its updates through the repositories.
            uow.Commit();
        }
        /// <summary>
        /// 更新波次单信息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="Waveid"></param>
        /// <param name="loginUser"></param>
        /// <param name="isPartStockup"></param>
        private void UpdateWaveStatusById(IWmsWorkContext unity, string Waveid, DTO_LOGIN_USER_INFO loginUser, string isPartStockup)
        {
            // Loads both the wave header and its status-80 row. The header's WAVE_STATUS_SC is a
            // numeric string compared against the WaveStatus int constants.
            var wavestatusrepo = unity.Resolve<CrudRepository<wave_status>>();
            var waverepo = unity.Resolve<CrudRepository<wave>>();
            var iWave = waverepo.GetByQuery(p => p.WAVE_ID == Waveid).FirstOrDefault();
            var iWaveStatus = wavestatusrepo.GetByQuery(s => s.WAVE_ID == Waveid && s.STATUS == 80).FirstOrDefault();
            List<int> listWaveStatus = new List<int>()
            {
                WaveStatus.New,
                WaveStatus.PartStockup,
                WaveStatus.Stockup
            };
            // Only a wave that is currently New, PartStockup or Stockup is changed. Any other
            // status leaves both entities untouched and skips the wave update.
            if (listWaveStatus.Contains(int.Parse(iWave.WAVE_STATUS_SC)))
            {
                switch (isPartStockup)
                {
                    case "Stockup":
                        if (listWaveStatus.Contains(int.Parse(iWave.WAVE_STATUS_SC)))
                        {
                            // WaveStatus members are ints, so ToString stores their digits. This
                            // keeps the int.Parse checks above working.
                            iWave.WAVE_STATUS_SC = WaveStatus.Stockup.ToString();
                        }
                        if (iWaveStatus != null)
                        {
                            //执行时间
                            if (string.IsNullOrEmpty(iWaveStatus.EXECUTE_B_DATE.ToString()) || iWaveStatus.EXECUTE_B_DATE == null || iWaveStatus.EXECUTE_B_DATE == default(DateTime))
                            {
                                iWaveStatus.EXECUTE_B_DATE = DateTime.Now;
                                iWaveStatus.EXECUTE_E_DATE = DateTime.Now;
                                iWaveStatus.EXECUTE_BY = loginUser.UserID;
                                iWaveStatus.UPDATED_DATE = DateTime.Now;
                                iWaveStatus.UPDATED_BY = loginUser.UserID;
                                wavestatusrepo.Update(iWaveStatus);
                            }
                            else
                            {
                                iWaveStatus.EXECUTE_E_DATE = DateTime.Now;
                                iWaveStatus.EXECUTE_BY = loginUser.UserID;
                                iWaveStatus.UPDATED_DATE = DateTime.Now;
                                iWaveStatus.UPDATED_BY = loginUser.UserID;
                                wavestatusrepo.Update(iWaveStatus);
                            }
                        }
                        break;
                    case "PartStockup":
                        if (listWaveStatus.Contains(int.Parse(iWave.WAVE_STATUS_SC)))
                        {
                            iWave.WAVE_STATUS_SC = WaveStatus.PartStockup.ToString();
                        }
                        // For partial stock-up, the start time is set only on the first pass. The
                        // end time is left alone because the wave is not yet fully stocked.
                        if (iWaveStatus != null && (string.IsNullOrEmpty(iWaveStatus.EXECUTE_B_DATE.ToString()) || iWaveStatus.EXECUTE_B_DATE == null || iWaveStatus.EXECUTE_B_DATE == default(DateTime)))
                        {
                            iWaveStatus.EXECUTE_B_DATE = DateTime.Now;
                            iWaveStatus.EXECUTE_BY = loginUser.UserID;
                            iWaveStatus.UPDATED_DATE = DateTime.Now;
                            iWaveStatus.UPDATED_BY = loginUser.UserID;
                            wavestatusrepo.Update(iWaveStatus);
                        }
                        break;
                    case "New":
                        if (listWaveStatus.Contains(int.Parse(iWave.WAVE_STATUS_SC)))
                        {
                            iWave.WAVE_STATUS_SC = WaveStatus.New.ToString();
                        }
                        // Dropping back to New clears the execution start, so a later PartStockup
                        // or Stockup stamps a fresh start time.
                        iWaveStatus.EXECUTE_B_DATE = default(DateTime?);
                        iWaveStatus.EXECUTE_BY = loginUser.UserID;
                        iWaveStatus.UPDATED_DATE = DateTime.Now;
                        iWaveStatus.UPDATED_BY = loginUser.UserID;
                        wavestatusrepo.Update(iWaveStatus);
                        break;
                    default:
                        break;
                }
                // Saves the header's status, whichever case ran, as long as the status check above
                // passed.
                waverepo.Update(iWave);
            }
        }
        /// <summary>
        /// 接口同步状态重置
        /// </summary>
        public List<SyncResult> InterfaceSyncReset(string id,string lineids)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            var fWmsWorkContext = UnityTool.GetUnityContainer();
            CrudRepository<shipping_detail_history> _detail = fWmsWorkContext.Resolve<CrudRepository<shipping_detail_history>>();
            UnitOfWork<scmwmsContext> _unitOfWork = fWmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
            // lineids is a comma-separated list of SHIPPING_HISTORY_ID values. Parts are not
            // trimmed, so "a, b" yields " b" and that line will not match.
            List<string> lineIds = lineids.Split(",").ToList();
            // Limits the lookup to history lines of the given shipping order, so ids that belong
            // to other orders are ignored.
            List<shipping_detail_history> details = _detail.GetByQuery(p => p.SHIPPING_ORDER_ID == id && lineIds.Contains(p.SHIPPING_HISTORY_ID), isNoTracking: true);
            foreach (var item in details)
            {
                // Rows already at "N" are skipped, so running this again changes nothing. Changed
                // rows go through the base AutoFillModelData before each update.
                if (item.EDI_SYNC_FLG != "N")
                {
                    item.EDI_SYNC_FLG = "N";
                    base.AutoFillModelData(item);
                    _detail.Update(item);
                }
            }
            // Commits all flag resets together once the loop ends.
            _unitOfWork.Commit();
            return syncResults;
        }
        /// <summary>
        /// 一次性获取订单类型
        /// </summary>
        /// <param name="objectList"></param>
        private void SetOrderTypes(List<object> objectList)
        {
            var list = new List<ShippingOrderEditDTO>();
            // The lookup is skipped while _isConvertValue is set. OrderToConvertValue checks the
            // same flag, so both halves turn off together.
            if (_isConvertValue) { return; }
            for (int i = 0; i < objectList.Count; i++)
            {
                list.Add(objectList[i] as ShippingOrderEditDTO);
            }
            //订单类型
            var orderTypes = list.Select(n => n.ORDER_TYPE_SC).Distinct().ToList();
            // An order type may arrive as a code or as either description. Rows are matched
            // against SYS_CODE, SYS_CODE_DESCR_CH and SYS_CODE_DESCR_EN under the
            // ShippingOrderType code type.
            _dicOrderTypes = _repo.GetQueryableByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == "ShippingOrderType" && (orderTypes.Contains(n.SYS_CODE) || orderTypes.Contains(n.SYS_CODE_DESCR_CH) || orderTypes.Contains(n.SYS_CODE_DESCR_EN)), false).ToList();
        }
        /// <summary>
        /// Rewrites an item's ORDER_TYPE_SC to its canonical SYS_CODE, using the rows cached by
        /// SetOrderTypes, which must have filled _dicOrderTypes first. A match on the code wins
        /// over SYS_CODE_DESCR_CH, which wins over SYS_CODE_DESCR_EN. For example, a value equal to
        /// a row's SYS_CODE_DESCR_EN becomes that row's SYS_CODE.
        /// </summary>
        private void OrderToConvertValue(ShippingOrderEditDTO item)
        {
            if (!_isConvertValue)
            {
                var iOrderType = _dicOrderTypes.FirstOrDefault(n => n.SYS_CODE == item.ORDER_TYPE_SC)
                    ?? _dicOrderTypes.FirstOrDefault(n => n.SYS_CODE_DESCR_CH == item.ORDER_TYPE_SC)
                    ?? _dicOrderTypes.FirstOrDefault(n => n.SYS_CODE_DESCR_EN == item.ORDER_TYPE_SC);
                // A value that matches no cached row is left as it was.
                if (iOrderType != null)
                {
                    item.ORDER_TYPE_SC = iOrderType.SYS_CODE;
                }
            }
        }
        #endregion
    }
}
