/*
 * Turns confirmed inventory adjustment lines into cost rows. It reads the adjustment details in
 * the requested date window, then loads their headers, their sku rows and their sku_material rows.
 * For each line it works out weight or volume from the SKU prefix. It picks an in or out unit
 * price from the cost type and the sign of DIFF_QTY, then converts between pre-tax and
 * tax-included prices and totals. Every row is stamped with the warehouse from the resolved config
 * and with the login user.
 */
using AutoMapper;
using Autofac;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using Nest;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Util;
using SCM.Contract.Configration.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.ModelView;
using SCM.WMS7.Service.BasicArchives;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.JWService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 盈亏进销存
    /// </summary>
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {   

        /// <summary>
        /// 液态奶
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public List<SkuMaterialCostEditDTO> AdjCost(List<YN_ORDER_TYPE> item, SkuMaterialCostCreateDTO data, decimal GlobalSkuUnitPrice)
        {//根据skuid 找出sku货品信息 根据品类获取体积 吨数
            // su divides kilogram-style weights into the _ton totals; sv is the 1 added to
            // TAX_RATE in the tax conversions.
            int su = 1000;
            int sv = 1;

            UnityTool.GetUnityContainer();

            // WH_ID and WH_NAME from this resolved config are copied onto every row that is
            // returned.
            WHConfigQueryDTO W = _unity.Resolve<WHConfigQueryDTO>();
            var WH = W.WH_ID;
            var WH_NAME = W.WH_NAME;
            var LoginUser = UserContext.GetLoginUser();

            List<SkuMaterialCostEditDTO> result = new List<SkuMaterialCostEditDTO>();
            // types is used only to check for "Adj"; if no entry in item has ORDER_TYPE "Adj", the
            // filter matches nothing and an empty list is returned.
            var types = item.Select(a => a.ORDER_TYPE).ToList();

            // Keeps details with status 20 whose confirm date lies strictly between START_DATE and
            // END_DATE, where ADJ_DETAIL_UDF9 is not "Y", and whose SKU starts with one of the six
            // listed two-digit prefixes.
            var lambda = new DefaultLambdaExpression<inv_adj_detail>(p => types.Contains("Adj")
           && p.ADJ_STATUS_SC == 20 && p.ADJ_CONFIRM_DATE > data.START_DATE && p.ADJ_CONFIRM_DATE < data.END_DATE && p.ADJ_DETAIL_UDF9 != "Y"
            && (p.SKU_ID.StartsWith("20") || p.SKU_ID.StartsWith("71") || p.SKU_ID.StartsWith("81") || p.SKU_ID.StartsWith("28") || p.SKU_ID.StartsWith("72") || p.SKU_ID.StartsWith("87"))
           );

            //向前包裹兼容历史数据
            var skuStart = "2";

            // PRODUCT_TYPE narrows the SKU family; any other value leaves skuStart at "2", so only
            // product SKUs come back.
            if (data.PRODUCT_TYPE == "CP")
            {
                lambda.Append(p => p.SKU_ID.StartsWith("2"));
            }
            if (data.PRODUCT_TYPE == "GCP")
            {
                skuStart = "8";
                lambda.Append(p => p.SKU_ID.StartsWith("8"));
            }
            if (data.PRODUCT_TYPE == "ZX")
            {
                skuStart = "7";
                lambda.Append(p => p.SKU_ID.StartsWith("7"));
            }

            // The extra skuStart filter repeats the appended prefix test, and it also applies "2"
            // when PRODUCT_TYPE matched none of the three codes.
            var itemDetailList = _repo.GetQueryableByQuery(lambda.GetExpression()).Where(a => a.SKU_ID.StartsWith(skuStart)).ToList();//调整明细


            var adJIDList = itemDetailList.Select(a => a.ADJ_ID).ToList();//调整ID


            // Headers are loaded once here; later they are looked up by ADJ_ID for the cost-type
            // fallback and the external move ids.
            var itemAdjList = _repo.GetByQuery<inv_adj>(a => adJIDList.Contains(a.ADJ_ID));

            var skuids = itemDetailList.Select(a => a.SKU_ID).ToList();//货品信息

            
            var skuList = _repo.GetByQuery<Model.Models.sku>(a => skuids.Contains(a.SKU_ID)).ToList();//货品信息

           // sku_material rows are keyed by SKU_ID only, but sku rows are matched on both SKU_ID
           // and OWNER_ID below.
           var skumatallist = _repo.GetByQuery<Model.Models.sku_material>(a => skuids.Contains(a.SKU_ID)).ToList();//品类信息

            //遍历明细
            foreach (var itemDetail in itemDetailList)
            {

                // Absolute quantity, so both gains and losses give positive totals; a null
                // DIFF_QTY stays null and makes every product with it null.
                decimal? qty = itemDetail.DIFF_QTY < 0 ? 0 - itemDetail.DIFF_QTY : itemDetail.DIFF_QTY;

                CostPrice costPrice = new CostPrice();

                costPrice.unit_price = GlobalSkuUnitPrice;

                // Product lines are costed by weight; a sku row for this SKU and owner must exist,
                // or FirstOrDefault gives null and the property access throws.
                if (itemDetail.SKU_ID.StartsWith("2"))//产品
                {
                    costPrice.volume = 0;
                    costPrice.gross_weight = skuList.Where(a => a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID).FirstOrDefault().GROSS_WGT;
                    costPrice.net_weight = skuList.Where(a => a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID).FirstOrDefault().NET_WGT;


                    costPrice.total_gross_weight = skuList.Where(a => a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID).FirstOrDefault().GROSS_WGT * qty;
                    costPrice.total_net_weight = skuList.Where(a => a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID).FirstOrDefault().NET_WGT * qty;
                    // Example: GROSS_WGT 12.5 and qty 40 give 500, and 500 / su gives 0.5 ton.
                    costPrice.total_gross_weight_ton = skuList.Where(a => a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID).FirstOrDefault().GROSS_WGT * qty / su;
                    costPrice.total_net_weight_ton = skuList.Where(a => a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID).FirstOrDefault().NET_WGT * qty / su;

                    costPrice.total_volume_ton = 0;
                }
                if (itemDetail.SKU_ID.StartsWith("7") || itemDetail.SKU_ID.StartsWith("8"))//材/果材
                {

                    // Volume comes from sku_material when that row exists, otherwise from the
                    // owner's sku row.
                    costPrice.volume = skumatallist.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault() == null ? skuList.Where(a => a.SKU_ID == itemDetail.SKU_ID && a.OWNER_ID == itemDetail.OWNER_ID).FirstOrDefault().VOLUME : skumatallist.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault().VOLUME;
                    costPrice.gross_weight = 0;
                    costPrice.net_weight = 0;

                    costPrice.total_gross_weight = 0;
                    costPrice.total_net_weight = 0;

                    // Example: volume 0.02 and qty 50 give 1.0; weight fields are zeroed for these
                    // lines.
                    costPrice.total_volume_ton = costPrice.volume * qty;

                    costPrice.total_gross_weight_ton = 0;
                    costPrice.total_net_weight_ton = 0;
                }
                //成本类型
                string CostType = string.IsNullOrEmpty(itemDetail.ADJ_DETAIL_UDF10) ? itemAdjList.Where(a => a.ADJ_ID == itemDetail.ADJ_ID).FirstOrDefault().ADJ_UDF10 : itemDetail.ADJ_DETAIL_UDF10;//明细订单明细成本类型  取主单头的
                // Defaults to "0". That value matches none of the branches below, so ORDRE_TYPE
                // stays empty and the price stays GlobalSkuUnitPrice.
                CostType = string.IsNullOrEmpty(CostType) ? "0" : CostType;

                string ORDRE_TYPE = "";
                string ORDRE_TYPE_SC = "";

                var skumaterail = skumatallist.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault();

                // Four blocks pick one of four sku_material prices from the cost type and the sign
                // of DIFF_QTY. A zero DIFF_QTY matches none of them, and a missing sku_material
                // row keeps the global price.
                if (CostType == "整托")
                {
                    if (itemDetail.DIFF_QTY > 0)//正负数不同，单价的取值也不同
                    {
                        ORDRE_TYPE = "杂项整托入库";
                        ORDRE_TYPE_SC = "杂项整托入库";
                        costPrice.unit_price = skumatallist.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault() == null ? costPrice.unit_price : skumatallist.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault().ADJUST_LPN_IN;
                    }                   
                }
                if (CostType == "散装")
                {
                    if (itemDetail.DIFF_QTY > 0)//正负数不同，单价的取值也不同
                    {
                        ORDRE_TYPE = "杂项散装入库";
                        ORDRE_TYPE_SC = "杂项散装入库";
                        costPrice.unit_price = skumatallist.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault() == null ? costPrice.unit_price : skumatallist.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault().ADJUST_TON_IN;
                    }
                }

                if (CostType == "整托")
                {
                    if (itemDetail.DIFF_QTY < 0)//正负数不同，单价的取值也不同
                    {
                        ORDRE_TYPE = "杂项整托出库";
                        ORDRE_TYPE_SC = "杂项整托出库";
                        costPrice.unit_price = skumatallist.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault() == null ? costPrice.unit_price : skumatallist.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault().ADJUST_LPN_OUT;
                    }
                }
                if (CostType == "散装")
                {
                    if (itemDetail.DIFF_QTY < 0)//正负数不同，单价的取值也不同
                    {
                        ORDRE_TYPE = "杂项散装出库";
                        ORDRE_TYPE_SC = "杂项散装出库";

                        costPrice.unit_price = skumatallist.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault() == null ? costPrice.unit_price : skumatallist.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault().ADJUST_TON_OUT;
                    }
                }

                //处理税价

                decimal? tax_included_amount = 0;

                decimal? tax_included_unit = 0;


                //尖货税价计算公式 
                if (skumaterail == null)
                {
                    // With no sku_material row the unit price is still the global one, so the
                    // pre-tax and tax-included prices are equal.
                    tax_included_unit = GlobalSkuUnitPrice;

                }
                else
                {
                    // IS_TAX_INCLUDED == "Y" means the chosen price already includes tax, and the
                    // pre-tax price is derived from it.
                    if (skumaterail.IS_TAX_INCLUDED == "Y")
                    {
                        tax_included_unit = costPrice.unit_price;
                        // Example: 113 with TAX_RATE 0.13 gives 113 / 1.13 = 100 as the pre-tax
                        // unit price.
                        costPrice.unit_price = costPrice.unit_price / (sv + skumaterail.TAX_RATE);//税后价 是原来的值,税价要除税
                    }
                    else//无税
                    {
                        // Otherwise the price is treated as pre-tax and grossed up: 100 with
                        // TAX_RATE 0.13 gives 113.
                        tax_included_unit = costPrice.unit_price;
                        tax_included_unit = tax_included_unit * (sv + skumaterail.TAX_RATE);
                    }
                }



                //同上
                if (itemDetail.SKU_ID.StartsWith("2"))//产品
                {
                    // Products are priced per gross ton: unit price 100 and 0.5 ton give an amount
                    // of 50.
                    costPrice.amount_price = costPrice.unit_price * costPrice.total_gross_weight_ton;
                    tax_included_amount = tax_included_unit * costPrice.total_gross_weight_ton;
                }
                else
                {
                    // Other lines are priced per volume; qty * volume equals total_volume_ton,
                    // e.g. 100 * 50 * 0.02 = 100.
                    costPrice.amount_price = costPrice.unit_price * qty * costPrice.volume;
                    tax_included_amount = tax_included_unit * qty * costPrice.volume;
                }







                // ORDRE_TYPE_SYS comes from the first element of item. AMOUNT_PRICE and
                // TAX_INCLUDED_AMOUNT are rounded to two decimals, and their casts throw if the
                // amount is null. The unit prices are left unrounded, and the ERP ids come from
                // the matching header.
                SkuMaterialCostEditDTO costadj = new SkuMaterialCostEditDTO()
                {
                    WH_ID = WH,
                    WH_NAME = WH_NAME,
                    ORDRE_TYPE_SYS = item.FirstOrDefault().ORDER_TYPE_SYS,
                    ORDRE_TYPE = ORDRE_TYPE,
                    ORDRE_TYPE_SC = ORDRE_TYPE_SC,


                    ORDER_STATUS = itemDetail.ADJ_STATUS_SC == 20 ? "调整" : "",
                    COST_STATUS = "10",
                    OWNER_ID = itemDetail.OWNER_ID,
                    SKU_ID = itemDetail.SKU_ID,
                    SKU_NAME = itemDetail.SKU_NAME,
                    SKU_QTY = qty,


                    LOT_ATTR01 = itemDetail.LOT_ATTR01,
                    LOT_ATTR02 = itemDetail.LOT_ATTR02,
                    LOT_ATTR03 = itemDetail.LOT_ATTR03,
                    LOT_ATTR04 = itemDetail.LOT_ATTR04,
                    LOT_ATTR05 = itemDetail.LOT_ATTR05,
                    LOT_ATTR06 = itemDetail.LOT_ATTR06,
                    LOT_ATTR07 = itemDetail.LOT_ATTR07,
                    LOT_ATTR08 = itemDetail.LOT_ATTR08,
                    LOT_ATTR09 = itemDetail.LOT_ATTR09,
                    LOT_ATTR10 = itemDetail.LOT_ATTR10,
                    LOT_ATTR11 = itemDetail.LOT_ATTR11,
                    LOT_ATTR12 = itemDetail.LOT_ATTR12,
                    LOT_ATTR13 = itemDetail.LOT_ATTR13,
                    LOT_ATTR14 = itemDetail.LOT_ATTR14,
                    LOT_ATTR15 = itemDetail.LOT_ATTR15,

                    EXTERNAL_LOT = itemDetail.EXTERNAL_LOT,
                    PRODUCE_DATE = itemDetail.PRODUCE_DATE,
                    EXPIRE_DATE = itemDetail.EXPIRE_DATE,
                    SKU_FEATURES = itemDetail.SKU_PROPERTY,


                    WMS_ORDER_ID = itemDetail.ADJ_ID,
                    WMS_LINE_ID = itemDetail.LINE_ID,
                    ERP_ORDER_ID = itemAdjList.Where(a => a.ADJ_ID == itemDetail.ADJ_ID).FirstOrDefault().EXTERNAL_MOVE_ID,

                    ERP_ORDER_ID2 = itemAdjList.Where(a => a.ADJ_ID == itemDetail.ADJ_ID).FirstOrDefault().EXTERNAL_MOVE_ID2,
                    COST_TYPE = CostType,

                    VOLUME = costPrice.volume,
                    GROSS_WEIGHT = costPrice.gross_weight,
                    NET_WEIGHT = costPrice.net_weight,



                    TOTAL_GROSS_WEIGHT = costPrice.total_gross_weight,

                    TOTAL_NET_WEIGHT = costPrice.total_net_weight,

                    TOTAL_VOLUME_TON = costPrice.total_volume_ton,//体积吨

                    TOTAL_GROSS_WEIGHT_TON = costPrice.total_gross_weight_ton,

                    TOTAL_NET_WEIGHT_TON = costPrice.total_net_weight_ton,

                    UNIT_PRICE = costPrice.unit_price,//计算后的单价

                    AMOUNT_PRICE = Math.Round((decimal)costPrice.amount_price, 2),//小数点2位

                    TAX_INCLUDED_PRICE = tax_included_unit,//含税单价
                    TAX_INCLUDED_AMOUNT = Math.Round((decimal)tax_included_amount, 2),
                    OU = "220100_OU_示范样本乳品单位",

                    ORDER_DATA = itemDetail.ADJ_CONFIRM_DATE,
                    SUBMIT_BY = LoginUser.UserName,
                    SUBMIT_DATE = DateTime.Now
                };
                // One output row per adjustment detail, in the order the details were read.
                result.Add(costadj);
             
            }

            // The rows are only built here; this method does not save them.
            return result;
        }


    }
}
