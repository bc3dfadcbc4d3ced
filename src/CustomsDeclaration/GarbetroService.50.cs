/*
 * Holds several receiving and move-order routines of the service. A tally-group check decides
 * whether a new receipt group matches the tally groups and tally rule ids already attached to an
 * existing container. Batch receiving cancellation groups matching receipt history rows by receipt
 * and then by receipt line, hands each group to a ReceivingProcessor and commits everything in one
 * database transaction. Move-order confirmation for one container loosens a location-status role,
 * confirms the move, updates the target location status and commits only when every confirmation
 * result succeeded.
 */
using System.Collections.Generic;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.MySql;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MessageContract;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Location;
using SCM.WMS7.Service.ReplenishDriver.Runers;
using SCM.WMS7.Service.Transfer;
using System;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Base;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 私有方法

        /// <summary>
        /// 检查确定相同的托盘添加是否符合条件
        /// </summary>
        private bool IsSameTallyGroupRuleIds(string receiptId, string groupId, receipt_detail_lpn existLpnModel,  IWmsWorkContext unity)
        {
            // Collects every tally group and receipt line already on the existing container's
            // receipt and LPN; the line ids are then used to look up the tally rules of those
            // lines.
            var sameLpnDetails = _repo.GetQueryableByQuery<receipt_detail_lpn>(p => p.RECEIPT_ID == existLpnModel.RECEIPT_ID && p.LPN_ID == existLpnModel.LPN_ID).Select(p => new { p.TALLY_GROUP_ID, p.RECEIPT_LINE_ID }).ToList();
            var existGroups = sameLpnDetails.Select(p => p.TALLY_GROUP_ID).Distinct().ToList().RemoveNull();
            var existsLineIds = sameLpnDetails.Select(p => p.RECEIPT_LINE_ID).Distinct().ToList();
            var existRuleIds = _repo.GetQueryableByQuery<receipt_detail>(p => p.RECEIPT_ID == existLpnModel.RECEIPT_ID && existsLineIds.Contains(p.LINE_ID)).Select(p => p.TALLY_RULES_ID).Distinct().ToList().RemoveNull();

            // Reads the tally groups and rules of the incoming group on the target receipt, so
            // both sides can be compared as distinct id lists.
            var newGroupDetails = _repo.GetQueryableByQuery<receipt_detail>(p => p.RECEIPT_ID == receiptId && p.TALLY_GROUP_ID == groupId).Select(p => new { p.TALLY_GROUP_ID, p.TALLY_RULES_ID }).ToList();
            var newGroups = newGroupDetails.Select(p => p.TALLY_GROUP_ID).Distinct().ToList().RemoveNull();
            var ruleIds = newGroupDetails.Select(p => p.TALLY_RULES_ID).Distinct().ToList().RemoveNull();

            // Both the groups and the rules must match; a container with groups {g1} can take
            // group g1 only if its rule set is also identical.
            return SameListString(existGroups, newGroups) && SameListString(existRuleIds, ruleIds);
        }

        private bool SameListString(List<string> list1,List<string> list2)
        {
            if (list1 == null && list2 == null) return true;
            if (list1 == null || list2 == null) return false;
            // Inputs here are distinct lists, so an equal count plus full containment amounts to
            // set equality: ["g1","g2"] against ["g2","g1"] gives true, while ["g1"] against
            // ["g1","g2"] fails on count.
            if (list1.Count != list2.Count || !list1.All(list2.Contains)) return false;
            return true;
        }

        /// <summary>
        /// 检查容器是否能被绑定
        /// </summary>
        private void CheckCanBindLpn(bool isSeedWall, string lpn, string receiptId)
        {
            // Any container that is not on a seed wall is rejected with a business error naming
            // the receipt that holds it.
            if (!isSeedWall)
                throw new BusinessException(C.R($"容器{lpn}已被入库单{receiptId}使用,无法绑定!"));
        }

        #endregion

        public void BatchCancelReceiving(List<string> receiptIdList, List<ReceiptDetailHistory2Dto> receiptDetailHistories)
        {
            var processor = _unity.Resolve<ReceivingProcessor>();

            // Anonymous types compare by value, so the Contains filter below matches history rows
            // on the LPN_ID and SKU_ID pair.
            var lpnSkuList = (from p in receiptDetailHistories select new { LPN_ID = p.LPN_ID, SKU_ID = p.SKU_ID }).Distinct().ToList();

            //获取收货历史记录
            var details = _repo.GetByQuery<receipt_detail_history>(p => receiptIdList.Contains(p.RECEIPT_ID), true)
                    ?.Where(q => lpnSkuList.Contains(new { LPN_ID = q.LPN_ID, SKU_ID = q.SKU_ID })).ToList();
            // Returns before any transaction is opened when nothing matches.
            if (details == null || !details.Any()) return;
            var detailDic = details.GroupBy(p => p.RECEIPT_ID).ToDictionary(k => k.Key, v => v.ToList());
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var keyValue in detailDic)
                {
                    // Within one receipt, history rows are split by receipt line, because the
                    // processor is set up for one receipt and line at a time.
                    var subDic = keyValue.Value.GroupBy(p => p.RECEIPT_LINE_ID).ToDictionary(k => k.Key, v => v.ToList());
                    foreach (var item in subDic)
                    {
                        // SetProcessData must run before Cancel so the processor works on the
                        // right receipt line.
                        processor.SetProcessData(keyValue.Key, item.Key);
                        processor.Cancel(item.Value);
                    }
                }
                // Pending unit-of-work changes are saved first and the outer transaction is
                // committed afterwards, so all lines of all receipts succeed or fail together.
                _unitofWork.Commit();
                tran.Commit();
            }
            catch (Exception ex) when (!(ex is BusinessException))
            {
                // Only unexpected exceptions are logged here; business exceptions take the next
                // handler without logging.
                LogEx.LogError($"批量取消收货失败{JsonConvert.SerializeObject(ex)}");
                try
                {
                    // A failing rollback is only logged at debug level, so the original exception
                    // is still rethrown.
                    _unitofWork.Reset();
                    tran.Rollback();
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
                throw;
            }
            catch (BusinessException)
            {
                try
                {
                    _unitofWork.Reset();
                    tran.Rollback();
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
                throw;
            }
            finally
            {
                tran.Dispose();
            }
        }

        public List<SyncResult> MoveOrderConfirmByLpn(string moveId, string lpnId, string skuId, string locStatus)
        {

            var result = new List<SyncResult>();
            var moveService = _unity.Resolve<InvMoveService>();

            // Only pick details still in New status for this move and destination container are
            // confirmed.
            var pickDetails = _repo.GetByQuery<inv_move_pick_detail>(p => p.MOVE_ID == moveId && p.TO_LPN_ID == lpnId && p.MOVE_STATUS_SC == InvMoveStatus.New, true);
            // Reports a single failed result without opening a transaction.
            if (pickDetails == null || !pickDetails.Any())
            {
                result.Add(new SyncResult { IS_OK = "N", DATA_ID = moveId, ERROR_MSG = C.R($"移动单[{moveId}]托盘[{lpnId}]未查询到符合条件的数据") });
                return result;
            }

            var locationSerive = _unity.Resolve<LocationService>();
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                moveService.SetData(moveId);
                //设置可操作货位状态，防止po点的操作导致无法确认
                var roleValues = string.Join(",", pickDetails.Select(p => p.TO_LOC).ToList());
                var manageRole = _repo.Get<rc_role_manage>(p => p.ROLE_TABLE == "loc_info" && p.ROLE_COLUMN == "LOC_CTRL" && p.ROLE_FIELD == "STATUS" && p.ROLE_VALUE == roleValues && p.ROLE_CTRL == "AVA");
                if (manageRole != null)
                {
                    // An AVA role is switched to NFB so the location status cannot block
                    // confirmation; this change is part of the same transaction.
                    manageRole.ROLE_CTRL = "NFB";
                    _repo.Update(manageRole);
                }

                moveService.SetLocationOptions(new LocationOptions { IsNotCheckLocStauts = true });
                // All() on an empty result list is true, so an empty confirmation still commits.
                result = moveService.Confirm();
                if (result.All(p => p.IS_OK == "Y"))
                {
                    //修改拣货货位的状态
                    locationSerive.SetParam(pickDetails.First().TO_LOC);
                    locationSerive.SetParam(new LocationOptions { IsLocStatusExceipion = false });
                    locationSerive.UpdateLocationStatus(locStatus);
                    _unitofWork.Commit();
                    tran.Commit();
                }
                else
                {
                    // Any failed result discards all work, including the role change.
                    _unitofWork.Reset();
                    tran.Rollback();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown; the error is appended to whatever results already
                // exist and returned to the caller.
                result.Add(new SyncResult { IS_OK = "N", DATA_ID = moveId, ERROR_MSG = C.R($"移动单[{moveId}]托盘[{lpnId}]货品[{skuId}]确认异常,{JsonConvert.SerializeObject(ex)}") });
                try
                {
                    _unitofWork.Reset();
                    tran.Rollback();
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
            }
            finally
            {
                tran.Dispose();
            }
            return result;
        }
    }
}
