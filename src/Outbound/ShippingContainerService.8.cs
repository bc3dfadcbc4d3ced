/*
 * Handles the review-stage side of a shipping container held in _order: building a sampling
 * container with its detail lines, an optional sampling task and status rows; removing that
 * sampling container again; status checks before loading and unloading; and building the creation
 * DTO from fields set earlier. The methods share _order, _repo and _unity, and all rows go through
 * _repo. Only UpdateUdf commits the unit of work. GenerateSamplingContainerInfo writes the
 * sampling container id back onto _order, and later steps can read it there.
 */
using Quantum.FrameWorkCore;
using System;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utility;
using System.Collections.Generic;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Save;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        #region 复核

        /// <summary>
        /// 生成留样容器
        /// </summary>
        private void GenerateSamplingContainerInfo()
        {
            // An id already on the order is reused, and a new one is generated only when it is
            // empty.
            var samplingContainerId = _order.SAMPLING_CONTAINER_ID;

            var nssv = _unity.Resolve<NextNumGenService>();
            if (string.IsNullOrEmpty(samplingContainerId))
            {
                var nextNum = nssv.GenNextNumStr("SAMPLING_CONTAINER", null);

                // A new id is the next number from the SAMPLING_CONTAINER sequence with its check
                // code appended, so the stored id is one check code longer than the raw sequence
                // number.
                samplingContainerId = nextNum + nextNum.ComputeCheckCode();
            }

            //判断单据号是否唯一
            if (_repo.GetByID<sampling_container>(samplingContainerId) != null)
            {
                return;
            }

            // The customer is read here only for its IS_SAMPLED flag, which decides below whether
            // a sampling task is created.
            var customer = _repo.Get<customer>(customer => customer.CUSTOMER_ID == _order.CUSTOMER_ID, false);

            //构造留样容器
            var sc = new sampling_container()
            {
                WH_ID = _order.WH_ID,
                SAMPLING_CONTAINER_ID = samplingContainerId,
                SHIPPING_CONTAINER_ID = _order.SHIPPING_CONTAINER_ID,
                STATUS = 10,
                CONTAINER_BINDING_TYPE = _order.CONTAINER_BINDING_TYPE,
                CUSTOMER_ID = _order.CUSTOMER_ID,
                CUSTOMER_NAME = _order.CUSTOMER_NAME,
                TOTAL_QTY = _order.TOTAL_QTY,
                TOTAL_SAMPLING_QTY = 0,
                IS_VALUABLE = YesOrNo.No,
                IS_SAMPLING_TASK = YesOrNo.No,
                CREATED_BY = User.UserID,
                CREATED_DATE = DateTime.Now,
                UPDATED_BY = User.UserID,
                UPDATED_DATE = DateTime.Now
            };

            List<sampling_container_detail> scdtList = new List<sampling_container_detail>();

            var dtList = GetDetailsById(_order.SHIPPING_CONTAINER_ID);

            // Grouping by owner and SKU means the SKU and its pack are looked up once per group,
            // not once per detail line.
            var dtActList = from n in dtList group n by new { n.OWNER_ID, n.SKU_ID } into g select g;

            foreach (var dt in dtActList)
            {
                var skuEty = _repo.GetByID<sku>(dt.Key.OWNER_ID, dt.Key.SKU_ID);

                // A SKU counts as valuable when its feature string contains "10" as a substring.
                // One valuable SKU is enough to flag the whole container.
                var hasValuable = (!string.IsNullOrEmpty(skuEty.SKU_FEATURES) && skuEty.SKU_FEATURES.Contains("10")) ? YesOrNo.Yes : YesOrNo.No;

                if (hasValuable == YesOrNo.Yes)
                {
                    sc.IS_VALUABLE = YesOrNo.Yes;
                }

                var pack = CacheMethod.GetPackDetail(skuEty.PACK_ID, "3", _unity);

                // The pack quantity falls back to 1 when no level-3 pack is found or its quantity
                // is null or not positive. For example, PACK_QTY 12 stays 12, while null or 0
                // becomes 1.
                var packQty = pack == null || !(pack.PACK_QTY > 0) ? 1 : pack.PACK_QTY.Value;

                foreach (var d in dt)
                {
                    sampling_container_detail scdt = new sampling_container_detail()
                    {
                        WH_ID = _order.WH_ID,
                        SAMPLING_CONTAINER_ID = sc.SAMPLING_CONTAINER_ID,
                        LINE_ID = d.LINE_ID,
                        PICK_ID = d.PICK_ID,
                        SHIPPING_ORDER_ID = d.SHIPPING_ORDER_ID,
                        EXTERNAL_ORDER_ID = d.EXTERNAL_ORDER_ID,
                        WAVE_ID = d.WAVE_ID,
                        SKU_ID = d.SKU_ID,
                        OWNER_ID = d.OWNER_ID,
                        SKU_NAME = d.SKU_NAME,
                        SCONTAINER_QTY = d.SCONTAINER_QTY,
                        LOT = d.LOT,
                        PACK_ID = skuEty.PACK_ID,
                        UOM_ID = pack?.UOM_ID,
                        PACK_QTY = packQty,
                        SAMPLING_SKU_QTY = 0,
                        VALUABLE_SKU_QTY = 0,
                        IS_VALUABLE = hasValuable,
                        CREATED_BY = User.UserID,
                        CREATED_DATE = DateTime.Now,
                        UPDATED_BY = User.UserID,
                        UPDATED_DATE = DateTime.Now
                    };

                    scdtList.Add(scdt);
                }
            }

            // A task is created only when all three hold: the container holds a valuable SKU, its
            // binding type is "N" and the customer's IS_SAMPLED is Yes. The task id comes from its
            // own sequence and has no check code added.
            if (sc.IS_VALUABLE == YesOrNo.Yes && sc.CONTAINER_BINDING_TYPE == "N" && !string.IsNullOrEmpty(customer.IS_SAMPLED) && customer.IS_SAMPLED == YesOrNo.Yes)
            {
                //构建留样任务
                var task = new sampling_container_task()
                {
                    WH_ID = _order.WH_ID,
                    SAMPLING_TASK_ID = nssv.GenNextNumStr("SAMPLING_CONTAINER_TASK", null),
                    STATUS = 10,
                    CUSTOMER_ID = _order.CUSTOMER_ID,
                    CUSTOMER_NAME = _order.CUSTOMER_NAME,
                    IS_SAMPLING_DETAIL = YesOrNo.No,
                    SAMPLING_CONTAINER_ID = sc.SAMPLING_CONTAINER_ID,
                    SHIPPING_CONTAINER_ID = sc.SHIPPING_CONTAINER_ID,
                    IS_VALUABLE = YesOrNo.Yes,
                    CREATED_BY = User.UserID,
                    CREATED_DATE = DateTime.Now,
                    UPDATED_BY = User.UserID,
                    UPDATED_DATE = DateTime.Now
                };

                _repo.Insert(task);

                sc.IS_SAMPLING_TASK = YesOrNo.Yes;
            }

            _repo.Insert(sc);
            // Detail rows are inserted in LINE_ID order, whatever order the grouping produced.
            _repo.BatchInsert(scdtList.OrderBy(d => d.LINE_ID).ToArray());

            //插入留样容器状态
            var scstatusEty = CommonMethod.GetSysCodeDictonary("SamplingContainerStatus", _unity);

            // One status row is written for each entry of the SamplingContainerStatus dictionary.
            // The key is parsed as an int for both STATUS and SEQ_NO, so a non-numeric key throws
            // a FormatException here.
            foreach (var s in scstatusEty)
            {
                var scs = new sampling_container_status()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    WH_ID = _order.WH_ID,
                    ORDER_ID = sc.SAMPLING_CONTAINER_ID,
                    STATUS = int.Parse(s.Key),
                    STATUS_NAME = s.Value,
                    SEQ_NO = int.Parse(s.Key)
                };

                // Only the row for status 10, the state the new container starts in, is stamped as
                // executed by the current user, with start and end both set to now.
                if (scs.STATUS == 10)
                {
                    scs.EXECUTE_BY = User.UserID;
                    scs.EXECUTE_B_DATE = DateTime.Now;
                    scs.EXECUTE_E_DATE = DateTime.Now;
                }

                AutoFillModelData(scs);

                _repo.Insert(scs);
            }

            _order.SAMPLING_CONTAINER_ID = sc.SAMPLING_CONTAINER_ID;

            // UDF10 mirrors the sampling container id only when it is empty, so a value already
            // there is kept.
            if (string.IsNullOrEmpty(_order.SCONTAINER_UDF10))
            {
                _order.SCONTAINER_UDF10 = _order.SAMPLING_CONTAINER_ID;
            }
        }

        /// <summary>
        /// 删除留样容器
        /// </summary>
        private void RevokeSamplingContainerInfo()
        {
            // Only the first sampling container found for this shipping container is examined.
            var scList = _repo.GetByQuery<sampling_container>(n => n.SHIPPING_CONTAINER_ID == _order.SHIPPING_CONTAINER_ID);

            if (scList != null && scList.Count > 0)
            {
                // At status 30, the revoke is refused when no detail line has a sampling result.
                // When results exist, nothing is thrown, and nothing is deleted either, because
                // only status 10 deletes.
                if (scList[0].STATUS == 30)
                {
                    var samplingContainerId = scList[0].SAMPLING_CONTAINER_ID;
                    var scdtList = _repo.GetByQuery<sampling_container_detail>(d => d.SAMPLING_CONTAINER_ID == samplingContainerId && !string.IsNullOrEmpty(d.SAMPLING_RESULT));

                    if (scdtList == null || scdtList.Count == 0)
                    {
                        throw new BusinessException(C.R("Outbound_000342"));
                    }
                }

                if (scList[0].STATUS == 20)
                {
                    throw new BusinessException(C.R("Outbound_000343"));
                }

                // At status 10, the tasks, details and status rows are deleted before the
                // container itself. Any other status leaves everything in place.
                if (scList[0].STATUS == 10)
                {
                    var samplingContainerId = scList[0].SAMPLING_CONTAINER_ID;

                    _repo.Delete<sampling_container_task>(t => t.SAMPLING_CONTAINER_ID == samplingContainerId);
                    _repo.Delete<sampling_container_detail>(d => d.SAMPLING_CONTAINER_ID == samplingContainerId);
                    _repo.Delete<sampling_container_status>(s => s.ORDER_ID == samplingContainerId);
                    _repo.Delete(scList[0]);
                }
            }
        }

        /// <summary>
        /// 基础检查
        /// </summary>
        public void CheckCanLoad(bool isDoubleLoad = true)
        {
            // The check passes only when the order is in Review status. Otherwise the status
            // description is looked up in AllProcess; First throws if the code is missing there.
            if (_order.STATUS != ShippingContainerStatus.Review)
            {
                var soStatusEty = AllProcess.First(n => n.SYS_CODE == _order.STATUS.GetValueOrDefault().ToString());

                // With isDoubleLoad set, an order that is already loaded or shipped gets its own
                // message. Every other non-Review status gets the general one.
                if (isDoubleLoad && (_order.STATUS == ShippingContainerStatus.Load || _order.STATUS == ShippingContainerStatus.Shipped))
                {
                    throw new BusinessException(string.Format(C.R("Outbound_000344"), C.R(soStatusEty.SYS_CODE_DESCR_CH)));
                }

                throw new BusinessException(string.Format(C.R("Outbound_000345"), C.R(soStatusEty.SYS_CODE_DESCR_CH)));
            }
        }

        public void CheckIsReviewed()
        {
            if (_order.STATUS != ShippingContainerStatus.Review)
            {
                // The message names the required Review status, not the order's current status.
                var soStatusEty = AllProcess.First(n => n.SYS_CODE == ShippingContainerStatus.Review.ToString());

                throw new BusinessException(string.Format(C.R("{0}[{1}]状态不是[{2}]"), C.R("SHIPPING_CONTAINER_ID"), _order.SHIPPING_CONTAINER_ID, C.R(soStatusEty.SYS_CODE_DESCR_CH)));
            }
        }

        /// <summary>
        /// 卸载检查
        /// </summary>
        public void CheckUnLoad()
        {
            CheckOrderStatus(ShippingContainerStatus.Load, false);
        }

        private ShippingContainerEditDTO BuildPickOrder()
        {
            return BuildOrder(ShippingContainerCreateMode.RFPick);
        }

        /// <summary>
        /// The container to create from the data given to Init/SetData: its id (empty: Create makes
        /// one), the customer (which must exist), the binding type, the creation mode and the
        /// container UDFs.
        /// </summary>
        private ShippingContainerEditDTO BuildOrder(string creationMode)
        {
            // An empty _customerId sends null into CheckCustomerExist instead of querying the
            // repository.
            var customer = string.IsNullOrEmpty(_customerId) ? null : _repo.GetByID<customer>(_customerId);
            CheckCustomerExist(customer);
            var dto = new ShippingContainerEditDTO
            {
                SHIPPING_CONTAINER_ID = _shippingContainerId,
                CUSTOMER_ID = customer.CUSTOMER_ID,
                CUSTOMER_NAME = customer.CUSTOMER_NAME,
                CONTAINER_BINDING_TYPE = _bindingType,
                CONTAINER_CREATION_MODE = creationMode
            };
            // Container UDF values are copied onto the DTO under the "SCONTAINER_" prefix.
            SCM.WMS7.DTO.AutoMapper.Extend(dto, _shippingContainerUdf, "SCONTAINER_");
            return dto;
        }

        private ShippingContainerEditDTO BuildReviewOrder()
        {
            return BuildOrder(ShippingContainerCreateMode.RFReview);
        }

        #endregion 复核

        public void UpdateUdf()
        {
            // With no UDF data, nothing is updated or committed.
            if (_shippingContainerUdf != null)
            {
                SCM.WMS7.DTO.AutoMapper.Extend(_order, _shippingContainerUdf, "SCONTAINER_");

                _repo.Update(_order);

                // The update is committed right away, inside this call.
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// A whole-case review is the shared Review path with a single SKU and the mix flag set to
        /// No.
        /// </summary>
        public void WholeReivew(ShippingContainerReviewSkuDTO reviewSku)
        {
            Review(new List<ShippingContainerReviewSkuDTO>() { reviewSku }, YesOrNo.No);
        }

        /// <summary>
        /// A mixed review sends the full SKU list through the same path with the mix flag set to
        /// Yes.
        /// </summary>
        public void MixRevew(List<ShippingContainerReviewSkuDTO> reviewSkus)
        {
            Review(reviewSkus, YesOrNo.Yes);
        }

        private void BindLoadOrder()
        {
            // LOAD_ID is overwritten only when a related load order exists; otherwise the current
            // value is kept.
            if (RelatedLoadOrder != null)
            {
                _order.LOAD_ID = RelatedLoadOrder.LOAD_ID;
            }
        }

        private void IncreaseOrderCase(string isMix, int caseQty)
        {
            // A non-positive count is treated as one case, so each call adds at least 1.
            if (caseQty <= 0)
            {
                caseQty = 1;
            }

            if (_order.TOTAL_CASE_QTY == null)
            {
                _order.TOTAL_CASE_QTY = 0;
            }

            // The count goes to either the mixed or the whole counter, and always to the total, so
            // the total grows by the sum of both. For example, with all counters null and caseQty
            // 0, a mixed call leaves MIXED_CASE_QTY 1, WHOLE_CASE_QTY null and TOTAL_CASE_QTY 1.
            if (isMix == YesOrNo.Yes)
            {
                if (_order.MIXED_CASE_QTY == null)
                {
                    _order.MIXED_CASE_QTY = 0;
                }

                _order.MIXED_CASE_QTY += caseQty;
            }
            else
            {
                if (_order.WHOLE_CASE_QTY == null)
                {
                    _order.WHOLE_CASE_QTY = 0;
                }

                _order.WHOLE_CASE_QTY += caseQty;
            }

            _order.TOTAL_CASE_QTY += caseQty;
        }
    }
}
