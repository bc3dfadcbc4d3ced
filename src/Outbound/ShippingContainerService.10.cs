/*
 * Runs the outbound review step for a loaded shipping container (_order). DirectReview first calls
 * PickReview to match the container's own lines. It then claims pick details by binding them in
 * shipping_pick_detail, and after that copies open lines from other containers of the same
 * customer and creation mode. Matches are collected in the shared ReviewDetails, UsedPickDetails
 * and _otherDetailTempDic state. Rollback clears pick bindings recorded in _usedPickDetailDic and
 * deletes a newly created order. Revewed, RFIDRevewed and AllPcReview move _order to Review status
 * after CheckExist.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.Message;
using SCM.Contract.RoleManage;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Copy;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using WmsAutoMapper;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService
    {
        #region 出库复核

        /// <summary>
        /// Undoes a failed review: a newly created order is deleted, then every pick in
        /// _usedPickDetailDic is unbound. Each step swallows its own exceptions, so a failed delete
        /// does not stop the unbinding.
        /// </summary>
        private void Rollback(bool isNewOrder, List<ShippingContainerReviewSkuDTO> reviewSkus)
        {
            try
            {
                if (isNewOrder)
                {
                    Delete();
                }
            }
            catch (Exception)
            {
            }

            var pickIds = new List<string>();
            if (_usedPickDetailDic != null)
            {
                // All pick lists held in the dictionary values are flattened into one list of
                // PICK_IDs for a single UPDATE.
                pickIds = _usedPickDetailDic.SelectMany(n => n.Value).Select(n => n.PICK_ID).ToList();
                if (pickIds.Count > 0)
                {
                    try
                    {
                        pickIds = pickIds.Select(r => r.ReplaceSQLInject()).ToList();
                        // The IDs are embedded as quoted literals in an IN list. For example, IDs
                        // A and B produce IN ('A','B'), which resets CARTON_TYPE and sets
                        // IS_BIND_CONTAINER back to 'N'.
                        var clearCartonTypeSql = string.Format("UPDATE shipping_pick_detail SET CARTON_TYPE = null,IS_BIND_CONTAINER='N' WHERE PICK_ID in ({0})", string.Join(",", pickIds.Select(n => $"'{n}'")));
                        _repo.ExecuteSqlCommand(clearCartonTypeSql);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// 拣货单配货
        /// </summary>
        /// <param name="reviewSku"></param>
        /// <param name="isMix"></param>
        /// <returns></returns>
        private bool PickReview(ShippingContainerReviewSkuDTO reviewSku, string isMix)
        {
            // Details of the current container are reloaded each call. Matched lines are appended
            // to the shared ReviewDetails list.
            var orderDetails = GetDetailsById(_order.SHIPPING_CONTAINER_ID);
            //拣货单分货传拣货Ids
            if (reviewSku.PickIds != null)
            {
                //存在订单拣货单变更的情况，导致拣货单可能不包含当前订单，因此查询拣货单集合内的
                var tempOrderDetails = orderDetails.Where(n => reviewSku.PickIds.Contains(n.PICK_ID) && n.REVIEW_QTY.GetValueOrDefault() == 0);
                // With explicit PickIds, only lines not yet reviewed at all (REVIEW_QTY 0) count.
                // The SKU's Qty is overwritten with their total open quantity.
                if (tempOrderDetails.Count() > 0)
                {
                    reviewSku.Qty = tempOrderDetails.Sum(n => n.SCONTAINER_QTY.GetValueOrDefault() - n.REVIEW_QTY.GetValueOrDefault());
                    ReviewDetails.AddRange(tempOrderDetails);
                    return true;
                }
                return false;
            }
            else
            {
                // Without PickIds, lines of the same SKU are consumed in order until Qty is
                // covered. Lines with an empty IS_MIX_CONTAINER are taken regardless of their open
                // quantity.
                var allQty = reviewSku.Qty;
                foreach (var item in orderDetails.Where(n =>
                {
                    if (n.SKU_ID == reviewSku.SkuId)
                    {
                        if (!string.IsNullOrEmpty(n.IS_MIX_CONTAINER))
                        {
                            // A flagged line qualifies only when both isMix and the line flag are
                            // "N" and it still has open quantity.
                            return n.IS_MIX_CONTAINER == isMix && n.IS_MIX_CONTAINER == "N" && n.SCONTAINER_QTY - n.REVIEW_QTY > 0;
                        }
                        return true;
                    }
                    return false;
                }))
                {
                    ReviewDetails.Add(item);
                    var tempQty = item.SCONTAINER_QTY.GetValueOrDefault() - item.REVIEW_QTY.GetValueOrDefault();
                    // Example: Qty 5 with open lines of 3 and 4 gives 5>3, so 2 remains. Then 2≤4
                    // sets 0 and stops, returning true. Lines are added to ReviewDetails even when
                    // the total falls short and false is returned.
                    if (allQty > tempQty)
                    {
                        allQty -= tempQty;
                    }
                    else
                    {
                        allQty = 0;
                        break;
                    }
                }
                return allQty == 0;
            }
        }

        /// <summary>
        /// 直接复核
        /// </summary>
        /// <param name="reviewSku"></param>
        /// <param name="isMix"></param>
        /// <returns></returns>
        private bool DirectReview(ShippingContainerReviewSkuDTO reviewSku, string isMix)
        {
            //从拣货单里找出符合的拣货信息直接复核
            if (PickReview(reviewSku, isMix))
            {
                return true;
            }

            //获取已经拣货的数据，进行复核，
            decimal? unCompleteSkuQty = (reviewSku.Qty - ReviewDetails.Sum(n => n.SCONTAINER_QTY - n.REVIEW_QTY));
            // unCompleteSkuQty is Qty minus the open quantity of every line now in ReviewDetails.
            // i only advances when a pick is claimed, because removing a pick shifts the remaining
            // items down to the same index.
            int i = 0;
            while (PickDetails.Count > 0 && i < PickDetails.Count)
            {
                var pickDetail = PickDetails[i];

                //更新拣货明细商品绑定状态
                try
                {
                    // The IS_BIND_CONTAINER != 'Y' condition makes the update claim the pick only
                    // if no one else has bound it. An affected-row count of 0 means another
                    // session got there first.
                    var sql = string.Format("UPDATE shipping_pick_detail SET CARTON_TYPE = '{0}',IS_BIND_CONTAINER='Y' WHERE PICK_ID ='{1}' AND IS_BIND_CONTAINER != 'Y'", pickCartonType[ShippingContainerCreateMode.RFReview].ReplaceSQLInject(), pickDetail.PICK_ID.ReplaceSQLInject());

                    //防止两个人同时点击

                    if (_repo.ExecuteSqlCommand(sql) > 0)
                    {
                        // Claimed picks are recorded in UsedPickDetails.
                        UsedPickDetails.Add(pickDetail);
                        i++;
                    }
                    else
                    {
                        // The pick is dropped from the shared PickDetails list so it is not
                        // retried.
                        PickDetails.Remove(pickDetail);
                        continue;
                    }
                }
                catch (MySqlException ex)
                {
                    // Deadlocks are rethrown to abort the whole review. Other MySQL errors just
                    // skip this pick.
                    if (ex.Message.Contains("Deadlock"))
                    {
                        throw ex;
                    }
                    PickDetails.Remove(pickDetail);
                    continue;
                }
                catch (DbUpdateConcurrencyException)
                {
                    //并发情况
                    PickDetails.Remove(pickDetail);
                    continue;
                }
                catch (Exception)
                {
                    throw new BusinessException(C.R("Outbound_000350"));
                }

                // Each claimed pick's PICKED_QTY is subtracted. Example: 10 outstanding with picks
                // of 4 and 7 gives 6 after the first, then 6≤7 returns true.
                var pickedQty = pickDetail.PICKED_QTY.GetValueOrDefault();
                if (unCompleteSkuQty > pickedQty)
                {
                    unCompleteSkuQty = unCompleteSkuQty - pickedQty;
                    continue;
                }
                return true;
            }
            // Reached when PickDetails is exhausted. A leftover of exactly zero still counts as
            // success.
            if (unCompleteSkuQty == 0)
            {
                return true;
            }
            //从其他未扫描的订单中找对应的商品进行配货
            var otherShippingContainerIds = _repo.GetQueryableByQuery<shipping_container>(n => n.SHIPPING_CONTAINER_ID != _order.SHIPPING_CONTAINER_ID && n.CUSTOMER_ID == _order.CUSTOMER_ID && n.CONTAINER_CREATION_MODE == _order.CONTAINER_CREATION_MODE && n.STATUS < ShippingContainerStatus.Shipped).OrderBy(n => n.SHIPPING_CONTAINER_ID).Select(n => n.SHIPPING_CONTAINER_ID).ToList();
            var otherOrderDetails = _repo.GetQueryableByQuery<shipping_container_detail>(n => otherShippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID) && n.SKU_ID == reviewSku.SkuId && (string.IsNullOrEmpty(n.IS_MIX_CONTAINER) || (n.SCONTAINER_QTY > n.REVIEW_QTY))).OrderBy(n => n.SHIPPING_CONTAINER_ID).ToList();

            // Reset on every call, so it only holds copies made by this call.
            _otherDetailTempDic = new Dictionary<shipping_container_detail, decimal>();
            int j = 0;
            while (otherOrderDetails.Count > 0 && j < otherOrderDetails.Count)
            {
                var detail = otherOrderDetails[j];
                // Mapping to the copy type and back yields a separate entity object, so the
                // donor's tracked row is not modified by the edits below.
                var cpdetail = WmsAutoMapper.Mapper.Map<shipping_container_detail, shipping_container_detail_copy>(detail);
                //将复本当做最新的
                var copydetail = WmsAutoMapper.Mapper.Map<shipping_container_detail_copy, shipping_container_detail>(cpdetail);

                // The key is the copy and the value is the donor's original SCONTAINER_QTY,
                // recorded before it is reduced to the open amount.
                _otherDetailTempDic.Add(copydetail, copydetail.SCONTAINER_QTY.GetValueOrDefault());
                copydetail.SHIPPING_CONTAINER_ID = _order.SHIPPING_CONTAINER_ID;
                // The copy becomes a new line of this container with the next line number. Its mix
                // flags, creator, date and warehouse are cleared.
                copydetail.LINE_ID = GetMaxLineId();
                copydetail.IS_MIX_CONTAINER = null;
                copydetail.MIX_CONTAINER_FLAG = null;
                copydetail.CREATED_BY = null;
                copydetail.CREATED_DATE = null;
                copydetail.WH_ID = null;

                // Example: a donor with SCONTAINER 10 and REVIEW 4 yields a copy with SCONTAINER 6
                // and REVIEW 0.
                copydetail.SCONTAINER_QTY = copydetail.SCONTAINER_QTY.GetValueOrDefault() - copydetail.REVIEW_QTY.GetValueOrDefault();
                copydetail.REVIEW_QTY = 0;

                ReviewDetails.Add(copydetail);

                // The donor's open quantity is computed from the unmodified source entity, so it
                // matches the copy's new SCONTAINER_QTY.
                var tempQty = detail.SCONTAINER_QTY.GetValueOrDefault() - detail.REVIEW_QTY.GetValueOrDefault();
                if (unCompleteSkuQty > tempQty)
                {
                    unCompleteSkuQty = unCompleteSkuQty - tempQty;
                    j++;
                    continue;
                }
                return true;
            }
            // Running out of donor lines succeeds only if nothing remains outstanding.
            return unCompleteSkuQty == 0;
        }

        /// <summary>
        /// 订单复核
        /// </summary>
        public void Revewed()
        {
            // _status is set before CheckExist, and the early return below compares against it.
            _status = ShippingContainerStatus.Review;
            CheckExist();

            // 如果状态相等就跳出
            if (_order.STATUS == _status)
            {
                // Already reviewed: nothing is validated or committed, so calling again is
                // harmless.
                return;
            }

            //订单状态判定
            CheckOrderStatus(_status, true);
            // Runs after the status check and before the status change, so a failure throws before
            // any update is made.
            ChcekAllRevewed();
            //订单状态更改
            UpdateOrderStatus(_status, true);
            this.AutoFillModelData(_order);
            // Sampling info is generated before the commit, so it is saved in the same unit of
            // work.
            GenerateSamplingContainerInfo();
            _unitofWork.Commit();
        }

        /// <summary>
        /// PC一键复核: every line of the container (those set with SetContainerDetail when they are the full set) is reviewed
        /// in full (REVIEW_QTY = SCONTAINER_QTY). With isCheckQty the container quantity of each pick must first be covered by
        /// its picked quantity; with isUpdateStatus the container then goes to Review as Revewed() does, with isProcessSampling
        /// "Y" its sampling container is generated, and with isUnitofWorkCommit "Y" the work is committed. isFlg (move
        /// part-picked containers to Pick first) is done by the callers before this call.
        /// </summary>
        public void AllPcReview(string isFlg, string isProcessSampling = "Y", string isUnitofWorkCommit = "Y", bool isUpdateStatus = true, bool isCheckQty = true)
        {
            CheckExist();
            // The preset detail list is used only when it is flagged as the container's full set;
            // otherwise lines are reloaded.
            var details = _isAllContainerDetails && _containerDetails != null ? _containerDetails : GetDetailsById(_order.SHIPPING_CONTAINER_ID);
            if (isCheckQty)
            {
                var pickIds = details.Select(n => n.PICK_ID).Distinct().ToList();
                var picks = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));
                foreach (var group in details.GroupBy(n => n.PICK_ID))
                {
                    var pick = picks.FirstOrDefault(n => n.PICK_ID == group.Key);
                    // Example: lines of 3 and 4 on a pick with 6 picked gives 7>6, which throws
                    // with the first line's SKU. A missing pick also throws.
                    if (pick == null || group.Sum(n => n.SCONTAINER_QTY.GetValueOrDefault()) > pick.PICKED_QTY.GetValueOrDefault())
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000327"), group.First().SKU_ID));
                    }
                }
            }
            // Only lines not yet fully reviewed are updated. Lines already complete keep their
            // audit fields.
            foreach (var detail in details.Where(n => n.REVIEW_QTY.GetValueOrDefault() < n.SCONTAINER_QTY.GetValueOrDefault()))
            {
                detail.REVIEW_QTY = detail.SCONTAINER_QTY;
                AutoFillModelData(detail);
                _repo.Update(detail);
            }
            // Unlike Revewed, this path skips ChcekAllRevewed, and it changes status only when the
            // order is not already in Review.
            if (isUpdateStatus && _order.STATUS != ShippingContainerStatus.Review)
            {
                _status = ShippingContainerStatus.Review;
                CheckOrderStatus(_status, true);
                UpdateOrderStatus(_status, true);
                this.AutoFillModelData(_order);
            }
            if (isProcessSampling == "Y")
            {
                GenerateSamplingContainerInfo();
            }
            if (isUnitofWorkCommit == "Y")
            {
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// RFID复核
        /// </summary>
        public void RFIDRevewed()
        {
            // Same sequence as Revewed, but no sampling container is generated.
            _status = ShippingContainerStatus.Review;
            CheckExist();

            // 如果状态相等就跳出
            if (_order.STATUS == _status)
            {
                return;
            }

            //订单状态判定
            CheckOrderStatus(_status, true);
            ChcekAllRevewed();
            //订单状态更改
            UpdateOrderStatus(_status, true);
            this.AutoFillModelData(_order);
            _unitofWork.Commit();
        }
        #endregion

        #region 分拣派遣

        public void PickDistributed()
        {
            // Only sets the flag on this service instance. No database work or commit happens
            // here.
            _pickDistributed = true;
        }

        #endregion

    }
}
