/*
 * Looks up outbound pick details and running shipping orders through paged repository searches,
 * and validates pallets for BOM receiving. Both search methods first normalise the search with
 * ProcessSearch. When _isCheckArea is set, they add area and licence conditions, then page a view
 * and enrich the rows with vendor descriptions or system code texts. The BOM path starts from an
 * LPN: GetBomReceiptLpnDetailList loads the pallet's unreceived lines, CheckBomSkuUdf picks the
 * main-part SKU, and BomReceivingCheck returns the receipt view row for that SKU's line. The BOM
 * lookups and the component check throw localized exceptions when data is missing.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Pmd;
using SCM.WMS7.DTO.Query.QCConfigure;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出货挑单及预上架任务工作量查看
    /// </summary>
    public partial class LFService : BaseService, ILFService
    {
        /// <summary>
        /// 获取待出货的挑单明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<object> SearchShippingPickDetail(SearchParameters search, List<string> groupFields)
        {
            // A null search is replaced by an empty one, so every later step can add conditions to
            // it.
            ProcessSearch(search ??= new SearchParameters());
            if (_isCheckArea)
            {
                CommonMethod.SearchAddAuthAreaOrLoc<v_shipping_pick_list>(search, _wh);
                UserLisenceMethod.UserLisenceSearch<v_shipping_pick_list>("PK", search, _wh);
            }
            var list = new List<ShippingPickDetailQueryDTO>();
            var resultList = _repo.GetByPage<v_shipping_pick_list>(search, "").ToList();

            // An empty page returns early and skips the vendor lookup.
            if (!resultList.Any())
            {
                return new List<object>();
            }
            // Distinct vendor IDs let one repository call fetch every vendor needed for the page.
            var vendorIDs = resultList.Select(n => n.VENDOR_ID).Distinct().ToList();
            var vendors = _repo.GetByIDs<vendor>(n => n.VENDOR_ID, vendorIDs);
            if (groupFields != null && groupFields.Any())
            {
                // The detail columns not chosen as group keys become the excluded fields. For
                // example, grouping by SKU_ID and LOC leaves 11 of these 13 columns excluded.
                var exceptFields = new List<string> { "SKU_ID", "SKU_NAME", "LOC", "UOM_ID", "UOM_NAME", "PACK_ID", "PACK_QTY", "LOT", "KEY_LOT", "LPN_ID", "CASE_ID", "VENDOR_ID", "VENDOR_NAME" }.Except(groupFields).ToList();
                // The five quantity columns are passed separately from the key and excluded
                // columns.
                var multiGroup = new DynamicMultiGroup<v_shipping_pick_list, ShippingPickDetailQueryDTO>(groupFields, exceptFields, new List<string> { "ORDER_QTY", "ALLOCATED_QTY", "PICKED_QTY", "SHIPPED_QTY", "REVIEWED_QTY" });
                list = multiGroup.GroupTo(resultList);
            }
            else
            {
                // Without group fields, each view row is copied one to one into its own DTO.
                ShippingPickDetailQueryDTO pickDetail = null;
                foreach (var item in resultList)
                {
                    pickDetail = new ShippingPickDetailQueryDTO();
                    pickDetail.Extend(item, "");
                    list.Add(pickDetail);
                }
            }
            // Each row is wrapped with its vendor description, which is null when no vendor with
            // that ID was found.
            return list.Select(n => new { data = n, VENDOR_DESCRIPTION = vendors.FirstOrDefault(v => v.VENDOR_ID == n.VENDOR_ID)?.VENDOR_DESCRIPTION }).ToList<object>();
        }
        /// <summary>
        /// 获取正在执行的波次及关联的出货单
        /// </summary>
        /// <param name="search">查询条件</param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> SearchShippingOrders(SearchParameters search)
        {
            var dto = new List<ShippingOrderQueryDTO>();
            ProcessSearch(search ??= new SearchParameters());
            // A separate unpaged search (page size 9999) collects the order IDs that have stockup
            // details, so the caller's paging applies only to the final order list.
            var shippingOrderSearch = new SearchParameters();
            shippingOrderSearch.PageInfo.PageSize = 9999;
            if (_isCheckArea)
            {
                CommonMethod.SearchAddAuthAreaOrLoc<shipping_stockup_detail>(shippingOrderSearch, _wh);
                UserLisenceMethod.UserLisenceSearch<shipping_stockup_detail>("PK", shippingOrderSearch, _wh);
            }
            var fields = new List<string> { "EXTERNAL_ORDER_ID", "SHIPPING_ORDER_ID" };
            // When the caller filters by external or shipping order ID, those filters are first
            // resolved to shipping order IDs through v_shipping_list.
            if (search.QueryModel.Items.Any(n => fields.Contains(n.Field)))
            {
                var orderIDs = _unitofWork.DataContext.v_shipping_list.AsQueryable().Where(search.QueryModel).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToArray();
                // No matching orders means no result, so the stockup query is skipped.
                if (!orderIDs.Any())
                {
                    return dto;
                }
                shippingOrderSearch.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.IN, orderIDs));
            }
            // Only orders that have stockup detail rows, within any authorized area, are kept.
            var detailIDs = _unitofWork.DataContext.shipping_stockup_detail.AsNoTracking().AsQueryable().Where(shippingOrderSearch.QueryModel).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToArray();
            if (!detailIDs.Any())
            {
                return dto;
            }
            // Adding this IN condition to the caller's search makes the paged view query return
            // only orders that have stockup details.
            search.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.IN, detailIDs));
            var resultList = _repo.GetByPage<v_shipping_list>(search, "").ToList();
            WmsAutoMapper.Mapper.Map(resultList, dto);
            var types = new[] { "ShippingOrderType", "OrderStatus" };
            // One query loads both code types, which are then split into two lookups.
            List<sys_code_detail> sysCodes = _repo.GetByQuery<sys_code_detail>(n => types.Contains(n.SYS_CODE_TYPE), true, true);
            // ToDictionary throws if a code type contains the same SYS_CODE twice.
            var statusDic = sysCodes.Where(n => n.SYS_CODE_TYPE == "OrderStatus").ToDictionary(n => n.SYS_CODE, n => n.SYS_CODE_DESCR_CH);
            var orderTypeDic = sysCodes.Where(n => n.SYS_CODE_TYPE == "ShippingOrderType").ToDictionary(n => n.SYS_CODE, n => n.SYS_CODE_DESCR_CH);
            dto.ForEach(n =>
            {
                // A status without a description falls back to its raw code. For example, a status
                // of 40 with no entry is shown as "40".
                n.ORDER_STATUS_DESC = statusDic.ContainsKey(n.ORDER_STATUS_SC.ToString()) ? statusDic[n.ORDER_STATUS_SC.ToString()] : n.ORDER_STATUS_SC.ToString();
                n.ORDER_TYPE_DESC = orderTypeDic.ContainsKey(n.ORDER_TYPE_SC) ? orderTypeDic[n.ORDER_TYPE_SC] : n.ORDER_TYPE_SC;
            });
            return dto;
        }

        /// <summary>
        /// Validates the pallet and resolves the main-part SKU, then returns the receipt view row
        /// for that SKU's pallet line.
        /// </summary>
        public object BomReceivingCheck(ReceiptDetailLpnEditDTO lpnEditDTO)
        {

            //检查组装件返回最终的BomSkuID
            var rdls = GetBomReceiptLpnDetailList(lpnEditDTO.LPN_ID);
            var skuID = CheckBomSkuUdf(rdls);
            var list = GetReceiptDetailDTOList(rdls);
            // The main-part SKU comes from the pallet's own SKUs, so a matching pallet line
            // exists. The result is null if that line has no view row.
            return GetKeyBomInfo(rdls.FirstOrDefault(d => d.SKU_ID == skuID), list);

        }
        /// <summary>
        /// The receipt detail row (view) of the key BOM pallet line.
        /// </summary>
        private VReceiptDetailListQueryDTO GetKeyBomInfo(receipt_detail_lpn keyBom, List<VReceiptDetailListQueryDTO> details)
        {
            // The view row and the pallet line are matched on both receipt ID and line ID.
            return details.FirstOrDefault(d => d.RECEIPT_ID == keyBom.RECEIPT_ID && d.LINE_ID == keyBom.RECEIPT_LINE_ID);
        }
        private List<VReceiptDetailListQueryDTO> GetReceiptDetailDTOList(List<receipt_detail_lpn> rdls)
        {
            var receiptIDs = rdls.Select(d => d.RECEIPT_ID);
            var lineIDs = rdls.Select(d => d.RECEIPT_LINE_ID);
            // Filtering on receipt IDs and line IDs separately can also match cross pairs. For
            // example, pallet lines A/1 and B/2 would also fetch A/2, so the rows are re-paired
            // below.
            List<v_receipt_detail_list> receiptDetails = _repo.GetByQuery<v_receipt_detail_list>(d => receiptIDs.Contains(d.RECEIPT_ID) && lineIDs.Contains(d.LINE_ID), true);
            List<v_receipt_detail_list> lists = new List<v_receipt_detail_list>();
            rdls.ForEach(d =>
            {
                // Exact pairing keeps the pallet lines' order and drops lines that have no view
                // row.
                v_receipt_detail_list? detail = receiptDetails.FirstOrDefault(dt => dt.RECEIPT_ID == d.RECEIPT_ID && dt.LINE_ID == d.RECEIPT_LINE_ID);
                if (detail != null) lists.Add(detail);
            });
            return WmsAutoMapper.Mapper.Map<List<v_receipt_detail_list
                >, List<VReceiptDetailListQueryDTO>>(lists);
        }
        private List<receipt_detail> GetReceiptDetailList(List<receipt_detail_lpn> rdls)
        {
            var receiptIDs = rdls.Select(d => d.RECEIPT_ID);
            var lineIDs = rdls.Select(d => d.RECEIPT_LINE_ID);
            // Works like the view version, but reads the receipt_detail table and returns entities
            // that are not mapped.
            List<receipt_detail> receiptDetails = _repo.GetByQuery<receipt_detail>(d => receiptIDs.Contains(d.RECEIPT_ID) && lineIDs.Contains(d.LINE_ID), true);
            List<receipt_detail> lists = new List<receipt_detail>();
            rdls.ForEach(d =>
            {
                receipt_detail? detail = receiptDetails.FirstOrDefault(dt => dt.RECEIPT_ID == d.RECEIPT_ID && dt.LINE_ID == d.RECEIPT_LINE_ID);
                if (detail != null) lists.Add(detail);
            });
            return lists;
        }
        /// <summary>
        /// 根据组装件LPN查出收货明细
        /// </summary>
        /// <param name="Lpn">组装件LPN</param>
        /// <returns></returns>
        public List<receipt_detail_lpn> GetBomReceiptLpnDetailList(string Lpn)
        {
            List<receipt_detail_lpn> rdls = _repo.GetByQuery<receipt_detail_lpn>(d => d.LPN_ID == Lpn, true);
            // A pallet with no receipt lines cannot be received.
            if (rdls == null || rdls.Count == 0) throw new Exception(C.R("该托盘暂无收货任务！"));
            List<receipt_detail_lpn> rdlsReceived = rdls.FindAll(d => d.IS_RECEIVED == "Y");
            // One received line is enough to reject the whole pallet.
            if (rdlsReceived != null && rdlsReceived.Count > 0) throw new Exception(C.R("该托盘已有收货完成的记录！"));
            return rdls;
        }
        /// <summary>
        /// 检查组装件表的配置，并返回主件的SKUID;
        /// </summary>
        /// <param name="rdls"></param>
        /// <returns></returns>
        public string CheckBomSkuUdf(List<receipt_detail_lpn> rdls)
        {
            var skuListID = rdls.Select(d => d.SKU_ID).Distinct().ToList();
            // Only SKUs whose SKU_UDF1 marks them as the main part qualify.
            List<sku_udf> skuUdf = _repo.GetByQuery<sku_udf>(d => skuListID.Contains(d.SKU_ID) && d.SKU_UDF1 == "主件");
            if (skuUdf == null || skuUdf.Count == 0) throw new Exception(C.R("该托盘暂无待收货组装件！"));
            // If several pallet SKUs qualify, the first one the query returns is used.
            return skuUdf.First().SKU_ID;
        }
        public bom GetBom(string skuID)
        {
            // Only the first BOM found for the SKU is returned.
            List<bom> bom = _repo.GetByQuery<bom>(d => d.SKU_ID == skuID);
            if (bom == null || bom.Count == 0) throw new Exception(C.R($"组装件{skuID}不存在！"));
            return bom.First();
        }
        public List<bom_detail> GetBomDetailList(string bomSkuID)
        {
            // BOM_ID is compared with the value passed in, which the parameter name describes as a
            // SKU ID.
            List<bom_detail> boms = _repo.GetByQuery<bom_detail>(d => d.BOM_ID == bomSkuID);
            if (boms == null || boms.Count == 0) throw new Exception(C.R($"组装件{bomSkuID}没有子件明细！"));
            return boms;
        }
        public void CheckChildBomDeatil(List<receipt_detail_lpn> childLpnBoms, List<bom_detail> childBom)
        {
            // An empty set of pallet lines rejects receiving before any component is checked.
            if (childLpnBoms == null || childLpnBoms.Count == 0) throw new Exception(C.R($"未匹配对应组装件，不允许收货！"));
            childBom.ForEach(cB =>
            {
                // Each BOM component needs at least one pallet line with its SKU. Quantities are
                // not compared, and extra pallet SKUs are not rejected.
                var rdls = childLpnBoms.FindAll(d => d.SKU_ID == cB.COMPONENT_SKU_ID);
                if (rdls == null || rdls.Count == 0) throw new Exception(C.R($"子件{cB.COMPONENT_SKU_ID}没有可收货的记录，不允许收货！"));
            });
        }

    }
}
