/*
 * Implements the SONY-specific warehouse operations and a stock-move summary query by material.
 * The review and pick lookups build WHERE fragments from caller input, escape every user value
 * with SonySqlValue, and fill fixed SQL templates from SonySql before running them through
 * CrudRepositoryBase.SqlQuery. Shipping, the no-serial check and serial saving read
 * shipping_order, shipping_pick_detail and inv_serial rows and enforce quantity rules. They either
 * commit through a unit of work or report failure as a BusinessException or an "N" WebApiResult.
 * Before shipping, PICK_UDF1 on pick detail is compared with picked plus shipped quantity, and
 * SonyNoSerialShipedCheck adds quantity it checks off into PICK_UDF2.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.WebApp.SessionState;
using Quantum.Framework.WebApp.SessionState.Entity;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log.IService;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.DTO.Base;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BarCodeInfo;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region SONY客户

        /// <summary>
        /// 获取SONY出库单复核数据
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="orderid">出库单号</param>
        /// <param name="skuid">物料号（多个SKU之间用‘,’分割）</param>
        /// <returns></returns>
        public List<SonyOrderReviewQuery> SonyGetOrderReviewData(IWmsWorkContext unity, string orderid, string skuid)
        {
            string skuIdWhere = string.Empty;
            if (!string.IsNullOrEmpty(skuid))
            {
                // Each comma-separated SKU is escaped and quoted, and empty entries are dropped,
                // so "A1,,B'2" becomes AND SPD.SKU_ID IN ('A1','B''2'); a value made only of
                // commas still adds the clause, with one empty string inside IN.
                skuIdWhere = string.Format(" AND SPD.SKU_ID IN ('{0}')", string.Join("','", skuid.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => SonySqlValue(s)).ToArray()));
            }

            // The escaped order id fills the template's first placeholder and the optional SKU
            // clause fills the second; with no skuid the second is empty and no SKU filter is
            // added.
            var result = unity.Resolve<CrudRepositoryBase>().SqlQuery<SonyOrderReviewQuery>(string.Format(SonySql.SONY_ORDER_REVIEW, SonySqlValue(orderid), skuIdWhere));

            return result;
        }

        /// <summary>
        /// SONY送货单发货
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult SonyOrderShipping(string shippingorderid, WHConfigQueryDTO wh)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            var repo = unity.Resolve<CrudRepositoryBase>();
            var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var shippingOrder = repo.GetByID<shipping_order>(shippingorderid);
            // A missing order is not rejected here; the pick detail check below still runs on the
            // id alone.
            if (shippingOrder != null)
            {
                //存在已经被取消的出库单，防止出库单被取消，但出库拣货明细信息没有取消的情况
                if (shippingOrder.IS_CANCEL == "Y")
                {
                    // CuttingOrder is called before the "N" result is returned, so a cancelled
                    // order is still changed by this call even though shipping is refused.
                    unity.Resolve<SonyService>().CuttingOrder(shippingorderid);
                    return new WebApiResult
                    {
                        EXEC_RESULT = "N",
                        ERROR_MSG = string.Format(C.R("ReviewService_000055"), shippingorderid)
                    };
                }
            }
            var shippingPickDetailList = repo.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == shippingorderid);
            if (shippingPickDetailList.Any())
            {
                // Shipping is allowed only when PICK_UDF1 sums above zero and picked plus shipped
                // quantity equals PICK_UDF1 in total, e.g. rows (picked 5, UDF1 "5") and (picked
                // 3, UDF1 "3") sum to 8 with difference 0, while UDF1 "2" on the second leaves 1
                // and fails; a non-numeric UDF1 throws here, outside the try.
                if (shippingPickDetailList.Sum(w => decimal.Parse(string.IsNullOrEmpty(w.PICK_UDF1) ? "0" : w.PICK_UDF1)) > 0 &&
                     shippingPickDetailList.Sum(w => w.PICKED_QTY + w.SHIPPED_QTY - decimal.Parse(string.IsNullOrEmpty(w.PICK_UDF1) ? "0" : w.PICK_UDF1)) == 0m)
                {
                    try
                    {
                        // Any exception from Shipping becomes an "N" result carrying its message
                        // instead of propagating to the caller.
                        Shipping(shippingorderid, wh);
                    }
                    catch (Exception e)
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = e.Message
                        };
                    }
                }
                else
                {
                    return new WebApiResult
                    {
                        EXEC_RESULT = "N",
                        ERROR_MSG = C.R("CustomizationWebApiService_000049")
                    };
                }
            }
            // An order with no pick detail rows skips the quantity check and also returns "Y".
            return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = C.R("CustomizationWebApiService_000050") };
        }

        /// <summary>
        /// 获取分拣信息（SONY客户定制，兼职做是否分拣完的判断）
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="searchModel"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public List<SonyPickQuery> SonyGetPickData(IWmsWorkContext unity, SonyPickQuery searchModel, PageInfo page)
        {
            string searchWhere = string.Empty;
            // Order, wave and external numbers match as substrings with LIKE, while the roll and
            // roll-grid numbers below must equal SO_UDF18 and SO_UDF20 exactly.
            if (!string.IsNullOrEmpty(searchModel.WAVE_ID))
            {
                searchWhere += string.Format(" AND WD.WAVE_ID LIKE '%{0}%'", SonySqlValue(searchModel.WAVE_ID));
            }

            if (!string.IsNullOrEmpty(searchModel.EXTERNAL_ORDER_ID))
            {
                searchWhere += string.Format(" AND SO.EXTERNAL_ORDER_ID LIKE '%{0}%'", SonySqlValue(searchModel.EXTERNAL_ORDER_ID));
            }
            if (!string.IsNullOrEmpty(searchModel.SHIPPING_ORDER_ID))
            {
                searchWhere += string.Format(" AND SPD.SHIPPING_ORDER_ID LIKE '%{0}%'", SonySqlValue(searchModel.SHIPPING_ORDER_ID));
            }
            if (!string.IsNullOrEmpty(searchModel.ROLL_NO))
            {
                searchWhere += string.Format(" AND SU.SO_UDF18 = '{0}'", SonySqlValue(searchModel.ROLL_NO));
            }
            if (!string.IsNullOrEmpty(searchModel.ROLL_GRID_NO))
            {
                searchWhere += string.Format(" AND SU.SO_UDF20 = '{0}'", SonySqlValue(searchModel.ROLL_GRID_NO));
            }
            if (!string.IsNullOrEmpty(searchModel.SKU_ID))
            {
                var whParamter = unity.Resolve<WHConfigQueryDTO>();
                var skuidList = searchModel.SKU_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                // With an owner given, each entry is treated as a barcode and expanded to SKU ids;
                // if no barcode resolves, the raw entries are used as SKU ids instead.
                if (!string.IsNullOrEmpty(searchModel.OWNER_ID))
                {
                    List<string> skuIDList = new List<string>();
                    foreach (var bar in skuidList)
                    {
                        skuIDList.AddRange(CommonMethod.GetSkuIDBySkuBarcode(searchModel.OWNER_ID, bar, whParamter));
                    }
                    if (skuIDList.Any())
                    {
                        skuidList = skuIDList;
                    }
                }
                // Suit picks filter the SKU list on the lot attribute LOT_ATTR01 of sdl rather
                // than on the pick detail SKU_ID.
                if (searchModel.IS_HAS_SUIT)
                {
                    searchWhere += string.Format(" AND sdl.LOT_ATTR01 IN ('{0}')", string.Join("','", skuidList.Select(s => SonySqlValue(s)).ToArray()));
                }
                else
                {
                    searchWhere += string.Format(" AND SPD.SKU_ID IN ('{0}')", string.Join("','", skuidList.Select(s => SonySqlValue(s)).ToArray()));
                }

                // SKU_PROPERTY only narrows the search when SKU_ID is also supplied, because it
                // sits inside the SKU branch.
                if (!string.IsNullOrEmpty(searchModel.SKU_PROPERTY))
                {
                    searchWhere += string.Format(" AND LA.SKU_PROPERTY = '{0}' ", SonySqlValue(searchModel.SKU_PROPERTY));
                }
            }
            // The quantity fields of the search model act as flags: any positive value switches on
            // the matching condition, and the number itself is never put into the SQL.
            if (searchModel.ALLOCATED_QTY > 0)
            {
                searchWhere += " AND SPD.ALLOCATED_QTY > 0 ";
            }

            // When both picked and sown flags are set, only lines with unsown picked quantity
            // remain, e.g. picked 10 and sown 10 is excluded while picked 10 and sown 6 is kept.
            if (searchModel.PICKED_QTY > 0 && searchModel.SOWING_QTY > 0)
            {
                searchWhere += " AND (SPD.PICKED_QTY-SPD.SOWING_QTY) > 0 ";
            }
            else if (searchModel.PICKED_QTY > 0)
            {
                searchWhere += " AND SPD.PICKED_QTY > 0 ";
            }
            else if (searchModel.SOWING_QTY > 0)
            {
                searchWhere += " AND SPD.SOWING_QTY > 0 ";
            }
            // The suit flag always adds one of two opposite LOT_ATTR01 conditions, so suit and
            // non-suit lines never appear in the same result.
            if (searchModel.IS_HAS_SUIT)
            {
                searchWhere += " AND sdl.LOT_ATTR01 IS NOT NULL AND sdl.LOT_ATTR01 != '' ";
            }
            else
            {
                searchWhere += " AND (sdl.LOT_ATTR01 IS NULL OR sdl.LOT_ATTR01 = '') ";
            }

            string pageWhere = string.Empty;
            if (page != null && page.PageSize > 0)
            {
                // Pages are 1-based and use the LIMIT offset,count form, e.g. page 3 of size 20
                // gives LIMIT 40,20; no page or a size of 0 returns all rows.
                pageWhere = string.Format(" LIMIT {0},{1}", (page.CurrentPage - 1) * page.PageSize, page.PageSize);
            }
            // The suit flag also picks the SQL template, and the built conditions and paging fill
            // its two placeholders.
            if (searchModel.IS_HAS_SUIT)
            {
                return unity.Resolve<CrudRepositoryBase>().SqlQuery<SonyPickQuery>(string.Format(SonySql.SONY_SPLIT_SUIT_PICK, searchWhere, pageWhere));
            }
            else
            {
                return unity.Resolve<CrudRepositoryBase>().SqlQuery<SonyPickQuery>(string.Format(SonySql.SONY_SPLIT_PICK, searchWhere, pageWhere));
            }

        }

        /// <summary>
        /// 转义拼接到SQL字符串中的值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SonySqlValue(string value)
        {
            // Backslashes are doubled and single quotes doubled, e.g. O'B\1 becomes O''B\\1, so
            // the value stays inside its quotes; a null value yields null.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 检测出库任务的物料SKU是否有批次信息(当前调用的地方是销售订单且指定的是商品,USERLOT3不为空则判断出库单为指定料号出库)
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="skuid"></param>
        public void SonyNoSerialShipedCheck(string shippingorderid, string skuid, string skuProperty, decimal qty)
        {
            // The repository is resolved from the class-level unity field, not from a container
            // passed in by the caller.
            var repo = unity.Resolve<CrudRepositoryBase>();
            var shippingOrder = repo.GetByID<shipping_order>(shippingorderid);
            if (shippingOrder == null)
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000051"), shippingorderid));
            }
            // Unless SO_UDF23 is "Y", the SKU must have a sku_rule for the order's owner and must
            // not be serial-managed, otherwise the check throws.
            if (string.IsNullOrWhiteSpace(shippingOrder.shipping_udf.SO_UDF23) || "Y" != shippingOrder.shipping_udf.SO_UDF23)
            {
                var skurule = repo.GetByID<sku_rule>(shippingOrder.SKU_OWNER_ID, skuid);
                if (skurule == null)
                {
                    throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000052"), shippingOrder.SKU_OWNER_ID, skuid));
                }
                if ("Y" == skurule.IS_SERIAL)
                {
                    throw new BusinessException(C.R("CustomizationWebApiService_000053"));
                }
            }

            // Only pick rows of this order and SKU whose order status is Picked are counted; a
            // given SKU property narrows them further and is named in the error text.
            var searchExp = new DefaultLambdaExpression<v_shipping_pick_list>(n => n.SHIPPING_ORDER_ID == shippingorderid
         && n.SKU_ID == skuid && n.ORDER_STATUS_SC == OrderStatus.Picked);
            var skupropertyTip = "";
            if (!string.IsNullOrWhiteSpace(skuProperty))
            {
                searchExp.Append(n => n.SKU_PROPERTY == skuProperty);
                skupropertyTip = string.Format(C.R("CustomizationWebApiService_000054,"), skuProperty);
            }
            var pickList = repo.GetByQuery(searchExp.GetExpression());
            if (pickList.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000055"), shippingorderid, skuid, skupropertyTip));
            }
            // Available quantity is picked quantity minus the PICK_UDF2 already checked off,
            // summed over all rows; a non-numeric PICK_UDF2 throws here.
            var totalPickedQty = pickList.Sum(n => n.PICKED_QTY - (string.IsNullOrWhiteSpace(n.PICK_UDF2) ? decimal.Zero : Convert.ToDecimal(n.PICK_UDF2)));
            if (totalPickedQty < qty)
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000056"), totalPickedQty, qty));
            }
            var pickIDs = pickList.Select(n => n.PICK_ID);
            // The pick detail entities for those pick ids are loaded so PICK_UDF2 can be updated
            // on them.
            var shippingPickList = repo.GetByQuery<shipping_pick_detail>(n => pickIDs.Contains(n.PICK_ID));
            var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            decimal udfPickqty = decimal.Zero;
            decimal enableqty = decimal.Zero;
            // The requested quantity is spread over the rows in the order the query returns them,
            // e.g. qty 7 over (picked 5, UDF2 "0") and (picked 4, UDF2 "1") sets UDF2 to "5" then
            // "3" and ends with qty 0.
            foreach (var pickItem in shippingPickList)
            {
                if (qty == decimal.Zero)
                {
                    break;
                }
                // A missing or unparsable PICK_UDF2 is read as 0 here, unlike the summing step
                // above.
                decimal.TryParse(pickItem.PICK_UDF2, out udfPickqty);
                enableqty = CommonMethod.GetDecReduce(pickItem.PICKED_QTY - udfPickqty);
                if (enableqty > qty)
                {
                    udfPickqty += qty;
                    qty = 0;
                }
                else
                {
                    udfPickqty += enableqty;
                    qty -= enableqty;
                }
                pickItem.PICK_UDF2 = udfPickqty.ToString();
            }
            // The commit writes the updated PICK_UDF2 values; nothing before it saves them.
            unitofWork.Commit();
        }

        /// <summary>
        /// Sony客户保存序列号明细
        /// </summary>
        /// <param name="invSerialList"></param>
        public void SonySaveInvSerial(List<InvSerialEditDTO> invSerialList)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var serialNoList = invSerialList.Select(n => n.SERIAL_NO);
            var serialList = repo.GetByQuery<inv_serial>(n => serialNoList.Contains(n.SERIAL_NO));
            var existSerialNoList = serialList.Select(n => n.SERIAL_NO);
            // Serial numbers already in inv_serial are split from new ones, which are sent to
            // SaveInvSerial for insertion.
            var newSerialList = invSerialList.Where(n => !existSerialNoList.Contains(n.SERIAL_NO));
            var execService = unity.Resolve<InboundInfoService>();
            // The explicit transaction covers both the insert of new serials and the update of
            // existing ones, so a failure in either undoes both.
            var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // Each new serial gets a fresh GUID before it is mapped to ImportInvSerialDTO and
                // saved.
                newSerialList.ForEach(s => s.SERIAL_GUID = CommonMethod.GenerateGUID());
                //保存序列号-序列号不足则新增序列号
                var result = execService.SaveInvSerial(WmsAutoMapper.Mapper.Map<List<InvSerialEditDTO>, List<ImportInvSerialDTO>>(newSerialList.ToList(), new List<ImportInvSerialDTO>()).ToList<object>());
                // SaveInvSerial reports problems as a list, so an empty result is the success
                // case.
                if (result.Count == 0)
                {
                    foreach (var serial in serialList)
                    {
                        // If the input lists a serial number more than once, the entry with the
                        // latest UPDATED_DATE supplies the order and order line.
                        var invSerial = invSerialList.Where(n => n.SERIAL_NO == serial.SERIAL_NO).OrderByDescending(n => n.UPDATED_DATE).FirstOrDefault();
                        if (invSerial != null)
                        {
                            // Only serials that existed before the call are marked Shipped here;
                            // newly inserted ones keep what the mapping gave them.
                            serial.SERIAL_STATUS = InvSerialStatus.Shipped;
                            serial.SERIAL_FROM = InvSerialFrom.Shipping;
                            serial.SHIPPING_ORDER_ID = invSerial.SHIPPING_ORDER_ID;
                            serial.ORDER_LINE_ID = invSerial.ORDER_LINE_ID;
                            AutoFillModelData(serial);
                        }
                    }
                    _unitofWork.Commit();
                    // The unit of work commits first so its changes are inside the transaction
                    // before the transaction itself commits.
                    dbTransaction.Commit();
                }
                else
                {
                    string results = string.Empty;
                    foreach (var r in result)
                    {
                        // Each result entry is cast to List<object>, and its last element is taken
                        // as the message; these messages are joined without separators.
                        results += (r as List<object>).Last()?.ToString();
                    }
                    throw new BusinessException(results);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the error list thrown above, rolls back, is logged and
                // is rethrown as a BusinessException carrying only the message.
                dbTransaction.Rollback();
                LogEx.LogError(ex);
                throw new BusinessException((ex.Message ?? ""));
            }
            finally
            {
                dbTransaction.Dispose();
            }
            return;
        }

        #endregion
        #region 物料汇总列表查询
        /// <summary>
        /// Returns one page of the v_inv_move_sumsku_list view, mapped to DTOs.
        /// </summary>
        public List<VInvMoveSumSkuListQueryDTO> GetVinvMoveSumSkuList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var result = new List<VInvMoveSumSkuListQueryDTO>();
            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            var repo = unityContainer.Resolve<CrudRepository<v_inv_move_sumsku_list>>();
            // Area and location permission conditions for the warehouse are added to
            // queryparameters before paging, so the caller's object is changed.
            CommonMethod.SearchAddAuthAreaOrLoc<v_inv_move_sumsku_list>(queryparameters, wh);
            var queryData = repo.GetByPage(queryparameters);
            foreach (var item in queryData)
            {
                var tempitem = new VInvMoveSumSkuListQueryDTO();
                WmsAutoMapper.Mapper.Map(item, tempitem);
                // ToConvertValue returns a converted DTO, which replaces the mapped one in the
                // result.
                tempitem = tempitem.ToConvertValue<VInvMoveSumSkuListQueryDTO>();
                result.Add(tempitem);
            }
            return result;
        }
        #endregion
    }
}
