using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.DataStruct;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ConvertTool;
using Quantum.FrameWorkCore.CoreDataAccess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Outbound;
using Microsoft.EntityFrameworkCore;
using FunctionStatusProxyService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 检查操作|混合箱复核
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        private void CheckSerialExists(List<string> serialNOList)
        {
            var serialList = _repo.GetByQuery<inv_serial>(n => serialNOList.Contains(n.SERIAL_NO), true, false);
            if (serialList != null && serialList.Any())
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.BarCodeExists, string.Join(",", serialList.Select(p => p.SERIAL_NO).Distinct().ToList())));
            }
        }
        private void CheckOverReceiving(decimal qty)
        {
            if (qty > 0)
            {
                throw new BusinessException(FrameWorkCoreStr.Overreceiving);
            }
        }

        public void PickConfirmCheckCaseQty(List<string> pickIds, int caseQty)
        {
            var pickInfos = _repo.GetByIDs<shipping_pick_detail>(n => n.PICK_ID, pickIds, false);
            if (pickInfos.Select(n => n.CASE_ID).Distinct().Count() != caseQty)
            {
                throw new BusinessException(FrameWorkCoreStr.InconsistencyWithTheOriginalNumberOfBoxes);
            }
        }

        public void PickConfirmCheckLpnWeightQty(List<string> orderIds, string lpn, decimal weight)
        {
            List<string> ownerIds = _repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false).Select(n => n.SKU_OWNER_ID).Distinct().ToList();
            if (ownerIds.Count > 1)
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.InconsistentClientNumber, string.Join(",", ownerIds)));
            }
            var ownerInfo = _repo.GetByID<owner>(ownerIds.First());
            if (Math.Abs(CommonMethod.GetDecReduce(weight, CommonMethod.GetDecPlus(GetCaseWeight(lpn), LpnWeight(lpn)))) > ownerInfo.WEIGHT_DIFFERENCE_VALUE.GetValueOrDefault())
            {
                throw new BusinessException(FrameWorkCoreStr.WeightError);
            }
        }

        private decimal GetCaseWeight(string lpn)
        {
            List<string> caseIds = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => n.LPN_ID == lpn && n.INV_QTY > 0, false).Select(n => n.CASE_ID).Distinct().ToList();
            return _repo.GetQueryableByQuery<receipt_detail_history>(n => caseIds.Contains(n.CASE_ID), false).ToList().GroupBy(n => n.CASE_ID).ToDictionary(n => n.Key, n => n.First().GROSS_WGT).Sum(n => n.Value).GetValueOrDefault();
        }

        private decimal LpnWeight(string lpn)
        {
            lpn lpnInfo = _repo.GetByID<lpn>(lpn);
            decimal.TryParse(_repo.GetByID<sys_code_detail>("LpnType", lpnInfo?.LPN_TYPE_SC)?.SCD_UDF1, out decimal weight);
            return weight;
        }

        public List<object> GetLpnPickInfo(List<string> orderIds)
        {
            return _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false).ToList().GroupBy(n => n.LPN_ID).Select(n => new
            {
                LPN_ID = n.Key,
                STATUS = n.Any(p => p.ORDER_STATUS_SC != OrderStatus.Picked) ? "未拣货" : "已拣货"
            }).OrderBy(n => n.STATUS).ThenBy(n => n.LPN_ID).ToList<object>();
        }
        public void ReviewCheckOrder(string orderId)
        {
            shipping_order orderInfo = _repo.GetByID<shipping_order>(orderId);
            if (orderInfo == null)
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.OrderNotExist, orderId));
            }
            List<int> upShippedStatus = new List<int> { OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.Shipped, CommonStatus.Cancelled, CommonStatus.Closed };
            if (upShippedStatus.Contains(orderInfo.ORDER_STATUS_SC))
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.OrderNotInShipped, orderId));
            }

            if (!_repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && n.ORDER_STATUS_SC == OrderStatus.Picked && "Y" != n.IS_LOAD, false).Any())
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.OrderWithinNoPickedItem, orderId));
            }
        }

        public string GetCustomerIdByOrderId(string orderId)
        {
            return _repo.GetByID<shipping_trade_partner>(orderId)?.CUSTOMER_ID;
        }

        public string ReviewByCase(List<string> orderIds, List<string> pickIds, string containerType, int caseQty)
        {
            using var Lock = QuantumLockManagerProxy.GetQuantumLockManager("AddShippingContainer");
            Lock.SetWhId(CommonMethod.GetWhGid(_unity));
            //锁板号
            foreach (string pickId in pickIds)
            {
                Lock.Init(pickId);
                Lock.Lock();
            }

            //校验part分拣类型的container_type字段
            CheckContainerType(containerType);

            string result = string.Empty;
            ShippingContainerService containerService = _unity.Resolve<ShippingContainerService>();
            CheckCustomerIsDiff(orderIds);
            SetCustomer();
            CheckExistCustomer();
            List<shipping_pick_detail> pickInfos = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID) && n.ORDER_STATUS_SC == OrderStatus.Picked, true, true);
            if (!pickInfos.Any())
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.ContainerNotPickComplete, string.Join(",", pickIds)));
            }
            if (pickInfos.Any(n => "Y" == n.IS_LOAD))
            {
                List<string> loadedCaseIds = pickInfos.Where(n => "Y" == n.IS_LOAD).Select(n => n.CASE_ID).Distinct().ToList();
                throw new BusinessException(string.Format(FrameWorkCoreStr.CaseAlreadyLoaded, string.Join(",", loadedCaseIds)));
            }
            if (pickInfos.Select(n => n.TO_CASE_ID).Distinct().Count() != caseQty)//如果选择的箱规数量与扫描箱数不一致
            {
                throw new BusinessException(FrameWorkCoreStr.QtyOfPickedCaseNotMatch);
            }
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    result = CreateShippingContainer(pickInfos, string.Empty, false, containerType);
                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch(Exception ex)
                {
                    _unitofWork.Reset();
                    transaction.Rollback();
                    throw ex;
                }
            }
            return result;
        }

        /// <summary>
        /// container生成的总入口
        /// </summary>
        private string CreateShippingContainer(List<shipping_pick_detail> pickInfos, string lpn, bool isLpnPickReview, string containerType = "LPN", decimal weight = 0, string shippingContainerId = "")
        {
            //创建该lpn下所有箱的shipping_container，无箱case,创建箱+件serial
            int plancaseqty = pickInfos.Select(n => n.CASE_ID).Distinct().Count();
            ShippingContainerService service = _unity.Resolve<ShippingContainerService>();
            var dto = BuildShippingContainer(lpn, containerType);
            var salesOrder = _repo.GetByID<shipping_order>(pickInfos.FirstOrDefault().SHIPPING_ORDER_ID);
            dto.SCONTAINER_UDF5 = salesOrder.SO_ID;

            bool isEdit = false;
            if (!string.IsNullOrEmpty(shippingContainerId))
            {
                dto.SHIPPING_CONTAINER_ID = shippingContainerId;
                isEdit = true;
            }

            shippingContainerId = service.Create(dto, isEdit, true, pickInfos.FirstOrDefault().OWNER_ID);
            //创键container
            service.SetData(shippingContainerId);
            //关联pickdetail
            service.Attached(pickInfos, true);

            shipping_container container = service.Order;
            if (!isEdit)
            {
                if (isLpnPickReview)
                {
                    UpdateContainerQty(container, lpn, plancaseqty, weight);
                }
                else
                {
                    container.WHOLE_CASE_QTY = pickInfos.Select(n => n.CASE_ID).Distinct().Count();
                }
            }
            else
            {
                UpdateShippingContainerByPlanCase(container);
            }
            container.TOTAL_CASE_QTY = container.WHOLE_CASE_QTY + container.MIXED_CASE_QTY;
            service.AllPcReview("N", "N", "Y", true, true);
            return shippingContainerId;
        }

        private void CheckCustomerIsDiff(List<string> orderIds)
        {
            List<string> customerIds = _repo.GetQueryableByQuery<shipping_trade_partner>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false).Select(n => n.CUSTOMER_ID).Distinct().ToList();
            if (customerIds.Count > 1)
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.InconsistentWtId, string.Join(",", customerIds)));
            }
            _customerId = customerIds.First();
        }

        private void SetCustomer()
        {
            _customer = _repo.GetByID<customer>(_customerId);
        }

        private void CheckExistCustomer()
        {
            if (_customer == null)
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.CustomerNotFind, _customerId));
            }
        }

        private void CheckContainerType(string containerType)
        {
            if (!_repo.GetQueryableByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == "ContainersType" && n.SYS_CODE == containerType, false).Any())
            {
                throw new BusinessException(FrameWorkCoreStr.NotExistContainerTypeCode + string.Format(FrameWorkCoreStr.ContainerTypeCodeMapping, containerType));
            }
        }

        public string ReviewByLpn(List<string> orderIds, List<string> pickIds, string lpn, string containerType)
        {
            using var Lock = QuantumLockManagerProxy.GetQuantumLockManager("AddShippingContainer", lpn, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            Lock.SetWhId(CommonMethod.GetWhGid(_unity));
            Lock.Lock();
            //校验part分拣类型的container_type字段
            CheckContainerType(containerType);

            string result = string.Empty;
            ShippingContainerService containerService = _unity.Resolve<ShippingContainerService>();
            CheckCustomerIsDiff(orderIds);
            SetCustomer();
            CheckExistCustomer();

            //lpn的订单明细
            List<shipping_pick_detail> pickInfos = _repo.GetByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.LPN_ID == lpn && n.ORDER_STATUS_SC == OrderStatus.Picked, true, true);
            if (pickInfos.Any(n => "Y" == n.IS_LOAD))
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.CaseAlreadyLoaded, lpn));
            }
            pickInfos = pickInfos.Where(n => pickIds.Contains(n.PICK_ID)).ToList();
            if (!pickInfos.Any())
            {
                throw new BusinessException(string.Format(FrameWorkCoreStr.ContainerNotPickComplete, string.Join(",", pickIds)));
            }
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    result = CreateShippingContainer(pickInfos, lpn, false, containerType);
                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _unitofWork.Reset();
                    transaction.Rollback();
                    throw ex;
                }
            }
            return result;
        }
    }
}
