/*
 * Supports order review, packing and scan checks in the warehouse: it reports per-LPN pick status,
 * confirms an order can be reviewed, and looks up shipping containers reached through an order's
 * loaded pick details. Container lookups go from pick details to container details to containers,
 * and each container is tagged with a count of its picks that carry a case. CheckCustomerIsDiff,
 * SetCustomer and CheckExistCustomer share the _customerId and _customer fields and must run in
 * that order. Scan checks pick the LPN or case routine by receive mode, and CheckLpn applies
 * existence checks only when a system setting is on.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Others;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        //获取耗材打包拣货明细
        public List<object> GetLpnPickInfo(List<string> orderIds)
        {
            // Groups the orders' pick details by LPN_ID in memory; an LPN is 未拣货 if any of its
            // lines is not Picked, otherwise 已拣货. For example, LPN A with one Picked line and one
            // Allocated line gives 未拣货. Rows are sorted by the status string, then by LPN.
            return _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false).ToList().GroupBy(n => n.LPN_ID).Select(n => new
            {
                LPN_ID = n.Key,
                STATUS = n.Any(p => p.ORDER_STATUS_SC != OrderStatus.Picked) ? "未拣货" : "已拣货"
            }).OrderBy(n => n.STATUS).ThenBy(n => n.LPN_ID).ToList().ToList<object>();
        }
        //复核验证
        public void ReviewCheckOrder(string orderId)
        {
            var order = _repo.GetByID<shipping_order>(orderId);
            if (order == null) throw new BusinessException(String.Format(C.R(@""), orderId));
            // An order in any of these statuses cannot be reviewed, so only statuses outside this
            // list get past this check.
            if (new List<int>() { OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.Shipped, CommonStatus.Cancelled, CommonStatus.Closed }.Contains(order.ORDER_STATUS_SC))
                throw new BusinessException(String.Format(C.R(@""), orderId));
            // At least one line must be picked but not loaded; because the test is "Y" != IS_LOAD,
            // a null IS_LOAD counts as not loaded.
            if (!_repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && n.ORDER_STATUS_SC == OrderStatus.Picked && "Y" != n.IS_LOAD, false).Any())
                throw new BusinessException(String.Format(C.R(@""), orderId));
        }
        //获取订单对应的客户ID
        public string GetCustomerIdByOrderId(string orderId)
        {
            // The trade-partner row is fetched by the order id as its key; when there is no row,
            // null is returned instead of throwing.
            return _repo.GetByID<shipping_trade_partner>(orderId)?.CUSTOMER_ID;
        }
        //检查订单客户是否变化
        private void CheckCustomerIsDiff(List<string> orderIds)
        {
            var customerIds = _repo.GetQueryableByQuery<shipping_trade_partner>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false)
                .Select(n => n.CUSTOMER_ID).Distinct().ToList();
            // Orders from more than one customer are rejected, and the message lists every
            // customer id found.
            if (customerIds.Count > 1) throw new BusinessException(string.Format(C.R(@""), String.Join(",", customerIds)));
            // Callers need at least one matching partner row, since First on an empty list throws;
            // this sets _customerId for SetCustomer.
            _customerId = customerIds.First();
        }
        private void SetCustomer()
        {
            // Reads _customerId, so CheckCustomerIsDiff must run first; _customer stays null when
            // no customer has that id.
            _customer = _repo.GetByID<customer>(_customerId);
        }
        private void CheckExistCustomer()
        {
            if (_customer == null)
                throw new BusinessException(String.Format(C.R(@""), _customerId));
        }
        private void CheckContainerType(string containerType)
        {
            // A container type is valid only if it exists as a sys code of type ContainersType.
            if (!_repo.GetQueryableByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == @"ContainersType" && n.SYS_CODE == containerType, false).Any())
                throw new BusinessException(C.R(@"SHIPPING_CONTAINER_TYPE") + String.Format(C.R(@""), containerType));
        }
        //获取箱单号信息  通过拣货明细中的LPN获取箱单号
        public List<object> GetShippingContainerInfoByLpn(string orderId, string lpn)
        {
            var exp = new DefaultLambdaExpression<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && "Y" == n.IS_LOAD);
            // With no lpn, every loaded pick of the order is used; otherwise a TO_LPN_ID condition
            // on lpn is added.
            if (!String.IsNullOrEmpty(lpn)) exp.Append(@"TO_LPN_ID", lpn);
            var pos = _repo.GetQueryableByQuery<shipping_pick_detail>(exp.GetExpression(), false).Select(n => new { n.PICK_ID, n.LPN_ID }).ToList();
            var pickIds = pos.Select(s => s.PICK_ID).ToList();
            var shippingContainerIds = _repo
                .GetQueryableByQuery<shipping_container_detail>(n => pickIds.Contains(n.PICK_ID), false).Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
            var exp1 = new DefaultLambdaExpression<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID));
            var lpns = pos.Where(w => !w.LPN_ID.CheckIsNull()).Select(s => s.LPN_ID).Distinct().ToList();
            // Containers are limited to those linked to the picks and whose LPN_NO is one of the
            // picks' LPN_IDs; LPN_IDs for which CheckIsNull is true are dropped first.
            exp1.Contains("LPN_NO", lpns);
            // All details of the found containers are reloaded, not just the scanned picks, so the
            // case count covers each container's full contents.
            var list21 = _repo.GetQueryableByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), false).Select(s => new { s.SHIPPING_CONTAINER_ID, s.PICK_ID }).ToList();
            var allPickIds = list21.Select(s => s.PICK_ID).Distinct().ToList();
            var dataPoss = _repo.GetQueryableByQuery<shipping_pick_detail>(q => allPickIds.Contains(q.PICK_ID), false).Select(s => new { s.PICK_ID, s.CASE_ID }).ToList();
            // Counts, per container, the pick rows with a non-empty CASE_ID. For example,
            // container C1 holding P1 (CASE_ID "X") and P2 (empty) maps to 1.
            var containerCaseDic = list21.GroupBy(g => g.SHIPPING_CONTAINER_ID).ToDictionary(k => k.Key, v => dataPoss.Where(w => !String.IsNullOrEmpty(w.CASE_ID)).Where(w => v.Select(s => s.PICK_ID).Contains(w.PICK_ID)).Count());
            var shippingContainerList = _repo.GetQueryableByQuery<shipping_container>(exp1.GetExpression(), false).Select(n => new { n.SHIPPING_CONTAINER_ID, n.LPN_NO }).ToList();
            return shippingContainerList.Select(s => new
            {
                s.SHIPPING_CONTAINER_ID,
                LPN_NO = s.LPN_NO,
                ORDER_ID = orderId,
                shippingType = containerCaseDic.ContainsKey(s.SHIPPING_CONTAINER_ID) ? containerCaseDic[s.SHIPPING_CONTAINER_ID] : 0
            }).ToList<object>();
        }
        //获取箱单信息 验证扫描的case是否与拣货明细一致
        public List<object> GetShippingContainerInfoByCaseId(string orderId, string caseId)
        {
            var exp = new DefaultLambdaExpression<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && "Y" == n.IS_LOAD);
            // Unlike the LPN lookup, the TO_CASE_ID condition is always added, even when caseId is
            // null or empty.
            exp.Append(@"TO_CASE_ID", caseId);
            List<string> pickIds = _repo.GetQueryableByQuery<shipping_pick_detail>(exp.GetExpression(), false).Select(n => n.PICK_ID).ToList();
            var shippingContainerIds = _repo.GetQueryableByQuery<shipping_container_detail>(n => pickIds.Contains(n.PICK_ID), false)
                .Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
            //获取容器对应的箱子数量统计信息
            var list21 = _repo.GetQueryableByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), false).Select(s => new { s.SHIPPING_CONTAINER_ID, s.PICK_ID }).ToList();
            var allPickIds = list21.Select(s => s.PICK_ID).Distinct().ToList();
            var datas = _repo.GetQueryableByQuery<shipping_pick_detail>(q => allPickIds.Contains(q.PICK_ID), false).Select(s => new { s.PICK_ID, s.CASE_ID }).ToList();
            var containerCaseDic = list21.GroupBy(g => g.SHIPPING_CONTAINER_ID).ToDictionary(k => k.Key, v => datas.Where(w => !String.IsNullOrEmpty(w.CASE_ID)).Where(w => v.Select(s => s.PICK_ID).Contains(w.PICK_ID)).Count());
            // Returns the whole container entity under s, together with the scanned case and order
            // id.
            return _repo.GetByQuery<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), true).Select(s => new
            {
                s,
                TO_CASE_ID = caseId,
                ORDER_ID = orderId,
                shippingType = containerCaseDic.ContainsKey(s.SHIPPING_CONTAINER_ID) ? containerCaseDic[s.SHIPPING_CONTAINER_ID] : 0
            }).ToList<object>();
        }
        public List<ReceiptDetailEditDTO> CheckScanResult(string receiveType, string lpnId, string caseId, string receiptId)
        {
            var res = new List<ReceiptDetailEditDTO>();
            // Mode names match case-sensitively; "case" and "lpn_case" share the case-mode check,
            // and any other value throws.
            switch (receiveType)
            {
                case "lpn":
                    res = CheckByLpnMode(lpnId, receiptId);
                    break;
                case "case":
                case "lpn_case":
                    res = CheckByCaseMode(caseId, receiptId);
                    break;
                default:
                    throw new BusinessException(C.R("收货模式错误!"));
            }
            return res;
        }

        //检查LPN是否存在
        public string CheckLpn(string lpnId)
        {
            // The LPN must exist only when setting SYS-lorrovex-10002 is on; when it is off, any
            // lpnId passes.
            var IsScanCaseSetting = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-lorrovex-10002", null, false);
            if (IsScanCaseSetting && _repo.GetByID<lpn>(lpnId) is null)
                throw new BusinessException(String.Format(C.R(@""), lpnId));
            // Every path that doesn't throw returns String.Empty, so callers learn the result only
            // from whether an exception is raised.
            return String.Empty;

        }
    }
}
