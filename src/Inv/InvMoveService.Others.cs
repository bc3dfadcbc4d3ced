using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.DTOs.Print;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InvMove.Request;
using SCM.WMS7.DTO.InvMove.Response;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveService : SCM.WMS7.Service.IService.IInvMoveService
    {

        /// <summary>
        /// 计算建议库位: the suggested locations for the request under the given options, computed
        /// by the receipt service's location suggestion (IReceiptService.CalcSuggestLocIds).
        /// </summary>
        public SCM.WMS7.DTO.Api.SuggectLocResponseDTO CalcSuggestLocIds(SCM.WMS7.DTO.Api.SuggestLocRequestDTO request, SCM.WMS7.DTO.Api.SuggestLocOptions options)
        {
            return _unity.Resolve<SCM.WMS7.Service.IService.IReceiptService>().CalcSuggestLocIds(request, options);
        }

        /// <summary>
        /// 取消分配: the New picks of the order (those set with SetAllocatePickDetails, else all)
        /// give their stock back through InvMoveServiceNew.CancelAllocate on this order.
        /// </summary>
        public void CancelAllocate()
        {
            CheckExist();
            CheckCancelAllocatePickDetails();
            var moveService = _unity.Resolve<InvMoveServiceNew>();
            moveService.Init(_order.MOVE_ID);
            moveService.SetProcessData(PickDetails.Where(n => n.MOVE_STATUS_SC == SCM.WMS7.DTO.Enum.InvMoveStatus.New).ToList());
            moveService.CancelAllocate();
            _pickDetails = null;
        }

        /// <summary>
        /// 移库单确认: the allocated (New) picks of the order (those set with SetAllocatePickDetails,
        /// else all) are confirmed through InvMoveServiceNew.Confirm on this order; one result
        /// for the order.
        /// </summary>
        public List<SCM.WMS7.DTO.Other.SyncResult> Confirm()
        {
            CheckExist();
            var moveService = _unity.Resolve<InvMoveServiceNew>();
            moveService.Init(_order.MOVE_ID);
            if (_pickDetails != null)
            {
                moveService.SetProcessData(_pickDetails.Where(n => n.MOVE_STATUS_SC == SCM.WMS7.DTO.Enum.InvMoveStatus.New).ToList());
            }
            moveService.Confirm();
            _pickDetails = null;
            return new List<SCM.WMS7.DTO.Other.SyncResult> { new SCM.WMS7.DTO.Other.SyncResult { DATA_ID = _order.MOVE_ID, IS_OK = "Y" } };
        }

        /// <summary>
        /// 添加完成明细: the lines the move holds (after SetData/AddDetails) are allocated (AllocateMain) and confirmed at once; the unit of work is committed again when isCommit (callers passing false commit it themselves).
        /// </summary>
        public void AddComplatedDetails(bool isCommit = true)
        {
            AddAllocateDetails();
            Confirm();
            if (isCommit)
                _unitofWork.Commit();
        }

        /// <summary>
        /// 添加分配明细: the lines the move holds are allocated (AllocateMain); a failed line throws its message. No code in the tree shows what triggerDirectZero or the second flag change, so both only pass through as the callers give them.
        /// </summary>
        public void AddAllocateDetails(bool triggerDirectZero = false, bool secondFlag = false)
        {
            var failed = AllocateMain().FirstOrDefault(n => n.IS_OK == "N");
            if (failed != null)
                throw new BusinessException(failed.ERROR_MSG);
        }

        /// <summary>
        /// 手工分配库存: the stock rows matching the search that still have a free quantity, as
        /// the manual-allocation grid shows them.
        /// </summary>
        public List<ShippingWhDetailQueryDTO> GetInvMoveAllocateInventory(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "AVAILABLE_QTY", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterThan, Value = 0 });
            var invs = _repo.GetByPage<vinventory>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<vinventory>, List<ShippingWhDetailQueryDTO>>(invs);
        }

        /// <summary>
        /// 批量拆分托盘
        /// </summary>
        /// <param name="lpnQty"></param>
        public void BatchSplitLpn(decimal lpnQty)
        {
            // Everything here runs in one database transaction, so the old lines are deleted and
            // the new pallet lines inserted together; a failure at any step leaves the move
            // unchanged.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    #region 业务验证

                    // The checks run before any write, so an order that is missing, not New, or
                    // has bad detail lines throws before anything is inserted or deleted.
                    CheckExist();
                    CheckOrderStatus(InvMoveStatus.New);
                    CheckMoveDetail();


                    // Only lines without a target pallet whose stock is found are replaced; lines
                    // that already carry TO_LPN_ID, or find no stock, are kept as they are.
                    var oldDetails = new List<inv_move_detail>();
                    var newDetails = GenerateSplitLpnDetails(lpnQty, oldDetails);
                    #endregion
                    // The old lines are removed before the new ones are added: the new lines are
                    // numbered from 1 again and take the keys (MOVE_ID, LINE_ID) of the old ones.
                    if (oldDetails.Any())
                    {
                        oldDetails.ForEach(f => _repo.Delete(f));
                    }
                    if (newDetails.Any())
                    {
                        _repo.BatchInsert(newDetails.ToArray());
                    }
                    // The unit of work is saved first and the transaction committed after it, so
                    // the saved changes become permanent only at trans.Commit.
                    _unitofWork.Commit();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // If the rollback itself fails, that error is only logged, so the caller still
                    // receives the original exception.
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception exx)
                    {
                        LogEx.LogDebug(exx.Message);
                    }
                    // Rethrowing with "throw ex" resets the exception's stack trace to this line.
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 检查波次拣选任务是否进行中
        /// </summary>
        private void CheckWavePickTaskDoing()
        {
            // This takes the "PickTask" lock for the current warehouse, and the using block
            // releases it when the method returns.
            using var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask");
            manager.SetWhId(CommonMethod.GetWhGid(_unity));
            manager.SetRelatedCondition(true);
            manager.Lock();
        }

        /// <summary>
        /// 标记已生产EDI移库单
        /// </summary>
        /// <param name="invMoveId"></param>
        public void UpdateInvMoveEdiFlg(List<string> invMoveId)
        {
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The rows are loaded with tracking so that the flag change is saved by
                    // Commit; ids that match no move are skipped, and an empty list changes
                    // nothing.
                    _repo.GetByQuery<inv_move>(s => invMoveId.Contains(s.MOVE_ID), asNoTracking: false).ForEach(data =>
                    {
                        data.IS_EDI_SYNC_FLG = "Y";
                        _repo.Update(data);
                    });

                    _unitofWork.Commit();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception exx)
                    {
                        LogEx.LogDebug(exx.Message);
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Only target locations found in the locations table are checked, so a TO_LOC with no
        /// matching row passes without error.
        /// </summary>
        public void CheckToLocIsZone(List<string> zoneId)
        {
            var toLoc = Details.Select(s => s.TO_LOC).Distinct().ToList();
            LogEx.LogInfo("上架规则获取货位：" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(Details.Select(s=>new { s.MOVE_ID,s.LINE_ID,toLoc }),false));
            var locList = _unitofWork.DataContext.locations.AsNoTracking().Where(s => toLoc.Contains(s.LOC)).ToList();
            // This throws on the first location outside the allowed zones and names that location
            // in the message.
            locList.ForEach(f => { if (!zoneId.Contains(f.ZONE_ID)) { throw new BusinessException(C.R("InvMoveService_00008").FormatStr(f.LOC)); } });
        }

        /*缓存sku数据*/
        public void CacheAddSkuRules(string ownerId, string[] skuId)
        {
            _cacheOwner.AddSkuRules(ownerId, skuId);
        }

        private void CheckHasPutawayRule(List<putaway_rule_detail> ruleDetails, string ruleId)
        {
            if (ruleDetails.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("InvMoveService_00009"), C.R("PUTAWAY_RULE_ID"), ruleId));
            }
        }

        private void CheckHasSettingPutawayRule(string ruleId, string ownerId, string skuId)
        {
            if (string.IsNullOrEmpty(ruleId))
            {
                throw new BusinessException(string.Format(C.R("InvMoveService_00010"), C.R("OWNER_ID"), ownerId, C.R("SKU_ID"),
                    skuId, C.R("PUTAWAY_RULE_ID")));
            }
        }

        private void CheckHasSku(sku sku, string ownerId, string skuId)
        {
            if (sku == null)
            {
                throw new BusinessException(string.Format(C.R("InvMoveService_00011"), C.R("OWNER_ID"), ownerId, C.R("SKU_ID"), skuId));
            }
        }

        private void CheckHasSkuRule(sku_rule skuRule, string ownerId, string skuId)
        {
            if (skuRule == null)
            {
                // A missing item rule uses the same message key as a missing item, so the two
                // cases give the same text.
                throw new BusinessException(string.Format(C.R("InvMoveService_00011"), C.R("OWNER_ID"), ownerId, C.R("SKU_ID"),
                    skuId));
            }
        }
    }
}
