/*
 * Holds the state of one shipping container, loaded by Init or SetData, and runs the checks,
 * detail lookups and deletions that read that state. SetData stores the container id, customer,
 * binding type and pick mode, loads _order from the repository unless an order is passed in, and
 * clears the cached pick, stockup and process data. The Check methods throw BusinessException with
 * localized text from C.R when _order is missing or its status, binding type or customer doesn't
 * fit. Detail lookups read shipping_container_detail by container id, optionally narrowed by pick
 * ids or case id. The delete paths remove rows, reset or recalculate the order, commit, then call
 * ResetLoadForPickDetails with the removed rows.
 */
using Autofac;
using Newtonsoft.Json;
using Quantum.Applications.Models;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFCore.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Models;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Header;
using SCM.WMS7.DTO.InOutMapping;
using SCM.WMS7.DTO.Management;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Shipping.ProductGroup;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        #region 出库操作实现
        /// <summary>
        /// 更新备货释放状态
        /// </summary>
        private void UpdataStockupReleaseStatus()
        {
            // Matches stockup rows whose target LPN is the current container id, so _order must
            // already be loaded.
            var details = _repo.GetByQuery<shipping_stockup_detail>(s => s.TO_LPN_ID == _order.SHIPPING_CONTAINER_ID);               //根据容器编码查询备货明细
            if (details != null && details.Count > 0)
            {
                // Each matching row gets release status "10". The commit runs once after the loop
                // and only when at least one row matched.
                foreach (var d in details)
                {
                    d.RELEASE_STATUS = "10";       //更新释放状态
                    _repo.Update(d);
                }
                _unitofWork.Commit();
            }
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 获取子明细
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <returns></returns>
        public List<ShippingContainerDetailQueryDTO> GetDetails(string shippingContainerId)
        {
            // Maps the entity rows to query DTOs, then SetPackInfo overwrites their unit and pack
            // fields from the pick list view.
            var details = GetDetailsById(shippingContainerId); var dtos = WmsAutoMapper.Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(details);
            SetPackInfo(dtos);
            return dtos;
        }

        /// <summary>
        /// 获取子明细
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <returns></returns>
        public List<shipping_container_detail> GetDetails(string shippingContainerId, string caseId)
        {
            var details = GetDetailsById(shippingContainerId);

            // A null or empty caseId returns every detail of the container unfiltered.
            if (string.IsNullOrEmpty(caseId))
            {
                return details;
            }
            //处理相同拣货明细一次性复核的问题
            var pickIds = details.Select(n => n.PICK_ID).Distinct().ToList();
            // Keeps only those pick ids whose pick detail carries the given case id. For example,
            // details on picks P1, P1 and P2 give distinct [P1, P2]. If only P2 has case C1, the
            // result holds just the P2 rows.
            pickIds = _repo.GetQueryableByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID) && n.CASE_ID == caseId).Select(n => n.PICK_ID).ToList();
            return details.Where(n => pickIds.Contains(n.PICK_ID)).ToList();
        }

        /// <summary>
        /// 设置装箱单数据---包用
        /// </summary>
        /// <param name="containerDetails"></param>
        public void SetContainerDetail(List<shipping_container_detail> containerDetails)
        {
            // Stores the caller's list reference as given; later changes to that list are seen
            // through _containerDetails.
            _containerDetails = containerDetails;
        }

        /// <summary>
        /// 设置包装信息
        /// </summary>
        /// <param name="dtos"></param>
        private void SetPackInfo(List<ShippingContainerDetailQueryDTO> dtos)
        {
            // Loads pick-list rows for all distinct pick ids in one query instead of one query per
            // DTO.
            var pickIds = dtos.Select(n => n.PICK_ID).Distinct().ToArray();
            var completedPickDetail = _repo.GetByQuery<v_shipping_pick_list>(n => pickIds.Contains(n.PICK_ID));
            foreach (var item in dtos)
            {
                // If several view rows share a PICK_ID, the first is used. DTOs without a match
                // keep their mapped unit and pack values.
                var detail = completedPickDetail.FirstOrDefault(n => n.PICK_ID == item.PICK_ID);
                if (detail != null)
                {
                    item.UOM_ID = detail.UOM_ID;
                    item.UOM_NAME = detail.UOM_NAME;
                    item.PACK_ID = detail.PACK_ID;
                    item.PACK_QTY = detail.PACK_QTY;
                }
            }
        }

        /// <summary>
        /// 获取指定商品装箱单详细
        /// </summary>
        /// <returns></returns>
        public List<ShippingContainerDetailQueryDTO> GetDetailsBySku(string shippingContainerId, string skuId)
        {
            // Filters after the full load, so the pack info is already filled on the returned
            // rows.
            var details = GetDetails(shippingContainerId);
            return details.Where(n => n.SKU_ID == skuId).ToList();
        }

        /// <summary>
        /// 获取容器是否有流程
        /// </summary>
        /// <returns></returns>
        public bool HasProcess(int process)
        {
            // Builds a fresh container-status code setting on every call, rather than using the
            // _shippingContainerStatus field.
            SysCodeSetting _shippingContainerStatus = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS);
            return _shippingContainerStatus.HasProcess(process);
        }

        /// <summary>
        /// 获取容器所有流程
        /// </summary>
        /// <returns></returns>
        public List<shipping_container_status> GetAllProcess(List<string> shippingContainerIds)
        {
            // Process rows are matched by their ORDER_ID against the given container ids.
            return _repo.GetByQuery<shipping_container_status>(n => shippingContainerIds.Contains(n.ORDER_ID));
        }

        #endregion

        /// <summary>
        /// 生成ID
        /// </summary>
        /// <returns></returns>
        private string GenerateId()
        {
            // FirstOrDefault returns null if the generator yields no number.
            return GenerateIds(1).FirstOrDefault();
        }

        /// <summary>
        /// 生成多个装箱单号
        /// </summary>
        public List<string> GenerateIds(int count)
        {
            // Draws count numbers from the "SHIPPING_CONTAINER" sequence of NextNumGenService,
            // which is resolved from the container on each call.
            return _unity.Resolve<NextNumGenService>().GenNextNumStr("SHIPPING_CONTAINER", count, _unity);
        }

        /// <summary>
        /// 更新默认字段
        /// </summary>
        private void SetDefaultFields(shipping_container order)
        {
            // New containers start in status New, with location convergence set to NotRequired and
            // stored as that enum's ordinal.
            order.STATUS = ShippingContainerStatus.New;
            order.LOC_CONVERGE_STATUS = (decimal)EnumExtensions.Ordinal(ShippngContainerLocConvergeStatus.NotRequired);

            CommonMethod.AutoFillModelData(order, _unity, true, true, null);
        }

        /// <summary>
        /// 设置拣货作业明细
        /// </summary> 
        /// <param name="pickDetails"></param>
        public void SetPickData(List<shipping_pick_detail> pickDetails)
        {
            // The current SKU comes from the first pick detail, and First throws on an empty list.
            // The details are appended to UsedPickDetails, so repeated calls add to it.
            _currentSku = pickDetails.First().SKU_ID;
            UsedPickDetails.AddRange(pickDetails);
        }

        /// <summary>
        /// 设置备货数据
        /// </summary>
        /// <param name="stockups"></param>
        public void SetStockupData(List<ShippingWaveStockupDTO> stockups)
        {
            _stockups = stockups;
        }

        #region 所有服务都有的逻辑

        /// <summary>
        /// 只此容器附到订单上
        /// </summary>
        /// <returns></returns>
        public IShippingContainerService OnlyAttachContainer()
        {
            // Returns this so the flag can be chained with other calls on the service.
            _onlyAttachContainer = true;
            return this;
        }

        /// <summary>
        /// 设置是否虚拟商品
        /// </summary>
        /// <param name="isVirtual"></param>
        public void SetIsVirtual(bool isVirtual)
        {
            _isVirtual = isVirtual;
        }

        #endregion

        #region 所有服务都有的检查

        /// <summary>
        /// 检查存在
        /// </summary>
        public void CheckExist()
        {
            // Throws when no container was loaded. The message is the localized text, plus ":" and
            // the id when an id was given.
            if (_order == null)
            {
                string loadId = $"{C.R("容器")}{C.R("Outbound_000006")}";

                if (!string.IsNullOrEmpty(_shippingContainerId))
                {
                    loadId += ":" + _shippingContainerId;
                }

                throw new BusinessException(loadId);

            }
        }

        /// <summary>
        /// 检查允许加载的容器绑定方式
        /// </summary>
        public void CheckContainer()
        {
            // Blocks only binding types listed in _noCanLoadBindType. When _shippingContainerId is
            // empty, nothing is thrown even for a blocked type.
            if (!string.IsNullOrEmpty(_order.CONTAINER_BINDING_TYPE) && _noCanLoadBindType.Contains(_order.CONTAINER_BINDING_TYPE))
            {
                string errorFormat = C.R("Outbound_000318");
                if (!string.IsNullOrEmpty(_shippingContainerId))
                {
                    // The bind-type name goes into the message when the code setting knows that
                    // type; otherwise an empty name is used.
                    if (_shippingContainerBindType.GetDetail(_order.CONTAINER_BINDING_TYPE) != null)
                    {
                        throw new BusinessException(string.Format(errorFormat, _shippingContainerId, _shippingContainerBindType.GetDetailName(_order.CONTAINER_BINDING_TYPE)));
                    }
                    else
                    {
                        throw new BusinessException(string.Format(errorFormat, _shippingContainerId, ""));
                    }
                }
            }
        }

        /// <summary>
        /// 检查单据状态
        /// </summary>
        private void CheckOrderStatus()
        {
            // Reviewable only in New or PartPick; any other status, including null, throws.
            if (!(_order.STATUS == ShippingContainerStatus.New || _order.STATUS == ShippingContainerStatus.PartPick))
            {
                throw new BusinessException(string.Format("{0}," + C.R("Outbound_000319"), _order.SHIPPING_CONTAINER_ID));
            }
        }

        /// <summary>
        /// 装箱单基本信息
        /// </summary>
        /// <param name="containerInfo"></param>
        public void SetExtendInfo(ShippingContainerEditDTO containerInfo)
        {
            _containerInfo = containerInfo;
        }

        #endregion

        #region 出库操作方法
        /// <summary>
        /// Set through SetWeight and kept with the other per-container fields.
        /// </summary>
        private decimal _weight { get; set; }

        public void SetWeight(decimal weight)
        {
            _weight = weight;
        }
        #endregion

        #region 核心方法

        /// <summary>
        /// 检查状态
        /// </summary>
        /// <param name="status"></param>
        private void CheckOrderStatus(params int[] status)
        {
            // When IsCheckStatus is false, the whole status check is skipped.
            if (!IsCheckStatus) return;
            // A null STATUS counts as 0 through GetValueOrDefault, so it passes only if 0 is among
            // the allowed values.
            if (!status.Contains(_order.STATUS.GetValueOrDefault()))
            {
                List<string> statusNames = new List<string>();
                foreach (var item in status)
                {
                    // Only allowed statuses that exist in the status code setting appear by name
                    // in the message.
                    if (_shippingContainerStatus.HasProcess(item))
                    {
                        statusNames.Add(C.R(_shippingContainerStatus.GetDetailName(item.ToString())));
                    }
                }
                // The container id is argument {1} at the front of the message. The joined
                // allowed-status names are argument {0} for the localized text.
                throw new BusinessException(string.Format("{1}," + C.R("Outbound_000320"), string.Join(",", statusNames), _order.SHIPPING_CONTAINER_ID));
            }
        }

        /// <summary>
        /// 检查状态
        /// </summary>
        /// <param name="status"></param>
        /// <param name="checkCompleted"></param>
        public void CheckOrderStatus(int status, bool checkCompleted = true)
        {
            // Throws once the container has reached or passed the given status. With a null STATUS
            // the lifted comparison is false, so it does not throw.
            if (_order.STATUS >= status)
            {
                var statusName = _shippingContainerStatus.GetDetailName(_order.STATUS.ToString());
                throw new BusinessException(string.Format("{1}," + C.R("Outbound_000321"), statusName, _order.SHIPPING_CONTAINER_ID));
            }
            // With checkCompleted false, only the status threshold is checked, not the current
            // process.
            if (!checkCompleted) return;
            // The current process row must exist and must not yet have an execution end date.
            shipping_container_status workStatus = CurrentProcess;
            if (workStatus == null) throw new BusinessException(C.R("Outbound_000233"));
            if (workStatus.EXECUTE_E_DATE.HasValue)
            {
                throw new BusinessException(C.R("Outbound_000322"));
            }
        }

        /// <summary>
        /// 检查称重操作状态
        /// </summary>
        public void CheckOrderStatusForWeight()
        {
            // Weighing is allowed only in status 10 or 12. The message names the current status
            // from a fresh code setting.
            if (!(_order.STATUS == 10 ||
                   _order.STATUS == 12))
            {
                string statusName = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS).GetDetailName(_order.STATUS.ToString());
                throw new BusinessException(string.Format("{1}," + C.R("Outbound_000321") + C.R("Outbound_000323"), statusName, _order.SHIPPING_CONTAINER_ID));
            }
        }

        /// <summary>
        /// 检查可复核
        /// </summary>
        public void CheckCanReview()
        {
            CheckOrderStatus();
        }

        /// <summary>
        /// 检查客户
        /// </summary>
        public void CheckCustomer()
        {
            // Skipped when no customer was given to Init or SetData. Otherwise the loaded
            // container must belong to that customer.
            if (!string.IsNullOrEmpty(_customerId) && !_customerId.Equals(_order.CUSTOMER_ID))
                throw new BusinessException(C.R("Outbound_000324"));
        }

        /// <summary>
        /// 检查客户是否存在
        /// </summary>
        /// <param name="customer"></param>
        public void CheckCustomerExist(CustomerEditDTO customer)
        {
            // Both overloads apply the same rule: a null customer throws with the requested
            // customer id in the message.
            if (customer == null) throw new BusinessException(C.R("Outbound_000325") + ":" + _customerId);
        }

        /// <summary>
        /// 检查客户是否存在
        /// </summary>
        /// <param name="customer"></param>
        public void CheckCustomerExist(customer customer)
        {
            if (customer == null) throw new BusinessException(C.R("Outbound_000325") + ":" + _customerId);
        }

        public shipping_container GetOrder(string shippingContainerId)
        {
            // Returns null when no container has this id, which CheckExist later reports.
            return _repo.Get<shipping_container>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId);
        }

        private List<shipping_container_detail> GetDetailsById(string shippingContainerId, List<string> pickIds = null)
        {
            // A null pickIds returns every detail of the container. An empty list matches none.
            if (pickIds != null)
            {
                return _repo.GetByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId && pickIds.Contains(n.PICK_ID));
            }
            return _repo.GetByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId);
        }

        public List<shipping_container_detail> GetDetailsByIds(List<string> shippingContainerIds)
        {
            return _repo.GetByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID));
        }

        /// <summary>
        /// 获取波次相关信息
        /// </summary>
        private List<string> GetWaveIds(string shippingContainerId)
        {
            // Returns the distinct, non-empty wave ids of the container's details.
            return _repo.GetByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId && !string.IsNullOrEmpty(n.WAVE_ID)).Select(n => n.WAVE_ID).Distinct().ToList();
        }

        public IShippingContainerService Init(string shippingContainerId, string customerId = null, string bindingType = null, string pickMode = null)
        {
            // Passes null for status and capsCaseNo, so _status and UDF3 keep their previous
            // values.
            SetData(shippingContainerId, customerId, null, bindingType, null, pickMode);
            return this;
        }

        public void Init(shipping_container order)
        {
            // A null order, or the same id as the one already loaded, leaves all cached state
            // untouched.
            if (order == null) return;
            if (order.SHIPPING_CONTAINER_ID == _shippingContainerId) return;
            // Passing the order lets SetData use it as given instead of querying the repository.
            SetData(order.SHIPPING_CONTAINER_ID, order: order);
        }

        public void SetData(shipping_container order)
        {
            if (order == null) return;
            // The reset also reloads _order and sets the customer to null. The given order and its
            // customer then replace both.
            SetData(order.SHIPPING_CONTAINER_ID);
            _order = order;
            _customerId = order.CUSTOMER_ID;

        }

        public void SetData(string shippingContainerId, string customerId = null, int? status = null,  string bindingType = null, string capsCaseNo = null, string pickMode = null, shipping_container order = null)
        {
            _shippingContainerId = shippingContainerId;
            _customerId = customerId;
            _bindingType = bindingType;

            // 携带参数-pc标签映射
            if (_shippingContainerUdf == null)
            {
                // The UDF object is created once and reused across SetData calls. UDF3 changes
                // only when a non-blank capsCaseNo is given, so an earlier value can survive.
                _shippingContainerUdf = new UDFSettingDTO();
            }
            if (!string.IsNullOrWhiteSpace(capsCaseNo))
            {
                _shippingContainerUdf.UDF3 = capsCaseNo;
            }

            //拣货方式
            _pickMode = pickMode;

            //获取单据
            _order = order == null ? GetOrder(shippingContainerId) : order;
            // _status changes only when a status is given; otherwise the previous value stays.
            if (status != null)
            {
                _status = (int)status;
            }

            // Clears every cached derived value so data from a previously loaded container is not
            // reused. The used-pick dictionary becomes an empty instance, not null.
            _pickShippingOrderDetailDic = null;
            _usedPickDetailDic = new Dictionary<string, List<shipping_pick_detail>>();
            _stockups = null;
            _pickShippingOrderIds = null;
            _pickShippingOrders = null;
            _currentProcess = null;
            _processes = null;
            _isMergeDetail = false;
            _isShippedNoLoad = false;
            detailIsReview = false;
            pickDetailsDic = null;
            operationStatus = null;
            _waveIds = null;
            IsWaveConvergeCompleted = null;
            _maxLineId = null;
            _serialNo = null;
        }

        public void SetShippingContainerUdf(UDFSettingDTO shippingContainerUdf)
        {
            _shippingContainerUdf = shippingContainerUdf;
        }

        public void SetBindingType(string bindingType)
        {
            _bindingType = bindingType;
        }

        /// <summary>
        /// 设置自动生成单据
        /// </summary>
        /// <param name="isAutoCreate"></param>
        /// <returns></returns>
        public IShippingContainerService SetAutoCreate(bool isAutoCreate)
        {
            _isAutoCreate = isAutoCreate;
            return this;
        }


        /// <summary>
        /// 获取拣货出库单据ID
        /// </summary>
        private void GetPickShippingOrderIds()
        {
            IQueryable<v_shipping_list> query = null;
            // Without a range set by SetPickShippingOrderIds, every shipping order of this
            // customer in a pick status is taken.
            if (_shippingOrderIdRange == null)
            {
                query = _repo.GetQueryableByQuery<v_shipping_list>(n => _pickStatus.Contains(n.ORDER_STATUS_SC) && n.CUSTOMER_ID == _order.CUSTOMER_ID);
            }
            else
            {
                query = _repo.GetQueryableByQuery<v_shipping_list>(n => _shippingOrderIdRange.Contains(n.SHIPPING_ORDER_ID) && _pickStatus.Contains(n.ORDER_STATUS_SC) && n.CUSTOMER_ID == _order.CUSTOMER_ID);
            }
            // Orders are sorted by shipping order id, and the id list follows that same order.
            _pickShippingOrders = query.OrderBy(n => n.SHIPPING_ORDER_ID).ToList();
            _pickShippingOrderIds = _pickShippingOrders.Select(n => n.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// 设置拣货出库单据
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        public void SetPickShippingOrderIds(List<string> shippingOrderIds)
        {
            // A null list removes the restriction in GetPickShippingOrderIds.
            _shippingOrderIdRange = shippingOrderIds;
        }

        /// <summary>
        /// 删除容器及所有明细
        /// </summary>
        /// <returns></returns>
        public List<ShippingContainerDetailEditDTO> DeleteAll()
        {
            // The details are read before Delete so they can still be mapped and returned after
            // removal.
            CheckExist();
            var details = GetDetailsById(_order.SHIPPING_CONTAINER_ID);

            Delete();

            return AutoMapperTool.Map<List<shipping_container_detail>, List<ShippingContainerDetailEditDTO>>(details);
        }

        /// <summary>
        /// 清除所有装箱单数据
        /// </summary>
        /// <returns></returns>
        public List<ShippingContainerDetailEditDTO> DeleteAllDetails()
        {
            CheckExist();
            // Clearing is allowed only in New, PartPick or Pick.
            CheckOrderStatus(SCM.WMS7.DTO.Enum.ShippingContainerStatus.New, SCM.WMS7.DTO.Enum.ShippingContainerStatus.PartPick, SCM.WMS7.DTO.Enum.ShippingContainerStatus.Pick);

            var details = GetDetailsById(_order.SHIPPING_CONTAINER_ID);

            foreach (var item in details)
            {
                _repo.Delete(item);
            }

            // The order info is reset after its details are marked for deletion.
            ResetOrderInfo();

            // The commit depends on _isCommit, but ResetLoadForPickDetails runs after it in either
            // case.
            if (_isCommit)
            {
                _unitofWork.Commit();
            }
            ResetLoadForPickDetails(details);
            return AutoMapperTool.Map<List<shipping_container_detail>, List<ShippingContainerDetailEditDTO>>(details);
        }

        /// <summary>
        /// 按拣货明细清除装箱单数据
        /// </summary>
        /// <returns></returns>
        public List<ShippingContainerDetailEditDTO> DeleteDetailsByPickIds(List<string> pickIds)
        {
            CheckExist();
            CheckOrderStatus(SCM.WMS7.DTO.Enum.ShippingContainerStatus.New, SCM.WMS7.DTO.Enum.ShippingContainerStatus.PartPick, SCM.WMS7.DTO.Enum.ShippingContainerStatus.Pick);
            // Only the details that belong to the given pick ids are removed, through
            // DeleteDetails.
            return DeleteDetails(GetDetailsById(this.Order.SHIPPING_CONTAINER_ID, pickIds));
        }

        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        private List<ShippingContainerDetailEditDTO> DeleteDetails(List<shipping_container_detail> details)
        {
            List<ShippingContainerDetailEditDTO> dtos = new List<ShippingContainerDetailEditDTO>();
            if (details != null && details.Count > 0)
            {
                // All details are counted first so the code can tell whether this deletion empties
                // the container.
                var allDetails = GetDetailsById(this.Order.SHIPPING_CONTAINER_ID);
                dtos.AddRange(AutoMapperTool.Map<List<shipping_container_detail>, List<ShippingContainerDetailEditDTO>>(details));
                _unitofWork.DataContext.shipping_container_detail.RemoveRange(details);
                // Example: an automatically created container with 3 details, all 3 removed, is
                // reset without recalculating totals. Deleting 2 of 3 instead subtracts their
                // totals through UpdateOrderTotal. A manual container always has its totals
                // updated, and is reset as well when emptied.
                if (_order.CONTAINER_CREATION_MODE != ShippingContainerCreateMode.Manual && details.Count == allDetails.Count)
                {
                    ResetOrderInfo();
                }
                else
                {
                    UpdateOrderTotal(dtos, false);
                    if (details.Count == allDetails.Count)
                    {
                        ResetOrderInfo();
                    }
                }
                // Unlike DeleteAllDetails, this path always commits, and the pick details are
                // reset afterwards.
                _unitofWork.Commit();
                ResetLoadForPickDetails(details);
            }
            // Returns an empty list, with nothing committed, when details is null or empty.
            return dtos;
        }

        #endregion
    }
}
