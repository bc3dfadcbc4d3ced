/*
 * Turns selected WMS order types into material-cost records and flags the source detail lines,
 * upserts a single cost record by ID, and parses a box code into its ID, cxCode, gcCode and
 * production time. SaveSkuMaterialCostCreate gathers candidate cost rows per order-type family
 * through ReceiptCost, ShippingCost and AdjCost, then inserts and flags everything before one
 * Commit. GetGCInfo and GetCurrenOwner keep per-instance caches in _whConfigList and _ownerList,
 * so lookups reuse earlier results for as long as the service object lives.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extentions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Security.Middleware;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.QueryModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Dtos;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Infra.Client.ThirdPartyApi;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Proxy.ThirdParty.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 应联耀能服务
    /// </summary>
    public partial class DALBEDEXService : BaseService, IYLYNService,IAppService
    {

        /// <summary>
        /// 保存物料成本
        /// </summary>
        /// <param name="data"></param>
        public string SaveSkuMaterialCostCreate(SCM.WMS7.DTO.Edit.SkuMaterialCostCreateDTO data)
        {
            string result = "";
            var whconfigInfo = _unity.Resolve<WHConfigQueryDTO>();

            IWmsWorkContext unityContext = Tools.UnityTool.GetUnityContainer();
            var userInfo = UserContext.GetLoginUser();
            // ORDRE_TYPE is a comma-separated list of entries, and each entry must hold at least
            // three '|' parts, e.g. "ReceiptType|A|B,Adj|C|D" yields two entries, one for
            // ReceiptType and one for Adj.
            List<string> orderTypeList = data.ORDRE_TYPE.Split(',').ToList();
            if (orderTypeList.Count() == 0)
            {
                throw new BusinessException(C.R("请选择订单类型"));
            }
            List<YN_ORDER_TYPE> orderInfo = new List<YN_ORDER_TYPE>();
            try
            {
                //遍历选择的订单类型
                foreach (var item in orderTypeList)
                {
                    // Parts are taken by position as system type, order type and SC code; an entry
                    // with fewer than three parts throws inside the try and is logged and
                    // rethrown.
                    List<string> orderOne = item.Split('|').ToList();
                    orderInfo.Add(new YN_ORDER_TYPE()
                    {
                        ORDER_TYPE_SYS = orderOne[0],
                        ORDER_TYPE = orderOne[1],
                        ORDER_TYPE_SC = orderOne[2]
                    });
                }

                decimal AllSkuCarryUnitPriceYN = 0; //所有商品携带单价应联耀能
                // The unit price setting stays 0 when the setting is absent, null or not a valid
                // decimal, because TryParse writes 0 on failure; the value is handed unchanged to
                // each cost builder.
                var senttingInfo = CacheMethod.GetSysSetting("AllSkuCarryUnitPriceYN", unityContext);
                if (senttingInfo != null && senttingInfo.VALUE != null)
                {
                    decimal.TryParse(senttingInfo.VALUE, out AllSkuCarryUnitPriceYN);
                }

                //按照单据类型分组
                var yn_order_type_list = orderInfo.GroupBy(d => d.ORDER_TYPE_SYS).ToArray();
                List<SkuMaterialCostEditDTO> list = new List<SkuMaterialCostEditDTO>();
                foreach (var orderTypeItem in yn_order_type_list)
                {
                    if (orderTypeItem.FirstOrDefault().ORDER_TYPE_SYS == "ReceiptType")
                    {
                        var receipt = ReceiptCost(orderTypeItem.Where(a => a.ORDER_TYPE_SYS == "ReceiptType").ToList(), data, AllSkuCarryUnitPriceYN);
                        if (receipt.Any())
                        {
                            list.AddRange(receipt);
                        }
                    }
                    if (orderTypeItem.FirstOrDefault().ORDER_TYPE_SYS == "ShippingOrderType")
                    {
                        var shipping = ShippingCost(orderTypeItem.Where(a => a.ORDER_TYPE_SYS == "ShippingOrderType").ToList(), data, AllSkuCarryUnitPriceYN);
                        if (shipping.Any())
                        {
                            list.AddRange(shipping);
                        }
                    }
                    if (orderTypeItem.FirstOrDefault().ORDER_TYPE_SYS == "Adj")
                    {
                        var adj = AdjCost(orderTypeItem.Where(a => a.ORDER_TYPE_SYS == "Adj").ToList(), data, AllSkuCarryUnitPriceYN);
                        if (adj.Any())
                        {
                            list.AddRange(adj);
                        }
                    }
                }
                // Returning here skips the Commit, so nothing is saved when no builder produced a
                // row, and the caller sees a non-empty message instead of the empty success
                // string.
                if (list.Count == 0)
                {
                    result = "未获取到满足条件的明细";
                    return result;
                }


                //入库单key
                var receiptDetailKeys = list.Where(s => s.ORDRE_TYPE_SYS == "ReceiptType").Select(a => a.WMS_ORDER_ID).ToList();
                // Detail rows for each family are loaded once by order ID, and the loop below then
                // picks the matching line by order ID plus line ID in memory.
                var receiptDetailList = _repo.GetByQuery<receipt_detail_udf>(a => receiptDetailKeys.Contains(a.RECEIPT_ID));
                //出库单key
                var shippingDetailKeys = list.Where(s => s.ORDRE_TYPE_SYS == "ShippingOrderType").Select(a => a.WMS_ORDER_ID).ToList();
                var shippingDetailList = _repo.GetByQuery<shipping_detail_udf>(a => shippingDetailKeys.Contains(a.SHIPPING_ORDER_ID));
                //调整单key
                var invAdjDetailKeys = list.Where(s => s.ORDRE_TYPE_SYS == "Adj").Select(a => a.WMS_ORDER_ID).ToList();
                var invAdjDetailList = _repo.GetByQuery<inv_adj_detail>(a => invAdjDetailKeys.Contains(a.ADJ_ID));

                foreach (var skuMaterialCost in list)
                {
                    //插入sku_material_cost单
                    var insertMCInfo = AutoMapperTool.Map<SkuMaterialCostEditDTO, sku_material_cost>(skuMaterialCost);
                    // Each inserted cost record gets a fresh GUID and starts in status "10",
                    // whatever ID or status the mapped row carried.
                    insertMCInfo.ID = Guid.NewGuid().ToString();
                    insertMCInfo.COST_STATUS = "10";
                    insertMCInfo.UPDATED_DATE = DateTime.Now;
                    insertMCInfo.UPDATED_BY = userInfo.UserName;
                    insertMCInfo.CREATED_BY = userInfo.UserName;
                    insertMCInfo.CREATED_DATE = DateTime.Now;
                    _repo.Insert<sku_material_cost>(insertMCInfo);

                    //0.入库单
                    if (skuMaterialCost.ORDRE_TYPE_SYS == "ReceiptType")
                    {
                        var receiptInfo = receiptDetailList.Where(a => a.RECEIPT_ID == skuMaterialCost.WMS_ORDER_ID && a.LINE_ID == skuMaterialCost.WMS_LINE_ID).FirstOrDefault();
                        // Setting this flag to "Y" marks the receipt line as having a cost record;
                        // shipping lines use SOD_UDF12 and adjustment lines use ADJ_DETAIL_UDF9
                        // for the same purpose.
                        receiptInfo.RD_UDF12 = "Y";
                        _repo.Update<receipt_detail_udf>(receiptInfo);
                    }
                    //1.出库单
                    if (skuMaterialCost.ORDRE_TYPE_SYS == "ShippingOrderType")
                    {
                        var shippingInfo = shippingDetailList.Where(a => a.SHIPPING_ORDER_ID == skuMaterialCost.WMS_ORDER_ID && a.LINE_ID == skuMaterialCost.WMS_LINE_ID).FirstOrDefault();
                        shippingInfo.SOD_UDF12 = "Y";
                        _repo.Update<shipping_detail_udf>(shippingInfo);
                    }
                    //2.调整单
                    if (skuMaterialCost.ORDRE_TYPE_SYS == "Adj")
                    {
                        var adjInfo = invAdjDetailList.Where(a => a.ADJ_ID == skuMaterialCost.WMS_ORDER_ID && a.LINE_ID == skuMaterialCost.WMS_LINE_ID).FirstOrDefault();
                        adjInfo.ADJ_DETAIL_UDF9 = "Y";
                        _repo.Update<inv_adj_detail>(adjInfo);
                    }
                }


                // All inserts and flag updates from the loop are committed together in this single
                // call.
                _unitofWork.Commit();
                return result;
            }
            catch (Exception ex)
            {
                // Any failure is logged before being rethrown, so the caller still receives the
                // exception.
                LogEx.LogError(ex);
                throw ex;
            }
        }


        /// <summary>
        /// 保存物料成本
        /// </summary>
        /// <param name="data"></param>
        public string SaveSkuMaterialCost(SCM.WMS7.DTO.Edit.SkuMaterialCostEditDTO data)
        {
            var userInfo = UserContext.GetLoginUser();
            // The record is found by ID; a match is updated in place, and otherwise a new record
            // is inserted.
            var thisData = _repo.GetByQuery<sku_material_cost>(a => a.ID == data.ID).FirstOrDefault();
            if (thisData != null)
            {
                var id = thisData.ID;
                // Mapping onto the loaded entity overwrites its fields from the DTO; the stored ID
                // is put back afterwards and the updater and time are stamped.
                var UpdatInfo = AutoMapperTool.Map<SCM.WMS7.DTO.Edit.SkuMaterialCostEditDTO, sku_material_cost>(data, thisData);
                UpdatInfo.UPDATED_DATE = DateTime.Now;
                UpdatInfo.ID = id;
                UpdatInfo.UPDATED_BY = userInfo.UserName;
                _repo.Update<sku_material_cost>(UpdatInfo);
            }
            else
            {
                var InsertInfo = AutoMapperTool.Map<SCM.WMS7.DTO.Edit.SkuMaterialCostEditDTO, sku_material_cost>(data);
                // The insert path ignores data.ID and assigns a new GUID with status "10", so a
                // second save of the same DTO inserts another record unless the caller passes the
                // new ID.
                InsertInfo.ID = Guid.NewGuid().ToString();
                InsertInfo.COST_STATUS = "10";
                InsertInfo.UPDATED_DATE = DateTime.Now;
                InsertInfo.UPDATED_BY = userInfo.UserName;
                InsertInfo.CREATED_BY = userInfo.UserName;
                InsertInfo.CREATED_DATE = DateTime.Now;
                _repo.Insert<sku_material_cost>(InsertInfo);
            }

            _unitofWork.Commit();
            return "";
        }

        private WHConfigListQueryDTO GetGCInfo(string gcCode)
        {
            // Lookup key is WHCONFIGLIST_UDF2; a null cache counts as a miss through the
            // null-conditional.
            var result = _whConfigList?.FirstOrDefault(d => d.WHCONFIGLIST_UDF2 == gcCode);
            if (result == null)
            {
                List<WHConfigListQueryDTO> whInfos = new List<WHConfigListQueryDTO>();
                var searchParameters = new SearchParameters();
                // Page size 99999 is used so one call returns all active warehouse configs, whose
                // WhConfigList entries are flattened into one list.
                searchParameters.PageInfo = new PageInfo { PageSize = 99999 };
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "IS_ACTIVE", Method = QueryMethod.EQ, Value = "Y" });
                var wsResult = SCMRoleManageClinet.GetInstance().GetWHConfigData(searchParameters);
                if (wsResult != null && wsResult.Count > 0)
                {
                    wsResult.ForEach(d =>
                    {
                        if (d != null && d.WhConfigList!=null && d.WhConfigList.Count>0)
                        {
                            whInfos.AddRange(d.WhConfigList);
                        }
                    });
                    // The cache is replaced only when the service returns data; if it returns null
                    // or nothing, the old cache is kept and the method returns null, and the next
                    // miss queries again.
                    _whConfigList = whInfos;
                    return _whConfigList?.FirstOrDefault(d => d.WHCONFIGLIST_UDF2 == gcCode);
                }
            }
            return result;
        }

        /// <summary>
        /// 已读取的仓库配置与货主 (cached for the life of the service)
        /// </summary>
        private List<WHConfigListQueryDTO> _whConfigList;
        /// <summary>
        /// Owners found by GetCurrenOwner, created on first use.
        /// </summary>
        private List<owner> _ownerList;

        private owner GetCurrenOwner(string ownerID)
        {

            // A miss queries the database and caches the result only when it is found, so a
            // repeated unknown ID is queried again each time.
            var result = _ownerList?.FirstOrDefault(d => d.OWNER_ID == ownerID);
            if (result == null)
            {
                // The list is created before the query so a found owner can be appended.
                if (_ownerList == null)
                {
                    _ownerList = new List<owner>();
                }
                var data = _repo.Get<owner>(d => d.OWNER_ID == ownerID);
                if (data != null)
                {
                    _ownerList.Add(data);
                }
                return data;
            }
            return result;
        }

        /// <summary>
        /// 获取箱码解析信息
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public object GetBoxNoCodeParsing(string Code)
        {
            try
            {
                // At least 19 characters are required before any splitting or index access.
                if (Code.Length < 19)
                {
                    throw new BusinessException(C.R("箱码格式不正确"));
                }
                // When position 8 is not '|', a separator is inserted there so the first eight
                // characters become the date part, e.g. "20231224101854|A1|B2" becomes
                // "20231224|101854|A1|B2".
                if (Code.Substring(8, 1) != "|")
                {
                    Code = Code.Insert(8, "|");
                }
                // The split must give at least four parts in the order date, time, ID, cxCode;
                // extra parts are ignored.
                var CodeInfoArr = Code.Split('|');
                if (CodeInfoArr.Length < 4)
                {
                    throw new BusinessException(C.R("箱码格式不正确"));
                }
                var id = CodeInfoArr[2]; //ID
                var cxCode = CodeInfoArr[3]; //齿纹码
                var date = CodeInfoArr[0]; //生产日期：2023-12-24
                var daa = CodeInfoArr[1]; //生产时间：10:18:54

                // The gcCode lookup uses the login user's default owner, not an owner taken from
                // the box code.
                string ownerID = CommonMethod.GetDefaultOwnerIdByUser(LoginUser);
                var ownerInfo = _repo.GetByQuery<owner>(d => d.OWNER_ID == ownerID);
                string gcCode = "";
                if (ownerInfo != null && ownerInfo.Count > 0)
                {
                    var current = ownerInfo.FirstOrDefault();
                    //查找对应的国测编码
                    //根据齿纹编码获取国测编码
                    var uin = current.OWNER_UDF1 + current.OWNER_UDF2;
                    // OWNER_UDF1 and OWNER_UDF2 are joined with no separator and then split on
                    // '|', so an entry can span the end of one field and the start of the other.
                    List<string> owenerUDF = new List<string>();
                    if (uin.Contains('|'))
                    {
                        owenerUDF = uin.Split('|').ToList();
                    }
                    else
                    {
                        owenerUDF.Add(uin);
                    }
                    //查询对应的国测编码
                    gcCode = owenerUDF.FindAll(d => d.Contains(cxCode))?.FirstOrDefault();
                    // The first entry containing cxCode is used, and its text after the first '-'
                    // becomes gcCode, e.g. "X-Y" gives "Y"; with no owner gcCode stays "", and
                    // with no matching entry it is null.
                    if (!string.IsNullOrEmpty(gcCode) && gcCode.Contains('-'))
                    {
                        gcCode = gcCode.Split('-')[1];
                    }
                }

                // The date part is read as yyyyMMdd and the time part as HHmmss, so the example
                // above gives "2023-12-24 10:18:54"; shorter parts throw and land in the catch.
                return new { ID = id, cxCode = cxCode, gcCode = gcCode, productionDate = date.Substring(0, 4) + "-" + date.Substring(4, 2) + "-" + date.Substring(6, 2) + " " + daa.Substring(0, 2) + ":" + daa.Substring(2, 2) + ":" + daa.Substring(4, 2) };
            }
            catch (Exception ex)
            {
                // Every exception, including the format checks above and a null Code, is rethrown
                // as a BusinessException whose message is the original message, ':' and the inner
                // exception.
                throw new BusinessException(ex.Message + ":" + ex.InnerException);
            }
        }
    }
}
