/*
 * Builds the stock-up detail rows for a set of shipping orders, combining each stock-up line with
 * its order header, its order line, SKU names, vendor names and a per-package quantity fetched
 * through SCMOMSClient, then sorts the result. The package quantity splits each line's STOCKUP_QTY
 * into whole packs and a remainder, or records a missing-vendor message when no quantity is found.
 * Private checks validate an edited stock-up detail and compare it with its stored row and order
 * line, throwing BusinessException on the first mismatch. The file also writes a SKU match result
 * with raw SQL and checks that an active customer exists.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.Expressions;
using Quantum.FrameWorkCore.Utility.ReferenceEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Enumeration;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
        #region 过账
        /// <summary>
        /// isSearchThroughBag 0 keeps rows whose SSD_UDF7 is blank and whose SSD_UDF9 is not "0"; 1
        /// keeps rows where SSD_UDF7 is "Y" or SSD_UDF9 is "0"; any other value applies no filter.
        /// sortField picks the leading sort key.
        /// </summary>
        public List<BRINEZOStockupDetailDTO> GDGetThroughBagDatas(List<string> orderIds, int isSearchThroughBag, string sortField)
        {
            // These queries block on .Result, so the whole method runs synchronously.
            List<shipping_order> listData = repo.GetByQueryAsync<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).Result;
            List<v_shipping_detail_list> orderDetailDatas = repo.GetByQueryAsync<v_shipping_detail_list>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).Result;
            var query = repo.GetQueryableByQuery<shipping_stockup_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID));
            if (isSearchThroughBag == 0)
            {
                // The explicit null and empty checks on SSD_UDF9 matter because in SQL a NULL
                // compared with "0" is neither equal nor unequal. Without them, rows with a null
                // SSD_UDF9 would drop out.
                query = query.Where(w => (w.SSD_UDF7 == null || w.SSD_UDF7 == "") && (w.SSD_UDF9 == null || w.SSD_UDF9 == "" || w.SSD_UDF9 != "0"));
            }
            else if (isSearchThroughBag == 1)
            {
                query = query.Where(w => w.SSD_UDF7 == "Y" || w.SSD_UDF9 == "0");
            }
            List<shipping_stockup_detail> datas = query.ToList();

            var ownerIds = orderDetailDatas.Select(s => s.OWNER_ID).Distinct().ToList();
            var skuIds = orderDetailDatas.Select(s => s.SKU_ID).Distinct().ToList();
            // Owner and SKU sets are filtered separately, so extra owner/SKU combinations may
            // load. The exact pair is matched per row later.
            var skuDatas = repo.GetByQueryAsync<sku>(q => ownerIds.Contains(q.OWNER_ID) && skuIds.Contains(q.SKU_ID)).Result;

            //调用第三方SCMOMS 获取最小包装量
            var vendorIds = orderDetailDatas.Select(s => s.LOT_ATTR01).Distinct().RemoveNull().ToList();
            var vendorDatas = repo.GetByQueryAsync<vendor>(q => vendorIds.Contains(q.VENDOR_ID)).Result;

            var uomIds = orderDetailDatas.Select(s => s.UOM_ID).Distinct().ToList();
            List<BrinezoVendorSkuLotDTO> vendorSkuDatas = new List<BrinezoVendorSkuLotDTO>();
            // The remote lookup runs only when some order line has a vendor in LOT_ATTR01.
            // Otherwise every row gets a package quantity of 0.
            if (vendorIds != null && vendorIds.Any())
            {
                SearchParameters parameter = new SearchParameters();
                // Only one page of up to 500 records is requested, newest first. When several
                // records match a row, the newest one is used.
                parameter.PageInfo.PageSize = 500;
                parameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "SkuId", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, Value = skuIds.ToArray() });
                parameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "VendorId", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, Value = vendorIds.ToArray() });
                parameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "UomId", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, Value = uomIds.ToArray() });
                parameter.PageInfo.SortField = "CreatedDate DESC";

                // A failed remote call is logged and swallowed. vendorSkuDatas then falls back to
                // an empty list, so every row gets a package quantity of 0 instead of the method
                // failing.
                try
                {
                    LogEx.LogInfo("BrinezoGetVendorSkuLotList-Search:" + Newtonsoft.Json.JsonConvert.SerializeObject(parameter));
                    vendorSkuDatas = SCMOMSClient.GetInstance().BrinezoGetVendorSkuLotList(parameter);
                    LogEx.LogInfo("BrinezoGetVendorSkuLotList-Data:" + Newtonsoft.Json.JsonConvert.SerializeObject(vendorSkuDatas));
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                }
                finally
                {
                    if (vendorSkuDatas == null)
                    {
                        vendorSkuDatas = new List<BrinezoVendorSkuLotDTO>();
                    }
                }
            }

            var list = new List<BRINEZOStockupDetailDTO>();
            foreach (var item in datas.GroupBy(g => g.SHIPPING_ORDER_ID))
            {
                var orderData = listData.First(f => f.SHIPPING_ORDER_ID == item.Key);
                list.AddRange(item.Select(s =>
                {
                    // First throws if a stock-up row has no order line with the same order and
                    // line id.
                    var orderDetail = orderDetailDatas.First(f1 => f1.SHIPPING_ORDER_ID == s.SHIPPING_ORDER_ID && f1.LINE_ID == s.ORDER_LINE_ID);
                    //一包装达量
                    var inPackQty = vendorSkuDatas.FirstOrDefault(f => f.VendorId == orderDetail.LOT_ATTR01 && f.SkuId == orderDetail.SKU_ID && f.UomId == orderDetail.UOM_ID)?.InPackQty ?? 0;

                    var skuData = skuDatas.FirstOrDefault(f => f.OWNER_ID == s.OWNER_ID && f.SKU_ID == s.SKU_ID);
                    var nowData = new BRINEZOStockupDetailDTO();
                    nowData.Extend(s);
                    if (string.IsNullOrEmpty(nowData.SKU_NAME))
                        nowData.SKU_NAME = skuData?.SKU_NAME;
                    nowData.SKU_NAME2 = skuData?.SKU_NAME2;
                    // Whole packs are filled only when SSD_UDF8 is blank and a package quantity
                    // exists, and likewise the remainder in SSD_UDF9. For example, STOCKUP_QTY 25
                    // with InPackQty 10 gives SSD_UDF8 "2" and SSD_UDF9 from 25 % 10 = 5. Values
                    // already stored are kept. A null STOCKUP_QTY throws here.
                    nowData.SSD_UDF8 = string.IsNullOrWhiteSpace(s.SSD_UDF8) && inPackQty > 0 ? Math.Floor(s.STOCKUP_QTY.Value / inPackQty).ToString() : s.SSD_UDF8;
                    nowData.SSD_UDF9 = string.IsNullOrWhiteSpace(s.SSD_UDF9) && inPackQty > 0 ? CommonMethod.DecimalToString(s.STOCKUP_QTY.Value % inPackQty) : s.SSD_UDF9;
                    // With no package quantity, SSD_UDF10 holds the missing-field message for
                    // LOT_ATTR01, or an empty string when LOT_ATTR01 is filled. Otherwise the
                    // stored value is kept.
                    nowData.SSD_UDF10 = inPackQty == 0 ? CheckIsNullByField(orderDetail, "LOT_ATTR01") : s.SSD_UDF10;
                    nowData.EXTERNAL_ORDER_ID = orderData.EXTERNAL_ORDER_ID;
                    nowData.PRODUCT_LINE = orderData.PRODUCT_LINE;
                    nowData.PRODUCT_LINEID_TICKET_SEQ_NO = orderData.PRODUCT_LINEID_TICKET_SEQ_NO;
                    nowData.WORK_SHIFT = orderData.WORK_SHIFT;
                    nowData.MIN_PACK_QTY = inPackQty;
                    nowData.LOT_ATTR01 = orderDetail.LOT_ATTR01;
                    nowData.LOT_ATTR02 = orderDetail.LOT_ATTR02;
                    nowData.VENDOR_ID = orderDetail.LOT_ATTR01;
                    nowData.VENDOR_NAME = vendorDatas?.FirstOrDefault(f => f.VENDOR_ID == nowData.VENDOR_ID)?.VENDOR_NAME;
                    return nowData;
                }));
            }

            // Within each leading key, rows are ordered by order id and then location, so an
            // order's lines stay together.
            if (sortField == "PRODUCT_LINE")
            {
                return list.OrderBy(o => o.PRODUCT_LINE).ThenBy(o => o.SHIPPING_ORDER_ID).ThenBy(o => o.LOC).ToList();
            }
            else if (sortField == "PRODUCT_LINEID_TICKET_SEQ_NO")
            {
                return list.OrderBy(o => o.PRODUCT_LINEID_TICKET_SEQ_NO).ThenBy(o => o.SHIPPING_ORDER_ID).ThenBy(o => o.LOC).ToList();
            }
            else
            {
                return list.OrderBy(o => o.SHIPPING_ORDER_ID).ThenBy(o => o.LOC).ToList();
            }
        }

        /// <summary>
        /// Reads each public property of T whose name is in fields, and appends a message for each
        /// one that is null or whitespace. A name with no matching property is silently ignored.
        /// When anything was appended, a fixed prefix is added and the text gets a trailing ";".
        /// When every field has a value, it returns an empty string.
        /// </summary>
        private string CheckIsNullByField<T>(T data, params string[] fields)
        {
            var columnInfos = typeof(T).GetProperties().Where(w => fields.Contains(w.Name)).ToList();
            var strInfo = "";
            foreach (var item in columnInfos)
            {
                if (item.GetValue(data) == null || string.IsNullOrWhiteSpace(item.GetValue(data).ToString()))
                {
                    strInfo += $"{item.Name.R()},{"Outbound_000394".R()};";
                }
            }
            if (!string.IsNullOrEmpty(strInfo))
            {
                strInfo = $"{@"供应商物料批次".R()}{strInfo};";
            }
            return strInfo;
        }

        /// <summary>
        /// Checks the required fields in a fixed order and throws on the first that is blank.
        /// LINE_ID must be greater than zero.
        /// </summary>
        private void CheckThroughBagInfo(ShippingStockupDetailEditDTO data)
        {
            if (string.IsNullOrWhiteSpace(data.SHIPPING_ORDER_ID)) throw new BusinessException($"{"SHIPPING_ORDER_ID".R()},{"IS_NOT_NULL".R()}");
            if (data.LINE_ID <= 0) throw new BusinessException($"{"LINE_ID".R()},{"IS_NOT_NULL".R()}");
            if (string.IsNullOrWhiteSpace(data.LOC)) throw new BusinessException($"{"LOC".R()},{"IS_NOT_NULL".R()}");
            if (string.IsNullOrWhiteSpace(data.LOT_ATTR01)) throw new BusinessException($"{"LOT_ATTR01".R()},{"IS_NOT_NULL".R()}");
            if (string.IsNullOrWhiteSpace(data.SSD_UDF4)) throw new BusinessException($"{"SSD_UDF4".R()},{"IS_NOT_NULL".R()}");
            if (string.IsNullOrWhiteSpace(data.SSD_UDF5)) throw new BusinessException($"{"SSD_UDF5".R()},{"IS_NOT_NULL".R()}");
            if (string.IsNullOrWhiteSpace(data.SSD_UDF6)) throw new BusinessException($"{"SSD_UDF6".R()},{"IS_NOT_NULL".R()}");
            if (string.IsNullOrWhiteSpace(data.SSD_UDF8)) throw new BusinessException($"{"SSD_UDF8".R()},{"IS_NOT_NULL".R()}");
            if (string.IsNullOrWhiteSpace(data.SSD_UDF9)) throw new BusinessException($"{"SSD_UDF9".R()},{"IS_NOT_NULL".R()}");
        }

        /// <summary>
        /// The stored stock-up row must exist. Location, vendor lot attributes and SKU must then
        /// match exactly, using ordinal, case-sensitive string equality, so null and "" count as
        /// different.
        /// </summary>
        private void CheckThroughBagFromData(ShippingStockupDetailEditDTO data, shipping_stockup_detail orgData, v_shipping_detail_list orgDetailData)
        {
            if (orgData == null)
            {
                throw new BusinessException($"{data.SHIPPING_ORDER_ID},{data.LINE_ID},{"Processor_000115".R()}");
            }
            if (data.LOC != orgData.LOC)
            {
                throw new BusinessException($"{"LOC".R()}:{data.LOC},{orgData.LOC},{"Outbound_001098".R()}");
            }
            if (data.LOT_ATTR01 != orgDetailData.LOT_ATTR01)
            {
                throw new BusinessException($"{"LOT_ATTR01".R()}:{data.LOT_ATTR01},{orgDetailData.LOT_ATTR01},{"Outbound_001098".R()}");
            }
            if (data.LOT_ATTR02 != orgDetailData.LOT_ATTR02)
            {
                throw new BusinessException($"{"LOT_ATTR02".R()}:{data.LOT_ATTR02},{orgDetailData.LOT_ATTR02},{"Outbound_001098".R()}");
            }
            if (data.SKU_ID != orgDetailData.SKU_ID)
            {
                throw new BusinessException($"{"SKU_ID".R()}:{data.SKU_ID},{orgDetailData.SKU_ID},{"Outbound_001098".R()}");
            }
        }
        #endregion

        /// <summary>
        /// ExecuteSqlRaw turns the {0}..{5} placeholders into database parameters, so the values
        /// are not spliced into the SQL text. MATCH_ID is a new GUID on each call, so saving the
        /// same match twice inserts two rows. CREATED_DATE comes from the database clock through
        /// NOW().
        /// </summary>
        public void SaveMaterialMatchResult(MaterialMatchResultDTO dto)
        {
            string insertSql = @"INSERT INTO TT_SKU_MATCH_RESULT (MATCH_ID,CUSTOMER_ID,INTERNAL_SKU_ID,EXTERNAL_SKU_ID,MATCH_STATUS,CREATED_BY,CREATED_DATE) 
                            VALUES ({0},{1},{2},{3},{4},{5},NOW());";
            unitOfWork.DataContext.Database.ExecuteSqlRaw(insertSql, Common.CommonMethod.GenerateGUID(), dto.CUSTOMER_ID, dto.INTERNAL_SKU_ID,
                dto.EXTERNAL_SKU_ID, dto.MATCH_STATUS, _user.UserID);
        }

        /// <summary>
        /// Only customers with IS_ACTIVE "Y" count. An inactive or unknown id throws a
        /// BusinessException that includes the id.
        /// </summary>
        private void CheckCustomer(string customerId)
        {
            if (!repo.GetQueryableByQuery<customer>(c => c.CUSTOMER_ID == customerId && c.IS_ACTIVE == "Y", false).Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("未查询到客户" + customerId + "的信息");
            }
        }
    }
}
