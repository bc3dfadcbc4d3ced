/*
 * Validates warehouse shipping-review scans and builds filtered SQL queries for review/load pick
 * lines and production picks. CheckInvSerial loads the order's pending pick lines through
 * GetShippingReviewData and checks the scanned code against new serial stock. GetShippingLoadData
 * and GetProductionPickData append " AND ..." fragments into LFSql templates through
 * string.Format. Every user-supplied value passes through EscapeSqlLiteral before it enters a
 * quoted literal. Each method resolves its own CrudRepositoryBase from unity, so no state is
 * shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autofac;
using Quantum.FrameWorkCore.BaseClass.DTO.Result;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Operator;

using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service.Feature;
using SCM.WMS7.DTO.Query;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Transaction;
using Dapper;
using Quantum.Framework.Core;
using Quantum.Framework.Core.WorkContext;
using Quantum.Framework.Infrastructure;
using SCM.RoleManage;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.DTO.Param;
using Quantum.FrameworkCore;
using Quantum.FrameWorkCore.BaseClass.LF;
using Quantum.FrameWorkCore.BaseClass.Refluection;
using Quantum.FrameWorkCore.Caching;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MyExpression;
using Quantum.FrameWorkCore.Other.Tuple;
using SCM.Cloud;
using SCM.Configration;
using SCM.WMS7.Model.ViewModels;
using Quantum.FrameWorkCore.CONSTANTS;
using SCM.RoleManage.Common;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础数据管理
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 复核相关

        #region 扫描序列号

        /// <summary>
        /// 复核扫描序列号
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public void CheckInvSerial(ShippingReviewApiEditDTO query)
        {
            var db = unity.Resolve<CrudRepositoryBase>();
            LogEx.LogInfo("CheckInvSerial 查询拣货明细开始时间" + DateTime.Now.ToString());
            // Only lines with PICKED_QTY above REVIEWED_QTY come back, so an order whose SKU is
            // fully reviewed ends at the next exception.
            var details = GetShippingReviewData(query);
            LogEx.LogInfo("CheckInvSerial 查询拣货明细结束时间" + DateTime.Now.ToString());

            if (StringHelper.IsEmpty(details))
            {
                throw new Exception("未查找到拣货明细!");
            }

            var serialNo = query.SERIAL_NO;
            // The scanned value may be a pallet (LPN_ID), a case (CASE_ID) or a single serial, so
            // one query matches any of the three, limited to this SKU and New status.
            var invSList = db.GetByQuery<inv_serial>(x =>
                x.SKU_ID == query.SKU_ID && x.SERIAL_STATUS == InvSerialStatus.New &&
                (x.LPN_ID == serialNo || x.CASE_ID == serialNo || x.SERIAL_NO == serialNo));
            if (StringHelper.IsEmpty(invSList))
            {
                throw new Exception("该序列号未匹配到库存!");
            }

            var hasLpnId = invSList.Any(x => x.LPN_ID == serialNo);
            var hasCaseId = invSList.Any(x => x.CASE_ID == serialNo);
            // A pallet or case code stands for many serials, so each pick line's pending quantity
            // must cover them. A single serial only has to match some pick line.
            if (hasLpnId || hasCaseId)
            {
                //这里比较拣货数量和QR或者TrayId序列号对应的数量，如果不等，弹出提示
                details.ForEach(d =>
                {
                    // Serials are matched to the pick line by produce date, external lot and
                    // shifted attributes: the serial's LOT_ATTR06 against the line's LOT_ATTR05,
                    // and LOT_ATTR07 against LOT_ATTR06.
                    var serialQty = invSList.Where(x => x.PRODUCE_DATE == d.PRODUCE_DATE
                                                    && x.EXTERNAL_LOT == d.EXTERNAL_LOT
                                                    && x.LOT_ATTR06 == d.LOT_ATTR05
                                                    && x.LOT_ATTR07 == d.LOT_ATTR06).Count();
                    var shippedQty = d.PICKED_QTY - d.REVIEWED_QTY;
                    // With 10 picked and 6 reviewed, 4 are pending. A pallet holding 5 matching
                    // serials then throws. When a code matches both an LPN and a case, the pallet
                    // message wins.
                    if (shippedQty < serialQty)
                    {
                        if (hasLpnId)
                        {
                            throw new Exception("该托盘序列号库存数量与待复核数量不一致，请按箱复核");
                        }
                        else if (hasCaseId)
                        {
                            throw new Exception("该箱码序列号库存数量与待复核数量不一致，请按QR复核");
                        }
                    }
                });
            }
            else
            {
                // Only the first matching row is checked. For a plain serial code the query
                // normally yields one row.
                var serialInfo = invSList.First();
                if (!details.Any(p => p.PRODUCE_DATE == serialInfo.PRODUCE_DATE &&
                                        p.LOT_ATTR05 == serialInfo.LOT_ATTR06 &&
                                        p.LOT_ATTR06 == serialInfo.LOT_ATTR07 &&
                                        p.EXTERNAL_LOT == serialInfo.EXTERNAL_LOT))
                {
                    throw new Exception("该序列号库存无对应拣货信息");
                }
            }

        }

        #endregion

        #region 查询拣货对应的数据

        /// <summary>
        /// 根据查询条件查询拣货明细
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public List<ShippingReviewApiEditDTO> GetShippingLoadData(ShippingReviewApiEditDTO query)
        {
            var db = unity.Resolve<CrudRepositoryBase>();

            WHConfigQueryDTO conn = unity.Resolve<WHConfigQueryDTO>();

            var sqlCondition = new StringBuilder();

            if (!string.IsNullOrEmpty(query.SHIPPING_ORDER_ID))
            {
                // Every condition starts with " AND ", so the template at {0} must already hold a
                // WHERE clause to attach them to.
                sqlCondition.AppendFormat(" AND SPD.SHIPPING_ORDER_ID = '{0}'", EscapeSqlLiteral(query.SHIPPING_ORDER_ID));
            }

            if (!string.IsNullOrEmpty(query.SKU_ID))
            {
                // With an owner, the value is treated as a barcode and resolved to SKU ids. If
                // none resolve, no SKU filter is added at all. Without an owner, the value may
                // match a SKU, serial, LPN or case id.
                if (!string.IsNullOrEmpty(query.OWNER_ID))
                {
                    var skus = CommonMethod.GetSkuIDBySkuBarcode(query.OWNER_ID, query.SKU_ID, conn);
                    if (skus.Any())
                    {
                        sqlCondition.AppendFormat(" AND SPD.SKU_ID IN ('{0}')", string.Join("','", skus.Select(EscapeSqlLiteral).ToArray()));
                    }
                }
                else
                {
                    sqlCondition.AppendFormat(" AND (SPD.SKU_ID = '{0}' OR SSDH.SERIAL_NO = '{0}' OR SPD.LPN_ID = '{0}' OR SPD.CASE_ID = '{0}')", EscapeSqlLiteral(query.SKU_ID));
                }
            }

            // When both flags are set, one remaining-quantity condition replaces the two separate
            // ones. For example, picked 5, shipped 0 and reviewed 5 gives 0 and is excluded.
            if (query.PICKED_QTY > 0 && query.REVIEWED_QTY > 0)
            {
                sqlCondition.Append(" AND (SPD.PICKED_QTY + SPD.SHIPPED_QTY  - SPD.REVIEWED_QTY) > 0 ");
            }
            else
            {
                if (query.PICKED_QTY > 0)
                {
                    sqlCondition.Append(" AND SPD.PICKED_QTY > 0");
                }
                if (query.REVIEWED_QTY > 0)
                {
                    sqlCondition.Append(" AND SPD.REVIEWED_QTY > 0");
                }
            }

            if (!string.IsNullOrEmpty(query.IS_SERIAL))
            {
                sqlCondition.AppendFormat(" AND SR.IS_SERIAL = '{0}'", EscapeSqlLiteral(query.IS_SERIAL));
            }

            if (!string.IsNullOrEmpty(query.IS_LOAD))
            {
                sqlCondition.AppendFormat(" AND SPD.IS_LOAD = '{0}'", EscapeSqlLiteral(query.IS_LOAD));
            }

            if (!string.IsNullOrEmpty(query.EQUIPMENT_NO))
            {
                sqlCondition.AppendFormat(" AND SPD.PICK_UDF3 = '{0}'", EscapeSqlLiteral(query.EQUIPMENT_NO));
            }

            if (!string.IsNullOrEmpty(query.CARRIER_ID))
            {
                sqlCondition.AppendFormat(" AND SPD.PICK_UDF1 = '{0}'", EscapeSqlLiteral(query.CARRIER_ID));
            }

            var sql = string.Format(LFSql.LF_ORDER_LIST, sqlCondition.ToString());

            var result = db.SqlQuery<ShippingReviewApiEditDTO>(sql);

            if (result.Any())
            {
                // Distinct order ids are escaped and joined as 'A','B', ready for an IN ('{0}') in
                // the load template.
                var shippingOrderIds = string.Join("','", result.Select(x => x.SHIPPING_ORDER_ID).Distinct().Select(EscapeSqlLiteral).ToArray());
                var serialLoads = db.SqlQuery<ShippingReviewApiEditDTO>(string.Format(LFSql.LF_ORDER_LOAD, shippingOrderIds));

                if (serialLoads.Any())
                {
                    foreach (var item in serialLoads)
                    {
                        // Each load row's serial load quantity is spread over review lines of the
                        // same SKU that are not yet loaded. The lines must also have a matching or
                        // empty PICK_ID. Load rows without a quantity or PICK_ID are skipped.
                        var loadQty = item.SERIAL_LOAD_QTY;
                        if (loadQty == 0) continue;
                        if (string.IsNullOrEmpty(item.PICK_ID)) continue;
                        // ToList takes a snapshot of the matching lines. The updates change the
                        // objects inside result, so the returned list carries them.
                        foreach (var d in result.Where(x => (string.IsNullOrEmpty(x.PICK_ID) || x.PICK_ID == item.PICK_ID) && x.SKU_ID == item.SKU_ID && x.IS_LOAD == YESORNO.NO).ToList())
                        {
                            // A line's room is REVIEWED_QTY minus GENERAL_LOAD_QTY. With loadQty 7
                            // and two lines of room 5 and 4, the first gets 5 and the second 2,
                            // then the loop stops. SERIAL_LOAD_QTY is added to, not replaced.
                            if (d.REVIEWED_QTY - d.GENERAL_LOAD_QTY != 0)
                            {
                                if (loadQty > d.REVIEWED_QTY - d.GENERAL_LOAD_QTY)
                                {
                                    d.SERIAL_LOAD_QTY += d.REVIEWED_QTY - d.GENERAL_LOAD_QTY;
                                    loadQty = loadQty - (d.REVIEWED_QTY - d.GENERAL_LOAD_QTY);
                                }
                                else
                                {
                                    d.SERIAL_LOAD_QTY += loadQty;
                                    loadQty = 0;
                                }
                                if (loadQty <= 0) break;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 查询生产领料标签拣货对应信息
        /// </summary>
        public List<ProductionPickApiQueryDTO> GetProductionPickData(ProductionPickApiQueryDTO query, PageInfo page)
        {
            var db = unity.Resolve<CrudRepositoryBase>();

            WHConfigQueryDTO conn = unity.Resolve<WHConfigQueryDTO>();

            // sqlWheres goes into template slot {0} and sqlOrders into {1}, which suggests
            // separate filter locations within LF_PRODUCTION_PICK.
            var sqlWheres = new StringBuilder();
            var sqlOrders = new StringBuilder();
            if (!string.IsNullOrEmpty(query.PRODUCTION_ID))
            {
                // Comma lists are split with empty entries dropped, so "P1,,P2" becomes IN
                // ('P1','P2').
                sqlWheres.AppendFormat(" AND PRODUCTION_ID IN ('{0}')", string.Join("','", query.PRODUCTION_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlLiteral).ToArray()));
            }
            if (!string.IsNullOrEmpty(query.OWNER_ID))
            {
                sqlOrders.AppendFormat(" AND O.OWNER_ID = '{0}' ", EscapeSqlLiteral(query.OWNER_ID));
            }

            if (!string.IsNullOrEmpty(query.AREA_ID))
            {
                if (query.AREA_ID.Contains(","))
                {
                    sqlOrders.AppendFormat(" AND AD.AREA_ID IN ('{0}')", string.Join("','", query.AREA_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlLiteral).ToArray()));
                }
                else
                {
                    sqlOrders.AppendFormat(" AND AD.AREA_ID IN ('{0}')", string.Join("','", query.AREA_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlLiteral).ToArray()));
                }
            }
            else
            {
                // AREA_ID is required. Without it the method returns an empty list and never
                // queries.
                return new List<ProductionPickApiQueryDTO>();
            }

            if (!string.IsNullOrEmpty(query.PRODUCTION_LINE))
            {
                sqlWheres.AppendFormat(" AND PRODUCTION_LINE IN ('{0}')", string.Join("','", query.PRODUCTION_LINE.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(EscapeSqlLiteral).ToArray()));
            }

            if (!string.IsNullOrEmpty(query.ORDER_TYPE))
            {
                sqlWheres.AppendFormat(" AND ORDER_TYPE = '{0}'", EscapeSqlLiteral(query.ORDER_TYPE));
            }

            var sqlLimit = new StringBuilder();
            if (page != null)
            {
                // CurrentPage counts from 1, so page 3 of size 20 gives LIMIT 40,20. A null page
                // leaves slot {2} empty and returns every row.
                sqlLimit.AppendFormat(" LIMIT {0},{1} ", (page.CurrentPage - 1) * page.PageSize, page.PageSize);
            }

            var sql = string.Format(LFSql.LF_PRODUCTION_PICK, sqlWheres.ToString(), sqlOrders.ToString(), sqlLimit.ToString());
            return db.SqlQuery<ProductionPickApiQueryDTO>(sql);
        }

        /// <summary>
        /// 转义SQL字符串常量中的特殊字符
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            // Backslashes are doubled first, then single quotes are doubled, so O'Brien becomes
            // O''Brien. A null value returns null.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        #endregion

        #endregion

        /// <summary>The order's pick lines of the SKU that still wait for review (picked more than reviewed).</summary>
        private List<v_shipping_pick_list> GetShippingReviewData(ShippingReviewApiEditDTO query)
        {
            return unity.Resolve<CrudRepositoryBase>().GetByQuery<v_shipping_pick_list>(p => p.SHIPPING_ORDER_ID == query.SHIPPING_ORDER_ID
                && p.SKU_ID == query.SKU_ID && p.PICKED_QTY > p.REVIEWED_QTY);
        }
    }
}
