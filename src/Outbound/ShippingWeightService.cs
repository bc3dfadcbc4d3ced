/*
 * Weighs the cartons of a packing order: it records a carton's weight on its detail row, adjusts
 * or cancels that weight, and moves the order's packing status between Reviewed, PartWeighted and
 * Weighted. Each operation sets the current carton number and runs checks that throw
 * BusinessException before any field changes, then edits the Detail entity in place. No save call
 * is made here. Whether every carton is weighted is worked out lazily and cached until the next
 * Weight call. The tolerance check compares the measured weight with the carton's theoretical
 * weight, using the owner's percentage and absolute limits.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ErrorVM;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingWeightService : ShippingPackingServiceAbstract
    {
        public ShippingWeightService(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// Cached result of IsAllPackingWeighted. Weight clears it before each weighing. Adjuest
        /// and CancelWeight leave it as it is.
        /// </summary>
        private bool? isAllPackingWeighted;
        /// <summary>
        /// A null options object counts as not allowing a zero weight.
        /// </summary>
        private WeightOptions options;

        public void SetOptions(WeightOptions options)
        {
            this.options = options;
        }
        /// <summary>
        /// 判断箱子是否已称重
        /// </summary>
        /// <param name="cartonNo">箱号</param>
        /// <returns></returns>
        public bool IsWeight(string cartonNo)
        {
            // With no order loaded, the first packing order id recorded for the carton picks the
            // order, and the related data is registered to that id. An unknown carton ends with a
            // null Order and returns false.
            if (this.Order == null)
            {
                string shippingPackingId = GetShippingPackingIds(cartonNo).FirstOrDefault();
                Init(shippingPackingId);
                shippingPackingRelatedData.Register(shippingPackingId);
                if (this.Order == null)
                {
                    return false;
                }
            }
            this.cartonNo = cartonNo;
            // Throws when the loaded order has no detail row for this carton.
            CheckDetail();
            return this.Detail.IS_WEIGHT == "Y";
        }

        public void CheckDetail()
        {
            if (Detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]箱号[{2}]未找到复核明细"), C.R("SHIPPING_PACKING_ID"), this.shippingPackingId, this.cartonNo));
            }
        }

        /// <summary>
        /// 称重
        /// </summary>
        /// <param name="cartonNo">箱号</param>
        /// <param name="weightInfo">称重以及体积信息</param>
        public void Weight(string cartonNo, OutReviewWeightInfoRequestDTO weightInfo)
        {
            // Cleared first so UpdateOrder recomputes the status for this weighing instead of
            // reusing an earlier answer.
            isAllPackingWeighted = null;
            this.cartonNo = cartonNo;
            // Runs every check before any field is written, so a failing check leaves the detail
            // unchanged. The carton must not be weighed yet, must be sealed with status Complete,
            // and must fall within the owner's tolerance.
            CheckWeightQtyMoreZero(weightInfo);
            CheckExist();
            CheckDetailExist();
            CheckDetailNotWeight();
            CheckDetailSealCompleted();
            CheckWeightQtyDifferentSetting(weightInfo);

            Detail.CARTON_WEIGHT = weightInfo.Weight;
            Detail.CARTON_STATUS = CartonStatus.Weight;
            Detail.IS_WEIGHT = "Y";
            Detail.WEIGHT_BY = UserContext.GetLoginUser().UserID;
            Detail.WEIGHT_DATE = DateTime.Now;
            // UpdateOrder runs after this carton joins details, so CalcAllPakckingWeighted can
            // exclude it. Its unsaved IS_WEIGHT change may not show yet in a query of stored rows.
            this.details.Add(Detail);
            UpdateOrder();
            AutoFillService.AutoFillModelData(Detail);

        }
        /// <summary>
        /// 分解体积
        /// </summary>
        /// <param name="weighingVolumeDTO"></param>
        public void Volume(WeighingVolumeDTO weighingVolumeDTO)
        {

            // Copies the dimensions onto the current Detail with no checks, so it needs the order
            // and carton number already set by an earlier call such as Weight.
            Detail.LENGTH = weighingVolumeDTO.LENGTH;
            Detail.WIDTH = weighingVolumeDTO.WIDTH;
            Detail.HEIGHT = weighingVolumeDTO.HEIGHT;
            Detail.VOLUME = weighingVolumeDTO.VOLUME;
        }
        /// <summary>
        /// 称重调整
        /// </summary>
        /// <param name="cartonNo">箱号</param>
        /// <param name="weightInfo">称重信息</param>
        public void Adjuest(string cartonNo, OutReviewWeightInfoRequestDTO weightInfo)
        {
            // Unlike Weight, the carton must already be weighed and its status must be below
            // Hands. Only the weight and who weighed it, and when, change; the status and the
            // order status stay as they are.
            this.cartonNo = cartonNo;
            CheckWeightQtyMoreZero(weightInfo);
            CheckExist();
            CheckDetailExist();
            CheckDetailWeight();
            CheckDetailUnhanded();
            CheckWeightQtyDifferentSetting(weightInfo);
            Detail.CARTON_WEIGHT = weightInfo.Weight;
            Detail.WEIGHT_BY = UserContext.GetLoginUser().UserID;
            Detail.WEIGHT_DATE = DateTime.Now;
            AutoFillService.AutoFillModelData(Detail);
        }

        /// <summary>
        /// 更新复核箱
        /// </summary>
        private void UpdateOrder()
        {
            // A status already at or above Weighted is never lowered by weighing another carton.
            if (Order.PACKING_STATUS_SC >= OrderStatus.Weighted)
            {
                return;
            }
            this.Order.PACKING_STATUS_SC = this.IsAllPackingWeighted ? OrderStatus.Weighted : OrderStatus.PartWeighted;
        }

        private void UpdateOrderWhenCancel()
        {
            if (this.shippingPackingRelatedData == null)
            {
                throw new NotImplementedException();
            }
            // Statuses above Weighted are kept. Otherwise the order drops to PartWeighted while
            // any detail in the related data is still weighed, or to Reviewed when none is.
            if (Order.PACKING_STATUS_SC > OrderStatus.Weighted)
            {
                return;
            }
            this.Order.PACKING_STATUS_SC = shippingPackingRelatedData.GetDetails().Any(n => n.IS_WEIGHT == "Y") ? OrderStatus.PartWeighted : OrderStatus.Reviewed;
        }

        private void CheckWeightQtyMoreZero(OutReviewWeightInfoRequestDTO weightInfo)
        {
            // When zero weights are allowed, the method returns at once, so no lower bound is
            // applied.
            if (options!=null&&options.IsAllowWeightZero)
            {
                return;
            }
            if (weightInfo.Weight <= 0)
            {
                throw new BusinessException(string.Format(C.R("Outbound_001157"), C.R("SHIPPING_PACKING_ID"), this.shippingPackingId, this.cartonNo));
            }
        }
        /// <summary>
        /// The weighed carton against its theoretical weight, with the difference settings of the packing order's owner.
        /// </summary>
        private void CheckWeightQtyDifferentSetting(OutReviewWeightInfoRequestDTO weightInfo)
        {
            // The tolerance uses the owner of the packing order, loaded by id on each call.
            CheckWeightQtyDifferentSetting(CommonMethod.GetDecValue(weightInfo.Weight), Detail.THEORY_WEIGHT, repo.GetByID<owner>(Order.OWNER_ID));
        }

        /// <summary>
        /// 检查称重量是否在系统设定差异内
        /// </summary>
        /// <param name="weight">实际称重</param>
        /// <param name="theoryWeight">理论称重</param>
        /// <param name="owner">货主信息</param>
        public void CheckWeightQtyDifferentSetting(decimal weight, decimal theoryWeight, owner owner)
        {
            //检查货主设置，称重检查重量差异
            if (owner.IS_CHECK_WEIGHT_DIFFERENCE == "Y")
            {
                // Example: with theory weight 10 and percentage 5, the range is 0.5, so 9.5 to
                // 10.5 passes, bounds included. When both limits are set, both apply, so adding an
                // absolute value of 0.2 narrows the accepted range to 9.8 to 10.2.
                decimal weightRangeValue = 0;


                // A percentage of zero or less skips this bound. Likewise, a difference value of
                // zero or less skips the absolute bound below.
                if (owner.WEIGHT_DIFFERENCE_PERCENTAGE > 0)
                {
                    weightRangeValue = weightRangeValue = CommonMethod.GetDecValue(theoryWeight) * CommonMethod.GetDecValue(owner.WEIGHT_DIFFERENCE_PERCENTAGE) * 0.01m;
                    if (weight > CommonMethod.GetDecValue(theoryWeight) + weightRangeValue || weight < CommonMethod.GetDecValue(theoryWeight) - weightRangeValue)
                    {
                        throw new BusinessException(C.R("ReviewService_000041") + "，" + C.R("ReviewService_000042"));
                    }
                }


                if (owner.WEIGHT_DIFFERENCE_VALUE > 0)
                {
                    weightRangeValue = CommonMethod.GetDecValue(owner.WEIGHT_DIFFERENCE_VALUE);
                    if (weight > CommonMethod.GetDecValue(theoryWeight) + weightRangeValue || weight < CommonMethod.GetDecValue(theoryWeight) - weightRangeValue)
                    {
                        throw new BusinessException(C.R("ReviewService_000041") + "，" + C.R("ReviewService_000043"));
                    }
                }
            }
        }

        #region 检查封箱明细状态

        private void CheckDetailWeighted()
        {
            if (Detail.IS_WEIGHT != "Y")
            {
                throw new BusinessException(string.Format(C.R("Outbound_001158"), C.R("SHIPPING_PACKING_ID"), this.shippingPackingId, this.cartonNo));
            }
        }
        private void CheckDetailNotWeight()
        {
            if (Detail.IS_WEIGHT == "Y")
            {
                throw new BusinessException(string.Format(C.R("Outbound_001159"), C.R("SHIPPING_PACKING_ID"), this.shippingPackingId, this.cartonNo));
            }
        }
        private void CheckDetailWeight()
        {
            if (Detail.IS_WEIGHT != "Y")
            {
                throw new BusinessException(string.Format(C.R("Outbound_001158"), C.R("SHIPPING_PACKING_ID"), this.shippingPackingId, this.cartonNo));
            }
        }
        private void CheckDetailUnhanded()
        {
            // Cartons at status Hands or beyond can no longer be adjusted.
            if (Detail.CARTON_STATUS >= CartonStatus.Hands)
            {
                throw new BusinessException(string.Format(C.R("Outbound_001160"), C.R("SHIPPING_PACKING_ID"), this.shippingPackingId, this.cartonNo));
            }
        }
        private void CheckDetailSealCompleted()
        {
            // Only a carton whose status is exactly Complete can be weighed.
            if (Detail.CARTON_STATUS != CartonStatus.Complete)
            {
                throw new BusinessException(string.Format(C.R("Outbound_001161"), C.R("SHIPPING_PACKING_ID"), this.shippingPackingId, this.cartonNo));
            }
        }
        #endregion


        /// <summary>
        /// 是否所有箱子都称重
        /// </summary>
        public bool IsAllPackingWeighted
        {
            get
            {
                if (!isAllPackingWeighted.HasValue)
                {
                    isAllPackingWeighted = CalcAllPakckingWeighted();
                }
                return isAllPackingWeighted.Value;
            }
        }
        /// <summary>
        /// 计算所有箱子是否都已经称重
        /// </summary>
        /// <returns></returns>
        private bool CalcAllPakckingWeighted()
        {
            // A missing order yields false instead of an exception.
            try
            {
                CheckExist();
            }
            catch
            {
                return false;
            }
            // A flow without a review step has no review to wait for (WeightProcessor takes a null step so).
            var reviewProcess = ReviewProcess;
            // If the review step exists but is not Complete, the order cannot count as fully
            // weighed, even with every carton weighed.
            if (reviewProcess != null && reviewProcess.PROCESS_STATUS != ProcessStatus.Complete)
            {
                return false;
            }
            // Selects the order's stored detail rows that are not yet marked as weighed.
            var query = repo.GetQueryableByQuery<shipping_packing_detail>(n =>
                n.SHIPPING_PACKING_ID == this.Order.SHIPPING_PACKING_ID
                && n.IS_WEIGHT != "Y"
                );
            // Cartons changed in this operation are excluded only when a carton number is set,
            // because their unsaved weighed flag may still read as unweighed.
            if (!string.IsNullOrEmpty(cartonNo))
            {
                var cartonNos = details.Select(x => x.CARTON_NO).ToList();
                query = query.Where(n => !cartonNos.Contains(n.CARTON_NO));
            }
            // True when no unweighed carton remains. For example, three cartons with two saved as
            // weighed and the third in details gives true.
            return !query.Any();
        }
        /// <summary>
        /// 取消称重
        /// </summary>
        /// <param name="cartonNo">箱号</param>
        public void CancelWeight(string cartonNo)
        {
            this.cartonNo = cartonNo;
            CheckExist();
            CheckDetailExist();
            CheckDetailWeighted();
            // Returns the carton to its sealed, unweighed state, which is the state Weight
            // requires, so it can be weighed again.
            Detail.CARTON_WEIGHT = 0;
            Detail.CARTON_STATUS = CartonStatus.Complete;
            Detail.IS_WEIGHT = "N";
            Detail.WEIGHT_BY = null;
            Detail.WEIGHT_DATE = null;

            UpdateOrderWhenCancel();
        }

        /// <summary>
        /// 是否有箱子已称量
        /// </summary>
        /// <returns></returns>
        public bool HasPackingWeighted()
        {
            if (shippingPackingRelatedData == null)
            {
                throw new NotImplementedException();
            }
            if (string.IsNullOrEmpty(shippingPackingRelatedData.ShippingPackingId))
            {
                new BusinessException(C.R("Outbound_001162"));
            }


            // Reads the details held by the related data rather than querying the repository.
            return shippingPackingRelatedData.GetDetails().Any(n => n.IS_WEIGHT == "Y");
        }
    }

    /// <summary>
    /// Set through SetOptions. Without it, Weight and Adjuest reject any weight that is not
    /// positive.
    /// </summary>
    public class WeightOptions
    {
        public bool IsAllowWeightZero = false;
    }
}
