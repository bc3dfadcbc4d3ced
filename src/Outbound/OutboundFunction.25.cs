/*
 * Picks carton types and counts for a shipping order, stores them as advice rows and writes them
 * back to the order as a "TYPE:QTY|TYPE:QTY" string. AutoRecommendedCarton is the entry point, and
 * only the exact name "AutoRecommendedCarton" (after trimming) leads into
 * GetRecommendedCartonType. That method gathers the order's detail lines, the largest SKU
 * dimensions and per-SKU volumes from a SQL query. It then asks GetAdviseCarton for advice, first
 * against the carrier's carton constraints and, if that gives nothing, against all active cartons.
 * The result replaces the order's earlier shipping_advise_carton rows, or a single STD carton of
 * quantity 1 is stored when no advice comes back, with writes committed through the unit of work
 * resolved from the context.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.Expressions;
using SCM.Contract.WebApi.Configration.WMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {

        /// <summary>
        /// 自动建议箱型
        /// </summary>
        /// <param name="orderId"></param> 出货单ID
        /// <param name="carrierId"></param> 配送商ID
        /// <param name="funName"></param> 推荐方法名称
        /// <param name="unity"></param> unity() 上下文
        /// <returns></returns>
        public string AutoRecommendedCarton(string orderId, string carrierId, string funName, IWmsWorkContext unity)
        {
            // Stays empty when funName is null or empty, so the caller gets an empty string and no
            // database work is done.
            string boxesType = string.Empty;
            if (!string.IsNullOrEmpty(funName))
            {
                // Only an exact match after trimming runs the recommendation, so a name differing
                // only in letter case falls to the fixed STD answer.
                if (funName.Trim() == "AutoRecommendedCarton")
                {
                    boxesType = GetRecommendedCartonType(orderId, carrierId, unity);
                }
                else
                {
                    // Returned without writing any advice rows or touching the order.
                    boxesType = "STD";
                }
            }

            return boxesType; //推荐箱型，箱型:数量|...
        }

        /// <summary>
        /// 自动建议箱型
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="carrierId">配送商Id</param>
        public string GetRecommendedCartonType(string orderId, string carrierId, IWmsWorkContext unity)
        {
            // Quantity used for the STD row when neither pass produces advice.
            int boxesQty = 1; //箱数量

            // Callers may pass null. The repositories and the unit of work below are all resolved
            // from this one context.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            CrudRepository<shipping_order> _SowRep = unity.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_order_detail> _SodRep = unity.Resolve<CrudRepository<shipping_order_detail>>();
            CrudRepository<shipping_advise_carton> _SacRep = unity.Resolve<CrudRepository<shipping_advise_carton>>();
            CrudRepository<carton> _cartonRep = unity.Resolve<CrudRepository<carton>>();
            CrudRepository<carton_constraint> _cartonConRep = unity.Resolve<CrudRepository<carton_constraint>>();
            CrudRepository<sku> _skuRep = unity.Resolve<CrudRepository<sku>>();
            CrudRepository<RecCartonSku> _recSkuRep = unity.Resolve<CrudRepository<RecCartonSku>>();
            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

            string adviseCarton = string.Empty; //建议箱型字符串

            try
            {
                //1 获取订单详情
                List<advise_carton_info> adviseCartonInfoList = new List<advise_carton_info>();

                #region 系统配置箱型推荐
                List<shipping_order_detail> dataList = _SodRep.GetByQuery(s => s.SHIPPING_ORDER_ID == orderId, true, false);
                // Sum over decimal? skips null quantities and gives 0 for an order with no detail
                // lines.
                decimal? orderQty = dataList.Sum(s => s.ORIGINAL_QTY);//出货单数量汇总
                // Both owner values come from the first detail line only, and the owners on other
                // lines are not looked at.
                string owner_id = dataList.Select(s => s.OWNER_ID).FirstOrDefault();//订单的owner_id
                string skuOwnerId = dataList.Select(s => s.SKU_OWNER_ID).FirstOrDefault();//订单的sku_owner_id
                // SKU信息匹配           
                string[] skuids = dataList.Select(s => s.SKU_ID).ToArray();
                // SKUs are matched by the SKU owner together with the detail lines' SKU ids.
                List<sku> skuList = _skuRep.GetByQuery(s => s.OWNER_ID == skuOwnerId && skuids.Contains(s.SKU_ID));
                // Each dimension's maximum is taken on its own, possibly from different SKUs. For
                // example, SKUs 30x10x5 and 20x25x8 give 30x25x8. With no matching SKU each value
                // is null.
                decimal? boundleSKU_LENGTH = skuList.Max(s => s.LENGTH);
                decimal? boundleSKU_WIDTH = skuList.Max(s => s.WIDTH);
                decimal? boundleSKU_HEIGHT = skuList.Max(s => s.HEIGHT);
                // The CARTONSKUL outbound query is built for this order and run through the
                // RecCartonSku repository.
                string sql_car_sku_new = DBSql.GetOutBoundSql("CARTONSKUL", uow.DataContext.Database, orderId);
                List<RecCartonSku> d_car_sku_list_new = _recSkuRep.SqlQuery(sql_car_sku_new, null);
                // The total volume is taken before sorting. The list is then ordered largest
                // SVOLUME first before it is handed to GetAdviseCarton.
                decimal? all_dou_volume = d_car_sku_list_new.Sum(s => s.SVOLUME);
                d_car_sku_list_new = d_car_sku_list_new.OrderByDescending(s => s.SVOLUME).ToList();
                List<carton_constraint> bindleCartCons = new List<carton_constraint>();
                // 修改承运商箱型推荐
                if (!string.IsNullOrEmpty(carrierId) && carrierId != "N/A")
                {
                    // Carrier constraints are tried first, and only when a real carrier id is
                    // given, since "N/A" counts as none.
                    bindleCartCons = _cartonConRep.GetByQuery(s => s.CARRIER_ID == carrierId);
                    if (bindleCartCons != null && bindleCartCons.Count > 0)
                    {
                        // The constraint list is passed in the last argument, and the other inputs
                        // are the same as in the active-carton pass below.
                        adviseCartonInfoList = GetAdviseCarton(orderId, orderQty, boundleSKU_LENGTH, boundleSKU_WIDTH, boundleSKU_HEIGHT, d_car_sku_list_new, all_dou_volume, bindleCartCons);
                    }
                }
                List<carton> bindleCart = new List<carton>();
                // 结果为空
                if (adviseCartonInfoList.Count < 1 )
                {
                    // Reached when carrierId is empty or "N/A", the carrier has no constraints, or
                    // the carrier pass gave no advice. All active cartons are then offered with
                    // the same inputs.
                    bindleCart = _cartonRep.GetByQuery(s => s.IS_ACTIVE == "Y");
                    if (bindleCart != null && bindleCart.Count > 0)
                    {
                        adviseCartonInfoList = GetAdviseCarton(orderId, orderQty, boundleSKU_LENGTH, boundleSKU_WIDTH, boundleSKU_HEIGHT, d_car_sku_list_new, all_dou_volume, bindleCart);
                    }
                }

                //结果不为空
                if (adviseCartonInfoList.Count > 0)
                {
                    // 将先前推荐箱型删除
                    var groupAdviseCartonInfoList = adviseCartonInfoList
                        .GroupBy(s => new { s.CARTON_ID, s.SHIPPING_ORDER_ID })
                            .Select(x => new
                            {
                                x.Key.CARTON_ID,
                                x.Key.SHIPPING_ORDER_ID,
                                CARTON_QTY = x.Sum(d => d.CARTON_QTY)
                            }
                        ).ToList();
                    // 删除原建议箱型    
                    List<shipping_advise_carton> delarrays = _SacRep.GetByQuery(s => s.SHIPPING_ORDER_ID == orderId);
                    if (delarrays != null && delarrays.Count > 0)
                    {
                        // Earlier advice for the order is removed before the new rows are
                        // inserted, and each delete is committed on its own.
                        foreach (var item in delarrays)
                        {
                            _SacRep.Delete(item);
                            uow.Commit();
                        }
                    }
                    // The grouping above merges entries for the same carton. For example, two
                    // entries for carton C with quantities 1 and 2 become one row of 3.
                    foreach (var item in groupAdviseCartonInfoList)
                    {
                        // The carton row is read only to copy its CARTON_TYPE into the advice row.
                        carton carton = _cartonRep.GetByID(item.CARTON_ID);
                        var cartonAdvise = new shipping_advise_carton
                        {
                            GUID = System.Guid.NewGuid().ToString("N"),
                            CARTON_TYPE = carton.CARTON_TYPE,
                            CARTON_QTY = item.CARTON_QTY,
                            SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID
                        };
                        // Applied before AutoFillModelData and Insert, both here and in the STD
                        // branch.
                        cartonAdvise = CommonMethod.ConvertNULL(cartonAdvise, true);
                        AutoFillModelData(cartonAdvise);
                        _SacRep.Insert(cartonAdvise);
                        // Each row adds "TYPE:QTY|", so two cartons build, for example,
                        // "A:3|B:1|". The commit that follows saves rows one at a time.
                        adviseCarton += cartonAdvise.CARTON_TYPE + ":" + cartonAdvise.CARTON_QTY + "|";
                        // 保存数据库
                        uow.Commit();
                    }
                }
                #endregion
                // 没有找到推荐箱型
                else
                {
                    // Neither pass gave advice, so one STD carton of quantity boxesQty (1) is
                    // recorded for the order.
                    var adviseCarton1 = new shipping_advise_carton
                    {
                        GUID = System.Guid.NewGuid().ToString("N"),
                        CARTON_TYPE = "STD",
                        CARTON_QTY = boxesQty,
                        SHIPPING_ORDER_ID = orderId,
                    };
                    adviseCarton1 = CommonMethod.ConvertNULL(adviseCarton1, true);
                    AutoFillModelData(adviseCarton1);
                    _SacRep.Insert(adviseCarton1);
                    adviseCarton += adviseCarton1.CARTON_TYPE + ":" + adviseCarton1.CARTON_QTY + "|";
                    // 保存数据库
                    uow.Commit();
                }

                // 获取出货单
                shipping_order newModel = _SowRep.GetByID(orderId);
                //更新出货单的建议箱型字段
                newModel.ADVISE_CARTON = adviseCarton.TrimEnd('|');
                // The order stores the string without its trailing '|', for example "A:3|B:1", and
                // this last commit saves it.
                _SowRep.Update(newModel);
                uow.Commit();
            }
            catch (Exception)
            {
                throw;
            }
            // The returned string keeps the trailing '|', for example "A:3|B:1|", unlike the value
            // saved on the order.
            return adviseCarton;
        }
    }
}
