/*
 * Part of BaseInfoService that deals with inventory lookups: it allocates available stock to
 * shipping detail lines by matching lot attributes, fetches inventory by case or LPN id with
 * optional lot template details, turns a SKU barcode search condition into SKU ids, and runs paged
 * inventory queries in three shapes. GeneralProcessData changes AVAILABLE_QTY on the inventory
 * objects it receives, so stock taken by one detail line is no longer open to later lines. The
 * _isNoConvertValue flag is shared state: SetIsNoConvertValue must be called before
 * GetInventoryListByQuery for the flag to affect that query's output. Services and repositories
 * are resolved from the unity container or from the container built for the warehouse.
 */
#pragma warning disable SA1649
#pragma warning disable SA1200
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using System.Collections;
using AutoMapper;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础表的基础实现
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 广义上的从库存中找料
        /// </summary>
        /// <param name="inventories">正在拣货分配的库存</param>
        /// <param name="details">需要在库存中找料的明细</param>
        /// <param name="qty">总共的数量</param>
        /// <returns>系统确认的选择出库库存库存-找到的数量</returns>
        private Dictionary<v_shipping_detail_list, Dictionary<VInventoryQueryDTO, decimal>> GeneralProcessData(List<VInventoryQueryDTO> inventories, List<v_shipping_detail_list> details, decimal qty)
        {
            // Result keyed by detail line; each value maps the matched inventory rows to the
            // quantity taken from each one.
            Dictionary<v_shipping_detail_list, Dictionary<VInventoryQueryDTO, decimal>> detailInvs = new Dictionary<v_shipping_detail_list, Dictionary<VInventoryQueryDTO, decimal>>();

            // Quantity the current detail line still needs; recomputed for each detail.
            decimal tempToFromQty = default(decimal);
            PropertyInfo[] invCustomProps;
            foreach (v_shipping_detail_list detail in details)
            {
                // Computed by CommonMethod.GetDecReduce from the order, allocated, picked and
                // shipped quantities of the line.
                tempToFromQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY);

                // Lines that need nothing are skipped and get no entry in the result.
                if (tempToFromQty == 0) continue;
                //批次属性信息
                var detailLotAttr = WmsAutoMapper.Mapper.Map<v_shipping_detail_list, lot_attribute>(detail);
                //接收明细找到的库存信息
                var findInv = new Dictionary<VInventoryQueryDTO, decimal>();
                //该明细需要判断的自定义属性
                string[] notLotAttrs = { "WH_ID","LOT","KEY_LOT", "RECEIPT_ID", "RECEIPT_LINE_ID",
                    "RECEIPT_DATE", "PACK_ID", "CREATED_DATE", "CREATED_BY",
                    "UPDATED_DATE","UPDATED_BY","SKU_OWNER_ID"};
                // Only the listed bookkeeping properties are excluded, and only properties for
                // which IsNotEmpty holds on the detail are kept, so only these attributes are
                // passed to Compare for each inventory row.
                invCustomProps = detailLotAttr.GetProperties().Where(p => !notLotAttrs.Contains(p.Name)).Where(p => detailLotAttr.IsNotEmpty(p)).ToArray();
                //遍历库存信息
                foreach (VInventoryQueryDTO inv in inventories.Where(n => n.AVAILABLE_QTY > 0))
                {
                    // Each inventory row is mapped to a lot_attribute so it can be compared with
                    // the detail's attributes.
                    lot_attribute invLotAttr = WmsAutoMapper.Mapper.Map<VInventoryQueryDTO, lot_attribute>(inv);
                    //判断批次属性是否一致 
                    if (detailLotAttr.Compare(invLotAttr, invCustomProps, true))
                    {
                        //从合适库存中分配的数量
                        decimal temp = Math.Min(qty, Math.Min(tempToFromQty, inv.AVAILABLE_QTY));
                        findInv.Add(inv, temp);
                        tempToFromQty -= temp;
                        qty = qty - temp;
                        // Lowering AVAILABLE_QTY in place changes the caller's list, and the
                        // AVAILABLE_QTY > 0 filter then keeps exhausted rows from being offered to
                        // later detail lines.
                        inv.AVAILABLE_QTY -= temp;
                    }

                    ///-  明细已经匹配完毕则退出循环
                    ///-  订货明细数量已经满足时退出
                    if (tempToFromQty == 0) break;

                    // Stops scanning once the overall requested quantity has been allocated, even
                    // if this line still needs more.
                    if (qty == 0) break;
                }
                // The line is recorded even when no inventory matched, in which case its
                // dictionary is empty.
                detailInvs.Add(detail, findInv);
                if (qty == 0) break;
            }

            // Any unallocated remainder fails the whole call; by this point AVAILABLE_QTY on the
            // matched rows has already been reduced.
            if (qty > 0)
            {
                throw new BusinessException("未能拣货完成");
            }
            return detailInvs;
        }




        /// <summary>
        /// 根据条件箱号、标签号获取库存信息
        /// </summary>
        /// <param name="shippingOrderId">出库单主键（不为空时：验证当前出库单库存数量是否大于0，为空时：不验证库存数量）</param>
        /// <param name="field">查询条件标识（容器码,必填,如果为空时，取配置项SYS-10053的值，默认为CASE_ID）</param>
        /// <param name="uniqueKey">箱唯一码</param>
        /// <param name="IsLotTempDetail">批次属性模板是否带出明细（默认false）</param>
        /// <param name="isCheckUnique">是否检查CASE/LPN必须为单一库存</param>
        /// <returns>库存信息</returns>
        public List<VInventoryQueryDTO> GetInventoryByUniqueKey(string shippingOrderId, string field, string uniqueKey, bool IsLotTempDetail = false, bool isCheckUnique = false)
        {
           // Inventory search service that performs the actual lookup by case or LPN id.
           var InvSearchService = unity.Resolve<IInvService>();

            CrudRepositoryBase _crudRepository = unity.Resolve<CrudRepositoryBase>();

            // When no field is given it comes from setting SYS-10053: a blank or missing setting
            // defaults to CASE_ID, LPN_ID and CASE_ID are taken as they are, and any other value
            // throws.
            if (string.IsNullOrEmpty(field))
            {
                var setting = CacheMethod.GetSetting("SYS-10053", "", unity);
                if (setting != null && !string.IsNullOrWhiteSpace(setting.VALUE))
                {
                    // The setting value is trimmed before comparison, so surrounding spaces do not
                    // cause the exception.
                    if (setting.VALUE.Trim() == "LPN_ID")
                    {
                        field = "LPN_ID";
                    }
                    else if (setting.VALUE.Trim() == "CASE_ID")
                    {
                        field = "CASE_ID";
                    }
                    else
                    {
                        throw new BusinessException(C.R("WebApiService_000017"));
                    }
                }
                else
                {
                    field = "CASE_ID";
                }
            }

            var invs = InvSearchService.GetByUniqueKey(field, uniqueKey);

            // With isCheckUnique the lookup must return exactly one row; zero rows fail as well as
            // several.
            if (isCheckUnique && invs.Count != 1)
            {
                throw new BusinessException(C.R("WebApiService_000018"));
            }

            if (!invs.IsEmpty() & IsLotTempDetail)
            {
                // Distinct owner and SKU ids narrow the sku query; the exact owner/SKU pair is
                // matched again per item below.
                var ownerIds = invs.Select(s => s.OWNER_ID).Distinct().ToList();
                var skuIds = invs.Select(s => s.SKU_ID).Distinct().ToList();
                                                                             //取得货主商品编码，降低lot_template_detail的查询条件
                var skus = _crudRepository.GetByQuery<sku>(s => ownerIds.Contains(s.OWNER_ID) && skuIds.Contains(s.SKU_ID)).ToList();
                // Templates gathered from every matched SKU so their details can be loaded in one
                // query.
                var lotTempids = skus.Select(s => s.LOT_TEMPLATE_ID).Distinct().ToList();

                if (!lotTempids.IsEmpty())
                {
                    var lotTempDetails = _crudRepository.GetByQuery<lot_template_detail>(s => lotTempids.Contains(s.LOT_TEMPLATE_ID)).ToList();



                    foreach (var item in invs)
                    {
                        // First throws if no sku row exists for the item's owner and SKU pair.
                        string lottmid = skus.Where(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID).First().LOT_TEMPLATE_ID;
                        var queryDetails = lotTempDetails.Where(l => l.LOT_TEMPLATE_ID == lottmid);

                        // The list is replaced for each item, so any details set on it earlier are
                        // discarded.
                        item.lotTemplateDetailQueries = new List<LotTemplateDetailQueryDTO>();
                        var lotTemplateDetails = WmsAutoMapper.Mapper.Map<IEnumerable<lot_template_detail>, List<LotTemplateDetailQueryDTO>>(queryDetails, new List<LotTemplateDetailQueryDTO>());
                        item.lotTemplateDetailQueries.AddRange(lotTemplateDetails);
                    }
                }
            }
            return invs;
        }


        //根据条件将编码转商品ID
        private void GetSkuIdBySkuBarcode(SearchParameters search)
        {
            // Does nothing when the search has no conditions.
            if (search.QueryModel != null && search.QueryModel.Items != null && search.QueryModel.Items.Count > 0)
            {
                //转换查询条件 
                var skuItemOld = search.QueryModel.Items.FirstOrDefault(n => n.Field == "SKU_ID" && n.Method != QueryMethod.Contain && n.Method != QueryMethod.NoContain);//获取带查询条件不是contain|no contain查询商品ID对下标0引用
                // Only the first SKU_ID condition whose method is not Contain or NoContain is
                // rewritten; conditions that are already list-based are left alone.
                if (skuItemOld != null && skuItemOld.Value != null)
                {
                    // The owner narrows the barcode lookup only when given as an Equal condition;
                    // otherwise owernId stays null.
                    var ownerItemOld = search.QueryModel.Items.FirstOrDefault(n => n.Field == "OWNER_ID" && n.Method == QueryMethod.Equal);//获取遍历集合：条件货主等于查询条件（对item引用）
                    string owernId = null;

                    if (ownerItemOld != null && ownerItemOld.Value != null)
                    {
                        owernId = ownerItemOld.Value.ToString();
                    }

                    // The method becomes Contain because the value is replaced below with a list
                    // of SKU ids.
                    skuItemOld.Method = QueryMethod.Contain;//如果不是有多个sku的条码查询，则转为contain查询

                    var orderIdItemEquals = search.QueryModel.Items.FirstOrDefault(n => n.Field == "RECEIPT_ID" && n.Method == QueryMethod.Equal);
                    var orderIdItemContains = search.QueryModel.Items.FirstOrDefault(n => n.Field == "RECEIPT_ID" && n.Method == QueryMethod.Contain);


                    if (orderIdItemEquals != null || orderIdItemContains != null)
                    {
                        //作业单据编码查询条件值
                        List<string> orderIds = null;

                        // An Equal RECEIPT_ID condition takes precedence over a Contain one.
                        if (orderIdItemEquals != null)
                        {
                            orderIds = new List<string>() { Convert.ToString(orderIdItemEquals.Value) };
                        }
                        else if (orderIdItemContains.Value is string[])
                        {
                            orderIds = (orderIdItemContains.Value as string[]).ToList();
                        }
                        else if (orderIdItemContains.Value is List<string>)
                        {
                            orderIds = orderIdItemContains.Value as List<string>;
                        }
                        else if (orderIdItemContains.Value is IEnumerable<string>)
                        {
                            orderIds = (orderIdItemContains.Value as IEnumerable<string>).ToList();
                        }
                        else
                        {
                            // A Contain value of any other type is replaced by the single order id
                            // "NONE".
                            orderIds = new List<string>() { "NONE" };
                        }

                        //确认表头单据编码信息，转商品ID（封装条件参数）
                        ConvertBarcodeToSkuIdParam parameters = new ConvertBarcodeToSkuIdParam();
                        parameters.OwnerId = owernId;
                        parameters.Barcode = skuItemOld.Value.ToString();
                        // The conversion is always requested with order type "IN" here.
                        parameters.OrderType = "IN";
                        parameters.OrderIds = orderIds;
                        // With order ids present, the barcode is resolved against those receipts
                        // through ConvertBarcodeToSkuId.
                        skuItemOld.Value = this.ConvertBarcodeToSkuId(parameters);
                    }
                    else
                    {
                        // Without receipt conditions, the barcode is resolved by owner and barcode
                        // only.
                        skuItemOld.Value = GetSkuIdBySkuBarcode(owernId, skuItemOld.Value.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// 根据条件将编码转商品ID
        /// </summary>
        /// <param name="ownerId">货主</param>
        /// <param name="barcode">编码值</param>
        /// <returns>结果集合</returns>
        public List<string> GetSkuIdBySkuBarcode(string ownerId, string barcode)
        {
            // Delegates to CommonMethod with this service's unity container.
            return CommonMethod.GetSkuIDBySkuBarcode(ownerId, barcode, unity);
        }

        /// <summary>
        /// 设置VInventoryQuery类型实体是否自动处理翻译(建议在定制的接口调用该方法设置为true）
        /// </summary>
        /// <param name="isNoConvertValue">true直接返回VInvLotLocLpnCaseQuery类型实体，false经过ConvertValue处理后返回Hashtable</param>
        public void SetIsNoConvertValue(bool isNoConvertValue)
        {
            // The flag stays on this service instance and applies to every later
            // GetInventoryListByQuery call with query type 0 or 2.
            _isNoConvertValue = isNoConvertValue;
        }

        /// <summary>
        /// 根据条件获取库存信息
        /// </summary>
        /// <param name="queryparameters">查询条件</param>
        /// <param name="queryType">查询类型：0按库存明细展示，1按库存汇总展示，2按商品货主加库区库位层查询库存</param>
        /// <returns>库存信息</returns>
        public List<VInvLotLocLpnCaseQueryDTO> GetInventoryListByQuery(SearchParameters queryparameters, SCM.RoleManage.DTO.WHConfigQueryDTO wh, int queryType = 0)
        {
            List<VInvLotLocLpnCaseQueryDTO> list = new List<VInvLotLocLpnCaseQueryDTO>();
            // The container is built from the warehouse config passed by reference, so wh may be
            // replaced by the call.
            var workContext = UnityTool.GetUnityContainer(ref wh);
            // The returned user is not used here.
            UserContext.GetLoginUser();


            // INV_QTY > 0 is added only when the caller supplied no INV_QTY condition; the
            // caller's search object is modified.
            if (queryparameters.QueryModel.Items.FirstOrDefault(p => p.Field == "INV_QTY") == null)
            {

                queryparameters.QueryModel.Items.Add(
                   new ConditionItem()
                   {

                       Field = "INV_QTY",
                       Method = QueryMethod.GreaterThan,
                       Value = 0
                   }
                 );
            }
            //根据操作员功能授权区域列表控制查询范围
            this.AddLoggerUserSearchParameter(queryparameters, workContext, true);

            // Type 0 returns one DTO per view row.
            if (queryType == 0)
            {
                // Authorised area or location conditions are added unless the user licence option
                // is present and disabled.
                if (userLisenseOption == null || !userLisenseOption.Disabled)
                    CommonMethod.SearchAddAuthAreaOrLoc<Model.Models.vinv_lot_loc_lpn_case>(queryparameters, wh, null, null);

              
                var data = workContext.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<vinv_lot_loc_lpn_case>>().GetByPage(queryparameters, "").ToList();

                foreach (var item in data)
                {
                    VInvLotLocLpnCaseQueryDTO temp = new VInvLotLocLpnCaseQueryDTO();
                    WmsAutoMapper.Mapper.Map<vinv_lot_loc_lpn_case, VInvLotLocLpnCaseQueryDTO>(item, temp);
                    // The warning code is copied into the string status field before any
                    // conversion.
                    temp.INV_WARNING_STATUS = temp.INV_WARNING_CODE.ToString();

                    if (!this._isNoConvertValue)
                    {
                        temp = temp.ToConvertValue<VInvLotLocLpnCaseQueryDTO>();
                    }

                    list.Add(temp);
                }
            }
            else if (queryType == 1)
            {
                // Type 1 groups by owner, SKU and SKU name and returns only those keys and the
                // summed available quantity.
                if (userLisenseOption == null || !userLisenseOption.Disabled)
                    CommonMethod.SearchAddAuthAreaOrLoc<Model.Models.vinv_lot_loc_lpn_case>(queryparameters, wh, null, null);

                //如果是按商品查询，则添加条件 库存量大于0 将自动过滤 正品之外的状态为0的查询条件  2019.07.08
                queryparameters.QueryModel.Items.Add(
                        new ConditionItem()
                        {

                            Field = "SKU_PROPERTY",
                            Method = QueryMethod.Equal,
                            Value = "OK"
                        }
                     );

                //先执行分组方式查询  
                var data = workContext.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<vinv_lot_loc_lpn_case>>().GetByPage(queryparameters, "")
                          .GroupBy(inv => new { inv.OWNER_ID, inv.SKU_ID, inv.SKU_NAME })
                          .Select(g =>
                          new VInvLotLocLpnCaseQueryDTO
                          {
                              OWNER_ID = g.Key.OWNER_ID,
                              SKU_ID = g.Key.SKU_ID,
                              SKU_NAME = g.Key.SKU_NAME,
                              AVAILABLE_QTY = g.Sum(inv => inv.AVAILABLE_QTY).Value//2021.07.30-可用库存计算改为SUM计算
                          }

                          ).ToList();
                // Grouped rows are returned without ToConvertValue, whatever the flag is set to.
                list = data;
            }
            else if (queryType == 2)
            {
               

                // Type 2 maps rows like type 0 but adds no authorised area or location conditions.
                var data = workContext.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<vinv_lot_loc_lpn_case>>().GetByPage(queryparameters, "").ToList();

                foreach (var item in data)
                {

                    VInvLotLocLpnCaseQueryDTO temp = new VInvLotLocLpnCaseQueryDTO();
                    WmsAutoMapper.Mapper.Map<vinv_lot_loc_lpn_case, VInvLotLocLpnCaseQueryDTO>(item, temp);
                    temp.INV_WARNING_STATUS = temp.INV_WARNING_CODE.ToString();
                    if (!this._isNoConvertValue)
                    {
                        temp = temp.ToConvertValue<VInvLotLocLpnCaseQueryDTO>();
                    }

                    list.Add(temp);
                }
            }


            // Any query type other than 0, 1 or 2 returns an empty list.
            return list;
        }

        /// <summary>
        /// 设置商品货主id
        /// </summary>
        private string BuildSkuOwnerId(string ownerId, Dictionary<string, string> dicSkuOwner)
        {
            // Returns the mapped SKU owner when the dictionary has an entry for ownerId, otherwise
            // ownerId unchanged; a null ownerId throws in ContainsKey.
            if (dicSkuOwner.ContainsKey(ownerId)) ownerId = dicSkuOwner[ownerId];
            return ownerId;
        }
    }
}
