/*
 * Provides base-info service operations that act on outbound pick detail lines for a warehouse.
 * Each public method resolves its repository and unit of work from the container that UnityTool
 * returns for the WHConfigQueryDTO. SaveShippingPickDetail finds one pick line, writes the DTO's
 * PICK_UDF1 into its first empty PICK_UDF slot, maps the rest of the DTO onto it and commits.
 * SonyOrderReview treats PICK_UDF1 as a reviewed quantity. It spreads a requested quantity across
 * an order's open pick lines for one SKU and property, filling each line in turn. Results come
 * back as a WebApiResult with EXEC_RESULT "Y" or "N" and a localized message.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore.Metadata;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications.WMSManage.DTO.EU;
using Quantum.Applications.WMSManage.DTO.Mobile.MOB_DTO;
using Quantum.Core.Validate;
using Quantum.Core.Validate.Report;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Plugins;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DbTools;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Builder;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.UserSession.Model;
using Quantum.FrameWorkCore.UserSession.Provider;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.IService.ConfigRead;
using SCM.Contract.Common.Const;
using SCM.Contract.Common.DTO;
using SCM.Contract.Common.DTO.NT;
using SCM.Contract.Common.InboundDataSave.DTO;
using SCM.Contract.Common.Tool;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.DTO.EU;
using SCM.WMS7.DTO.Job;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.WHBalance;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.GenericService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Job;
using SCM.WMS7.Service.PrintPackage;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Validate;
using SCM.WMS7.Service.Validate.ConfirmReceipt;
using SCM.WMS7.Service.Validate.Implement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 变量
        /// <summary>
        /// 如果查询字段Field没指定表则补充表名
        /// </summary>
        /// <param name="field"></param>
        /// <param name="typeDic"></param>
        /// <returns></returns>
        private string GetDbField(string field, Dictionary<Type, string> typeDic)
        {
            // Walks the type-to-table map in enumeration order and returns the first match,
            // prefixed with its table. A type matches when any of its public property names occurs
            // as a substring of field. For example, with {typeof(sku_rule): "r"}, the field
            // "IS_SERIAL" becomes "r.IS_SERIAL".
            foreach (var item in typeDic)
            {
                if (item.Key.GetProperties().FirstOrDefault(f => field.Contains(f.Name)) != null)
                {
                    return $"{item.Value}.{field}";
                }
            }
            // No type had a matching property, so callers get an empty string rather than null.
            return string.Empty;
        }
        #endregion 变量


        /// <summary>
        /// 保存代发单详情
        /// </summary>
        /// <param name="ShippingPickDetailDto"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult SaveShippingPickDetail(ShippingPickDetailQueryDTO ShippingPickDetailDto, WHConfigQueryDTO wh)
        {
            // wh is passed by ref, so the call can change the caller's warehouse config object.
            var container = UnityTool.GetUnityContainer(ref wh);
            var repo = container.Resolve<CrudRepository<shipping_pick_detail>>();
            var _Service = container.Resolve<SCM.WMS7.Service.OutboundInfoService>();
            var uw = container.Resolve<UnitOfWork<scmwmsContext>>();
            var user = UserContext.GetLoginUser();
            // Turns off EF Core's automatic DetectChanges scans for this context during the
            // lookups and update below.
            uw.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            shipping_pick_detail shipping_pick_detailModel = null;
            // The lookups run in sequence, and each later one overrides an earlier hit only when
            // it finds a row. Precedence is therefore order+SKU, then order+CASE, then order+LPN,
            // then PICK_ID.
            if (!string.IsNullOrEmpty(ShippingPickDetailDto.PICK_ID))
            {
                shipping_pick_detailModel = repo.GetByID(ShippingPickDetailDto.PICK_ID);
            }
            if (!string.IsNullOrEmpty(ShippingPickDetailDto.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(ShippingPickDetailDto.LPN_ID))
            {
                shipping_pick_detailModel = repo.GetByQuery(q => q.SHIPPING_ORDER_ID == ShippingPickDetailDto.SHIPPING_ORDER_ID && q.LPN_ID == ShippingPickDetailDto.LPN_ID
                ).FirstOrDefault() ?? shipping_pick_detailModel;
            }
            if (!string.IsNullOrEmpty(ShippingPickDetailDto.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(ShippingPickDetailDto.CASE_ID))
            {
                shipping_pick_detailModel = repo.GetByQuery(q => q.SHIPPING_ORDER_ID == ShippingPickDetailDto.SHIPPING_ORDER_ID && q.CASE_ID == ShippingPickDetailDto.CASE_ID
                ).FirstOrDefault() ?? shipping_pick_detailModel;
            }
            if (!string.IsNullOrEmpty(ShippingPickDetailDto.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(ShippingPickDetailDto.SKU_ID))
            {
                shipping_pick_detailModel = repo.GetByQuery(q => q.SHIPPING_ORDER_ID == ShippingPickDetailDto.SHIPPING_ORDER_ID && q.SKU_ID == ShippingPickDetailDto.SKU_ID
                ).FirstOrDefault() ?? shipping_pick_detailModel;
            }
            // Every shipping_pick_detail property whose name contains "PICK_UDF" is a candidate
            // slot, taken in the order GetProperties returns them.
            List<PropertyInfo> pick_UDFs = typeof(shipping_pick_detail).GetProperties().Where(w => w.Name.Contains("PICK_UDF")).ToList();
            if (shipping_pick_detailModel != null)
            {
                // The update goes ahead when the DTO carries no PICK_UDF4, or when both PICK_UDF3
                // and PICK_UDF4 equal the stored values. Otherwise the stored line belongs to a
                // different UDF3/UDF4 pair and error 000045 is returned.
                if (string.IsNullOrEmpty(ShippingPickDetailDto.PICK_UDF4) || (shipping_pick_detailModel.PICK_UDF3 == ShippingPickDetailDto.PICK_UDF3 && shipping_pick_detailModel.PICK_UDF4 == ShippingPickDetailDto.PICK_UDF4))
                {
                    foreach (var item in pick_UDFs)
                    {
                        // A slot counts as occupied only when its value is non-null and its string
                        // form is non-empty. Null and "" both count as free.
                        if (item.GetValue(shipping_pick_detailModel, null) != null)
                        {
                            if (!string.IsNullOrEmpty(item.GetValue(shipping_pick_detailModel, null)?.ToString()))
                            {
                                continue;
                            }
                        }
                        // The DTO's PICK_UDF1 goes into the first free slot, which can be
                        // PICK_UDF1 itself if that is empty. If every slot is filled, nothing is
                        // written here.
                        item.SetValue(shipping_pick_detailModel, ShippingPickDetailDto.PICK_UDF1);
                        // Blanking PICK_UDF1 on the DTO means the value just placed in a slot is
                        // not still carried in the DTO when it is mapped onto the model next.
                        ShippingPickDetailDto.PICK_UDF1 = string.Empty;
                        break;
                    }
                    // Mapping runs after the slot assignment, so the DTO's remaining fields are
                    // copied on top of the updated model before auto-fill, update and commit.
                    shipping_pick_detailModel = CommonMethod.MapData(ShippingPickDetailDto, shipping_pick_detailModel);
                    this.AutoFillModelData(shipping_pick_detailModel);
                    repo.Update(shipping_pick_detailModel);
                    uw.Commit();
                    return new WebApiResult { EXEC_RESULT = "Y" };
                }
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = R("CustomizationWebApiService_000045") };
            }
            // None of the lookup combinations found a pick line.
            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = R("CustomizationWebApiService_000046") };
        }
        /// <summary>
        /// Sony订单复核
        /// </summary>
        /// <param name="ShippingPickDetailDto"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult SonyOrderReview(ShippingPickDetailQueryDTO ShippingPickDetailDto, WHConfigQueryDTO wh)
        {
            var container = UnityTool.GetUnityContainer(ref wh);
            var repo = container.Resolve<CrudRepositoryBase>();
            var uw = container.Resolve<UnitOfWork<scmwmsContext>>();
            var user = UserContext.GetLoginUser();

            string id = ShippingPickDetailDto.SHIPPING_ORDER_ID;
            //先取消订单
            var _order = repo.GetByID<shipping_order>(id);
            if (_order != null && _order.IS_CANCEL == "Y")
            {
                container.Resolve<SonyService>().CuttingOrder(id);
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(R("ReviewService_000055"), id) };
            }

            // The view supplies the PICK_IDs for this order, SKU and SKU property. The actual
            // shipping_pick_detail rows are then loaded by those ids.
            var list_ = repo.GetByQuery<v_shipping_pick_list>(q => q.SHIPPING_ORDER_ID == ShippingPickDetailDto.SHIPPING_ORDER_ID && q.SKU_ID == ShippingPickDetailDto.SKU_ID && q.SKU_PROPERTY == ShippingPickDetailDto.SKU_PROPERTY);

            if (list_.Any())
            {
                var pickids = list_.Select(s => s.PICK_ID).ToList();
                var shippingDetailsList = repo.GetByQuery<shipping_pick_detail>(q => pickids.Contains(q.PICK_ID));

                #region 过滤无关数据
                decimal temp = -1;
                // Keeps only lines that are still open for review. Picked plus shipped must be
                // above 0, and PICK_UDF1 (empty read as 0) must parse, be at least 0 and be below
                // picked plus shipped. Example: picked 5, shipped 0, UDF1 "2" stays; UDF1 "5" is
                // dropped.
                shippingDetailsList = shippingDetailsList.Where(w => ((w.PICKED_QTY + w.SHIPPED_QTY) ?? 0) > 0 && decimal.TryParse(string.IsNullOrEmpty(w.PICK_UDF1) ? "0" : w.PICK_UDF1, out temp) && temp >= 0 && (temp - (w.PICKED_QTY + w.SHIPPED_QTY)) < 0).ToList();
                #endregion
                if (shippingDetailsList.Any())
                {
                    //当商品是序列号时
                    var ownerId = string.IsNullOrEmpty(shippingDetailsList.First().SKU_OWNER_ID) ? shippingDetailsList.First().OWNER_ID : shippingDetailsList.First().SKU_OWNER_ID;
                    var skuid = ShippingPickDetailDto.SKU_ID;
                    // The owner comes from the first remaining line, using SKU_OWNER_ID when set
                    // and OWNER_ID otherwise. It is paired with the SKU to read the sku_rule,
                    // whose IS_SERIAL flag decides the serial branch.
                    var skurule = repo.GetByID<sku_rule>(ownerId, skuid);
                    if (skurule != null && skurule.IS_SERIAL == "Y")
                    {
                        //当序列号数量差异时，以序列号明细表为准
                        var shippingorderid = ShippingPickDetailDto.SHIPPING_ORDER_ID;
                        var skupro = ShippingPickDetailDto.SKU_PROPERTY;
                        var shippingSerialDetailList = repo.GetQueryableByQuery<shipping_serial_detail_history>(q => q.SHIPPING_ORDER_ID == shippingorderid && q.SKU_ID == skuid && q.SKU_PROPERTY == skupro).ToList();
                        if (shippingSerialDetailList.Any())
                        {
                            // For serial-tracked items the serial history count wins: the
                            // requested quantity becomes serial count minus what all the matched
                            // pick lines already hold in PICK_UDF1. Example: 10 serials, lines holding
                            // 3 and 4, gives 3.
                            ShippingPickDetailDto.PICK_UDF1 = (shippingSerialDetailList.Count() - repo.GetByQuery<shipping_pick_detail>(q => pickids.Contains(q.PICK_ID)).Sum(w => decimal.TryParse(string.IsNullOrEmpty(w.PICK_UDF1) ? "0" : w.PICK_UDF1, out temp) ? temp : 0)).ToString();
                        }
                    }

                    // An unparseable request becomes 0, which is rejected below with error 000048.
                    decimal tep = decimal.TryParse(ShippingPickDetailDto.PICK_UDF1, out temp) ? temp : Decimal.Zero;
                    // The request may not exceed the total still unreviewed across the filtered
                    // lines. decimal.Parse cannot throw here, because the filter already proved
                    // every PICK_UDF1 parses. Example: remaining 2 and 3 allow up to 5, so 6 is
                    // rejected.
                    if (tep > (shippingDetailsList.Sum(w => w.PICKED_QTY + w.SHIPPED_QTY - decimal.Parse(string.IsNullOrEmpty(w.PICK_UDF1) ? "0" : w.PICK_UDF1))))
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = R("CustomizationWebApiService_000047") };
                    }

                    if (tep > 0)
                    {

                        //复合拣货数 = 已拣货数 + 已发货数
                        //待拣货数 = 复合拣货数 - 已拣货数

                        //符合拣货数 > 待拣货数，则符合拣货数 – 、已拣货数 + 已发货数

                        //符合拣货数 <= 待拣货数，则已拣货数 +
                        foreach (var item in shippingDetailsList)
                        {
                            // An empty PICK_UDF1 passed the filter as 0 but fails TryParse here,
                            // so it takes the else branch, which treats the reviewed amount as 0.
                            if (decimal.TryParse(item.PICK_UDF1, out temp))
                            {
                                // Fills the line up to its picked plus shipped quantity and
                                // carries the rest forward. Example: tep 4 on a line with 5 picked
                                // and UDF1 "3" sets UDF1 to "5" and leaves tep 2. An exact fit
                                // falls to the else branch and ends with tep 0.
                                if (tep > (item.PICKED_QTY + item.SHIPPED_QTY) - temp)
                                {
                                    item.PICK_UDF1 = (temp + (item.PICKED_QTY + item.SHIPPED_QTY - temp)).ToString();
                                    tep -= (item.PICKED_QTY + item.SHIPPED_QTY).Value - temp;
                                }
                                else
                                {
                                    item.PICK_UDF1 = (temp + tep).ToString();
                                    tep = 0;
                                }
                            }
                            else
                            {
                                // Same greedy rule with nothing reviewed yet. Example: tep 2 on a
                                // line with 3 picked sets UDF1 to "2" and makes tep 0.
                                if (tep > (item.PICKED_QTY + item.SHIPPED_QTY))
                                {
                                    item.PICK_UDF1 = (item.PICKED_QTY + item.SHIPPED_QTY).ToString();
                                    tep -= (item.PICKED_QTY + item.SHIPPED_QTY).Value;
                                }
                                else
                                {
                                    item.PICK_UDF1 = tep.ToString();
                                    tep = 0;

                                }
                            }
                            // Stops once the request is fully spread, leaving later lines
                            // untouched.
                            if (tep == 0)
                            {
                                break;
                            }
                        }
                        // The modified UDF1 values on the loaded lines are committed in one unit
                        // of work.
                        uw.Commit();
                    }
                    else
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = R("CustomizationWebApiService_000048") };
                    }
                }
                else
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = R("CustomizationWebApiService_000046") };
                }
            }
            else
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = R("CustomizationWebApiService_000046") };
            }
            // Reached only after a positive request was distributed and committed.
            return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = R("ReviewService_000081") };
        }
    }
}
