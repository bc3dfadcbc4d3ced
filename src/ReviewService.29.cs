/*
 * Holds part of the packing review logic: checks that throw BusinessException when a shipping
 * order or a packed SKU's quantity fails, a builder that turns a packing detail DTO into a
 * completed carton row, and operations that link or unlink a shipping container's attachment
 * numbers to an order's SKUs. AddFB and CancleContanier stage inserts and deletes through the
 * shared repository and unit of work. They then recompute order detail attachment counts and
 * commit once, returning a C.R message instead of throwing. A null _reviewOptions makes both
 * checks run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.Framework.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.QueryDTOEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using DateTime = System.DateTime;
using SCM.WMS7.DTO.Other;
namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// 校验装箱货品装箱数量
        /// </summary>
        /// <param name="packingSkuItem"></param>
        /// <param name="pickDetailSkuList"></param>
        private void CheckReviewSkuQty(ShippingPackingDetailListEditDTO packingSkuItem, List<shipping_pick_detail> pickDetailSkuList)
        {
            // The missing pick detail check runs whatever the review options say.
            if (pickDetailSkuList == null || pickDetailSkuList.Count <= 0)
            {
                throw new BusinessException("未查询到货品:" + packingSkuItem.SKU_ID + "的拣货明细");
            }
            // The quantity check is skipped only when options exist and popular SKU processing is
            // on.
            if (_reviewOptions == null || !_reviewOptions.IsPopularSkuProcess)
            {
                //获取拣货完成总量-已经装箱总数量
                var leftQty = pickDetailSkuList.Sum(s => s.PICKED_QTY).GetValueOrDefault() - pickDetailSkuList.Sum(s => s.REVIEWED_QTY).GetValueOrDefault();
                // Zero or less means all picked units are already packed, e.g. picked 5 and
                // reviewed 5.
                if (leftQty <= 0)
                {
                    throw new BusinessException("货主:" + pickDetailSkuList.FirstOrDefault()
                        ?.OWNER_ID + "货品:" +
                         packingSkuItem.SKU_ID + "已装箱完成不需要再装箱");
                }
                //如果装箱数量大于剩余数量的话 不支持装箱
                if (CommonMethod.GetDecReduce(leftQty, packingSkuItem.PACKING_QTY) < 0)
                {
                    throw new BusinessException("货主:" + pickDetailSkuList.FirstOrDefault()?.OWNER_ID + "货品:" + packingSkuItem.SKU_ID + "超出拣货数量,不能装箱");
                }
            }
           
        }
        /// <summary>
        /// 转换出包裹明细数据
        /// </summary>
        /// <param name="packingModel"></param>
        /// <param name="packingDetailItem"></param>
        /// <returns></returns>
        private shipping_packing_detail OrginazationShippingPackingDetailModel(shipping_packing packingModel, ShippingPackingDetailEditDTO packingDetailItem)
        {
            shipping_packing_detail packingDetailModel = new shipping_packing_detail();
            WmsAutoMapper.Mapper.Map(packingDetailItem, packingDetailModel);
            // An empty carton number gets the next generated number for the customer and order; a
            // given one is kept.
            packingDetailModel.CARTON_NO = string.IsNullOrEmpty(packingDetailItem.CARTON_NO) ? CustomerGenNext_CartonNo(packingModel.CUSTOMER_ID, packingModel.SHIPPING_ORDER_ID, _unity, _punitOfWork,_wh) : packingDetailItem.CARTON_NO;
            packingDetailModel.SHIPPING_PACKING_ID = packingModel.SHIPPING_PACKING_ID;
            packingDetailModel.SHIPPING_ORDER_ID = packingModel.SHIPPING_ORDER_ID;
            packingDetailModel.EXTERNAL_ORDER_ID = packingModel.EXTERNAL_ORDER_ID;
            // An empty waybill on the DTO falls back to the packing header's waybill.
            packingDetailModel.WAYBILL_NO= string.IsNullOrEmpty(packingDetailItem.WAYBILL_NO) ? packingModel.WAYBILL_NO:packingDetailItem.WAYBILL_NO;
            // The carton quantity is the total of its lines, e.g. lines of 2 and 3 give 5.
            packingDetailModel.CARTON_QTY = packingDetailItem.packingdetaillist.Sum(s => s.PACKING_QTY);
            packingDetailModel.IS_ACTIVE = "Y";
            packingDetailModel.CARTON_STATUS = CartonStatus.Complete;
            // An empty reviewer falls back to the logged-in user, and a missing review date to
            // now.
            packingDetailModel.REVIEW_BY = string.IsNullOrEmpty(packingDetailItem.REVIEW_BY) ?LoginUser.UserID: packingDetailItem.REVIEW_BY;
            packingDetailModel.REVIEW_DATE = !packingDetailItem.REVIEW_DATE.HasValue ? DateTime.Now:packingDetailItem.REVIEW_DATE;
            // AutoFillModelData runs last, on the fully populated entity.
            AutoFillModelData<shipping_packing_detail>(packingDetailModel);
            return packingDetailModel;
        }
        /// <summary>
        /// 检查发运订单状态
        /// </summary>
        /// <param name="shippingOrderModel"></param>
        private void CheckShippingOrder(shipping_order shippingOrderModel)
        {
            if (shippingOrderModel == null)
            {
                throw new BusinessException("订单号不能为空");
            }

            // The flow status check is skipped only when options exist and IsCheckFlow is false.
            if (_reviewOptions == null || _reviewOptions.IsCheckFlow)
            {
                _ofunction.CheckShippingOrderStatus(_unity, shippingOrderModel.SHIPPING_ORDER_ID, OrderOptionStep.Review);
            }
        }

        /// <summary>
        /// 发运订单附件跟SKU关联
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public string AddFB(dynamic info)
        {
            try
            {


                // Fields are read from the dynamic argument, so a missing member throws at runtime
                // and ends in the catch below.
                shipping_container_fbdetail fbEntity = new shipping_container_fbdetail()
                {
                    SKU_ID = info.skuID,
                    SHIPPING_CONTAINER_ID = info.ShippingConterID,
                    SHIPPING_ORDER_ID = info.shippingOrderID,
                    SCONTAINER_QTY = info.sQty,
                    LINE = info.line,
                    FB_NO = info.no,
                    WH_ID = LoginUser.WHID,
                    CREATED_BY = LoginUser.UserName,
                    UPDATED_BY = LoginUser.UserName,
                    CREATED_DATE = DateTime.Now,
                    UPDATED_DATE = DateTime.Now
                };
                AddSCFBDetail(fbEntity);
                // Each call adds one link, so the count is passed as one.
                decimal fbQty = 1;
                UpdateShippingOrderDetailFBQTY(fbEntity.SHIPPING_ORDER_ID, fbEntity.SKU_ID, fbQty);

                // The insert and the count update are saved together in this single commit.
                _unitOfWork.Commit(true);
                return C.R("操作成功");
            }
            catch (Exception error)
            {
                // The commit is not reached on failure, and the error text is returned to the
                // caller instead of being rethrown.
                return C.R(error.Message);
            }
        }

        /// <summary>
        /// 取消发运订单附件跟SKU关联
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public string CancleContanier(dynamic info)
        {
            try
            {
                string skiId = Convert.ToString(info.skuID);
                string ShippingConterID = Convert.ToString(info.ShippingConterID);
                string shippingOrderID = Convert.ToString(info.shippingOrderID);
                // Counted before the delete, because the later reads filter out deleted links.
                var removedQty = GetShipping_Container_Fbdetails(ShippingConterID, shippingOrderID).Count(d => d.SKU_ID == skiId);
                DeleteSCFBDetail(ShippingConterID, shippingOrderID, skiId);

                // An empty order id reads the container's links for all orders.
                var details = GetShipping_Container_Fbdetails(ShippingConterID, "");
                var groups = details.GroupBy(d => new { d.SHIPPING_ORDER_ID, d.SKU_ID });
                foreach (var group in groups)
                {
                    var qty = group.ToList().Count;
                    // Each remaining order and SKU pair is updated with its current link count and
                    // the true flag.
                    UpdateShippingOrderDetailFBQTY(group.Key.SHIPPING_ORDER_ID, group.Key.SKU_ID, qty, true);
                }
                // A cancelled pair with no links left has no group, so it is updated with the
                // removed count, e.g. 3 links of order A SKU X removed and only order B SKU Y left
                // passes 3 for A/X.
                if (!groups.Any(g => g.Key.SHIPPING_ORDER_ID == shippingOrderID && g.Key.SKU_ID == skiId))
                {
                    UpdateShippingOrderDetailFBQTY(shippingOrderID, skiId, removedQty, true);
                }
                _unitOfWork.Commit(true);
                return C.R("操作成功");
            }
            catch (Exception error)
            {
                return C.R(error.Message);
            }
        }


        /// <summary>
        /// 删除发运订单附件跟SKU关联: the container's links of the order and SKU; the caller's commit
        /// saves the delete.
        /// </summary>
        private void DeleteSCFBDetail(string shippingContainerId, string shippingOrderId, string skuId)
        {
            // The delete is only staged on the repository; the caller's commit saves it.
            _repo.Delete<shipping_container_fbdetail>(d => d.SHIPPING_CONTAINER_ID == shippingContainerId && d.SHIPPING_ORDER_ID == shippingOrderId && d.SKU_ID == skuId);
        }

        /// <summary>
        /// The container's attachment links (of one order when shippingOrderId is given), without
        /// the ones deleted in this unit of work.
        /// </summary>
        private List<shipping_container_fbdetail> GetShipping_Container_Fbdetails(string shippingContainerId, string shippingOrderId)
        {
            var context = _unitOfWork.DataContext;
            // AsEnumerable moves the state filter into memory, since Entry state cannot be part of
            // the database query; dropping Deleted entries lets CancleContanier see the effect of
            // its delete before commit.
            return context.shipping_container_fbdetail
                .Where(d => d.SHIPPING_CONTAINER_ID == shippingContainerId && (string.IsNullOrEmpty(shippingOrderId) || d.SHIPPING_ORDER_ID == shippingOrderId))
                .AsEnumerable()
                .Where(d => context.Entry(d).State != EntityState.Deleted)
                .ToList();
        }

        /// <summary>
        /// Gives the link a new GUID string id and stages the insert without committing; returns
        /// true whenever Insert does not throw.
        /// </summary>
        public bool AddSCFBDetail(shipping_container_fbdetail info)
        {
            UnityTool.GetUnityContainer();
            info.ID = Guid.NewGuid().ToString();
            _repo.Insert(info);
            return true;
        }
    }
}
