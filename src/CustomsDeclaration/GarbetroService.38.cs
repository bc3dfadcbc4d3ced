using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Report;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Request;
using static Quantum.FrameWorkCore.WebUI.C;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
#if CANNOT_COMPILE // never called; GetContainerPackReviewDetailDtos is written nowhere (ContainerPackReviewDetailDTO has no members to fill)
        /// <summary>
        /// 容器包装复核
        /// </summary>
        /// <param name="containerCode"></param>
        /// <returns></returns>
        public ContainerPackReviewDTO GetContainerPackReview(string containerCode)
        {
            var container = GetMatchContainer(containerCode);
            // TotalQty is summed over all detail lines, and a null total is shown as 0.
            var containerDetail = _repo.GetByQuery<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID);
            SysCodeSetting code = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, _unity);
            var customer  = _repo.GetByID<customer>(container.CUSTOMER_ID);
            ContainerPackReviewDTO data = new ContainerPackReviewDTO
            {
                ContainerCode = containerCode,
                ContainerId = container.SHIPPING_CONTAINER_ID,
                CustomerId = container.CUSTOMER_ID,
                CustomerName = container.CUSTOMER_NAME,
                Status = code.GetDetailName(Convert.ToString(container.STATUS)),
                LocConverge = container.LOC_CONVERGE,
                TotalQty = containerDetail.Sum(x => x.SCONTAINER_QTY) ?? 0,
                IsChangeCase = "否",
                RFIDContainerFlag = GetRFIDContainerFlag(containerDetail),
                RFIDResult = GetRFIDResult(container.SCONTAINER_UDF13) ,
                RFIDAbnormalInfo = container.SCONTAINER_UDF13 == "02" ? container.SCONTAINER_REMARK : string.Empty,
                details = GetContainerPackReviewDetailDtos(containerDetail)
            };
            // The repacking flag is set only when the client's CUSTOMER_UDF19 list contains "Z".
            // Entries are split on commas, trimmed and compared without regard to case, so "a, z"
            // matches.
            if (!string.IsNullOrWhiteSpace(customer.CUSTOMER_UDF19))
            {
                if (customer.CUSTOMER_UDF19.Split(',').Any(x => x.Trim().ToUpper() == "Z"))
                {
                    data.IsChangeCase = "是";
                }
            }

            return data;
        }
#endif

        private string GetRFIDResult(string udf13)
        {
            // Only "00" and "02" have a label. Any other reading, including null, gives an empty
            // string.
            if (udf13 == "00")
            {
                return "正常";
            }
            else if (udf13 == "02")
            {
                return "异常";
            }
            return string.Empty;
        }


        private string GetRFIDContainerFlag(List<shipping_container_detail> containerDetail)
        {
            // Finds which of the container's SKUs are serial-tracked. A line matches only when
            // both OWNER_ID and SKU_ID agree.
            List<string> skuIds = containerDetail.Select(x => x.SKU_ID).Distinct().ToList();
            List<sku_rule> skuList = _repo.GetByQuery<sku_rule>(x => skuIds.Contains(x.SKU_ID) && x.IS_SERIAL == "Y");
            // "Y" means every line is serial-tracked, "混" means only some are, and "N" means none.
            // An empty container gives "Y", because All is true on an empty list.
            if (containerDetail.All(x => skuList.Exists(n => n.OWNER_ID == x.OWNER_ID && n.SKU_ID == x.SKU_ID)))
            {
                return "Y";
            }
            else if (containerDetail.Any(x => skuList.Exists(n => n.OWNER_ID == x.OWNER_ID && n.SKU_ID == x.SKU_ID)))
            {
                return "混";
            }
            return "N";
        }


        /// <summary>
        /// 获取容器复核对象
        /// </summary>
        /// <param name="containerCode"></param>
        /// <returns></returns>
        private shipping_container GetMatchContainer(string containerCode)
        {
            // The scanned code is first matched against the external code in SCONTAINER_UDF2.
            List<shipping_container> containers = _repo.GetByQuery<shipping_container>(x => x.SCONTAINER_UDF2 == containerCode);
            //如果外部编码没有匹配到容器就用ID找，兼容用户真的扫描了容器号的情况
            if (!containers.Any())
            {
                containers = _repo.GetByQuery<shipping_container>(x => x.SHIPPING_CONTAINER_ID == containerCode);
            }
            if (!containers.Any())
            {
                throw new BusinessException(R("容器不存在"));
            }
            //容器状态必须是拣货状态
            var pickContainers = containers.Where(x => x.STATUS == ShippingContainerStatus.Pick).ToList();
            if (!pickContainers.Any())
            {
                throw new BusinessException(R("容器不是拣货状态"));
            }
            //已复核的不允许重复复核
            var result = pickContainers.Where(x => x.SCONTAINER_UDF5 != "Y").ToList();
            if (!result.Any())
            {
                throw new BusinessException(R("容器已复核"));
            }
            //如果有多个拣货状态且没有复核的容器，则抛异常
            if (result.Count > 1)
            {
                throw new BusinessException(R("匹配到多个容器"));
            }
            return result.First();
        }
        /// <summary>
        /// 容器包装一键复核
        /// </summary>
        /// <param name="containerId"></param>
        public void ContainerPackOneKeyReview(string containerId)
        {
            //是否允许一键复核、数量复核扣减、记录复核人员和复核时间以及修改容器状态
            //校验容器情况，如果复核错误或者查不到数据则不允许复核
            var container = _repo.GetByID<shipping_container>(containerId);
            if (container == null)
            {
                throw new BusinessException(R("容器不存在"));
            }
            // Only the "02" reading blocks this; "00", any other value or an empty reading lets
            // the one-click check go ahead.
            if (container.SCONTAINER_UDF13 == "02")
            {
                throw new BusinessException(R("RFID复核异常，不能一键复核"));
            }
            if (container.SCONTAINER_UDF5 == "Y")
            {
                throw new BusinessException(R("容器已复核"));
            }
            // Keeps only lines with something left to confirm, where the packed quantity
            // (SCONTAINER_QTY) is greater than the confirmed quantity (SCONTAINER_DUDF3). Example:
            // 10 packed and "4" confirmed leaves 6, so the line stays.
            var containerDetailList = _repo.GetByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == containerId)
                .Where(n => (Common.CommonMethod.GetDecReduce(n.SCONTAINER_QTY, Common.CommonMethod.ConverDecimal(n.SCONTAINER_DUDF3)) > 0)).ToList();
            if (containerDetailList != null && containerDetailList.Any())
            {

                foreach (var model in containerDetailList)
                {
                    //复核数量
                    model.SCONTAINER_DUDF3 = (Common.CommonMethod.ConverDecimal(model.SCONTAINER_DUDF3) + Common.CommonMethod.GetDecReduce(model.SCONTAINER_QTY, Common.CommonMethod.ConverDecimal(model.SCONTAINER_DUDF3))).ToString();
                    _repo.Update(model);
                }
            }
            // The detail updates are committed before the container is flagged. The flag is
            // written in a second, separate commit.
            _unitofWork.Commit(isUseTransaction: true);

            // The container is flagged even when no line had anything left, for example when every
            // line was already confirmed.
            UpdateContainerReviewer(containerId);


        }

#if CANNOT_COMPILE // never called; ShippingContainerService.ContainerPackSkuReview() and GetContainerPackReviewDetailDtos are written nowhere in the tree
        /// <summary>
        /// 容器包装商品复核
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="skuId"></param>
        public List<ContainerPackReviewDetailDTO> ContainerPackSkuReview(string containerId, string skuId)
        {
            //是否允许一键复核、数量复核扣减、记录复核人员和复核时间以及修改容器状态
            //校验容器情况，如果复核错误或者查不到数据则不允许复核
            var container = _repo.GetByID<shipping_container>(containerId);
            var containerDetail = _repo.GetByQuery<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == containerId);
            CheckContainerExist(container, containerDetail);
            var skuIds = containerDetail.Select(x => x.SKU_ID).Distinct().ToList();
            var ownerId = containerDetail.First().OWNER_ID;
            // The scanned code may be an alternative SKU code held in SKU_UDF5. It is looked up
            // only among this owner's SKUs in the container, with the owner taken from the first
            // detail line. If nothing matches, the scanned value is used as the SKU id.
            var sku = _repo.GetByQuery<sku_udf>(x => x.OWNER_ID == ownerId && skuIds.Contains(x.SKU_ID)).Find(x => x.SKU_UDF5 == skuId);
            if (sku != null)
            {
                skuId = sku.SKU_ID;
            }
            var skuContainerDetails = containerDetail.Where(x => x.SKU_ID == skuId).ToList();
            //容器中的商品是否做s/n，则循环每个s/n的同一商品做复核
            CheckContainerPackSkuReview( skuContainerDetails);
            //按照容器明细序号从小到大排序，从小到大做复核
            var target = skuContainerDetails.Where(x => Common.CommonMethod.GetDecReduce(x.SCONTAINER_QTY, Common.CommonMethod.ConverDecimal(x.SCONTAINER_DUDF3)) > 0).OrderBy(x => x.LINE_ID).ToList();
            ShippingContainerService service = new ShippingContainerService(_unity);
            service.SetData(container);
            service.SetContainerDetail(target);
            service.ContainerPackSkuReview();


            // Reloads all lines of the container after the service call, so the completion check
            // below sees the updated quantities.
            var result = _repo.GetByQuery<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID);

            //如果商品复核数量和容器数量一致则更新容器状态为已复核
            var qty = result.Sum(x => Common.CommonMethod.GetDecReduce(x.SCONTAINER_QTY, Common.CommonMethod.ConverDecimal(x.SCONTAINER_DUDF3)));
            // The container counts as fully checked once the total left over is below one.
            if (qty < 1)
            {
                UpdateContainerReviewer(containerId);
            }
            return GetContainerPackReviewDetailDtos(result);
            


        }
#endif

        /// <summary>
        /// 校验容器是否存在
        /// </summary>
        /// <param name="container"></param>
        /// <param name="containerDetails"></param>
        private void CheckContainerExist(shipping_container container, List<shipping_container_detail> containerDetails)
        {
            if (container == null)
            {
                throw new BusinessException(R("容器不存在"));
            }
            if (containerDetails == null || !containerDetails.Any())
            {
                throw new BusinessException(R("容器明细不存在"));
            }
        
        }

        /// <summary>
        /// 校验容器复核商品是否正确
        /// </summary>
        /// <param name="skuContainerDetails"></param>
        private void CheckContainerPackSkuReview(List<shipping_container_detail> skuContainerDetails)
        {
            if (!skuContainerDetails.Any())
            {
                throw new BusinessException(R("商品不在该容器明细中"));
            }

            // Compares the SKU's packed quantity with what is already confirmed. If less than one
            // unit remains, there is nothing left to check.
            var containerQty = skuContainerDetails.Sum(x => x.SCONTAINER_QTY) - skuContainerDetails.Sum(x => Common.CommonMethod.ConverDecimal(x.SCONTAINER_DUDF3));
            if (containerQty < 1)
            {
                throw new BusinessException(R("商品复核数量不允许超过容器明细数量"));
            }
        }


        /// <summary>
        /// 更新容器状态为 已复核
        /// </summary>
        /// <param name="containerId"></param>
        private void UpdateContainerReviewer(string containerId)
        {
            shipping_container model = _repo.GetByID<shipping_container>(containerId);
            // Sets the checked flag ("Y"), the user who checked it and the local time as text.
            // GetMatchContainer then rejects this container.
            model.SCONTAINER_UDF5 = "Y";
            model.SCONTAINER_UDF6 = LoginUser.UserName;
            model.SCONTAINER_UDF9 = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            _unitofWork.Commit(isUseTransaction: true);
        }

        public void RecordCancelOrderInfo(string id, string type, string udf9, string udf10)
        {
            // If a cancellation record already exists for this order id and type, the call returns
            // without doing anything, so repeating it does not create duplicates.
            if (_repo.GetByQuery<order_cancel_record>(x => x.EXTERNAL_ORDER_ID == id && x.ORDER_TYPE_SC == type).Any())
            {
                return;
            }
            // Cancellation is refused once any matching shipping order has gone past picking. An
            // order with no matching shipping order is still recorded.
            if (_repo.GetByQuery<shipping_order>(x => x.EXTERNAL_ORDER_ID == id && x.ORDER_TYPE_SC == type).Any(x => x.ORDER_STATUS_SC > OrderStatus.Picked))
            {
                throw new BusinessException(R("订单状态大于拣货"));
            }
            var model = new order_cancel_record()
            {
                GUID = Guid.NewGuid().ToString(),
                EXTERNAL_ORDER_ID = id,
                ORDER_TYPE_SC = type,
                RECORD_TYPE = BusinessOrderType.Delivery.ToString(),
                OCR_UDF9 = udf9,
                OCR_UDF10 = udf10
            };
            // Fills in the common audit fields before the insert.
            Common.CommonMethod.AutoFillModelData(model, _unity, true);
            _repo.Insert(model);
            _unitofWork.Commit(isUseTransaction: true);

        }
    }
}
