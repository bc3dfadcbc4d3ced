/*
 * Builds SQL filter fragments for inventory-count queries and checks count details against a count
 * rule's excluded SKU lifecycles. The two filter builders read either a count-plan model or a scan
 * request and append one " AND ..." condition per filled field to a StringBuilder the caller owns.
 * Text values pass through EscapeSqlValue first, dates go through StrUtils.DB_ToDate, and numbers
 * are written in directly. Because every fragment starts with AND, the caller's SQL must already
 * have a WHERE clause with at least one condition in front of it. On the lifecycle side,
 * FilterSkusByRule quietly drops details that fail the check, while the list overload of
 * CheckSkuValidInRule throws on the first one that fails. Both first register the SKU ids with the
 * owner cache and then look each SKU up there.
 */
using Autofac;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DapperHelper;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ServiceReference;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using SCM.Contract.Cloud;
using SCM.Contract.ConvertValue.Configration;
using SCM.Contract.ConvertValue.WMS7;
using SCM.Contract.Log;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7;
using SCM.Contract.WebApi;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Request;
using SCM.Contract.WMS7.Response;
using SCM.Contract.WMS7.Response.ExtendObject;
using SCM.Contract.WMS7.Response.OutboundInfo;
using SCM.Contract.WMS7.Response.ResultObject;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.ConvertValue.WMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.ExtendObject;
using SCM.WMS7.Model.Models.ExtendObject.OutboundInfo;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 转义拼接到SQL语句中的字符串值
        /// </summary>
        /// <param name="value"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        private static string EscapeSqlValue(string value, scmwmsContext context)
        {
            // Null and empty strings come back unchanged, so "" still makes an empty literal ''
            // and never reaches the provider check.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Doubling each single quote keeps the value inside the quotes that callers wrap
            // around it. For example, A'B becomes A''B.
            string escaped = value.Replace("'", "''");
            // The null-conditional chain lets a null context through: the provider name is then
            // null and only the quote doubling is done.
            string providerName = context?.Database?.ProviderName;
            // The test is a case-insensitive substring search for "MySql" anywhere in the provider
            // name. Any provider whose name does not contain that text gets quote doubling only.
            if (providerName != null && providerName.IndexOf("MySql", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // MySQL treats a backslash inside a string literal as an escape character by
                // default, so it is doubled there. On MySQL, A'B\C becomes A''B\\C. On other
                // providers it stays A''B\C.
                escaped = escaped.Replace("\\", "\\\\");
            }
            return escaped;
        }

        /// <summary>
        /// 构造动态语句
        /// </summary>
        /// <param name="invCountModel"></param>
        /// <param name="condWhereSql"></param>
        /// <param name="context"></param>
        private void BuildFSTWhereSqlFromInvcount(inv_count invCountModel, ref StringBuilder condWhereSql, scmwmsContext context)
        {
            // Each field adds its condition only when it has a value. An empty or null field puts
            // no restriction on that column, and an all-empty model adds nothing at all.
            if (!string.IsNullOrEmpty(invCountModel.RECEIPT_ID))
            {
                // Receipt, vendor and external lot are exact matches. The lot attributes below
                // them use substring LIKE matches instead.
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.RECEIPT_ID = '{0}'", EscapeSqlValue(invCountModel.RECEIPT_ID, context));
            }

            if (!string.IsNullOrEmpty(invCountModel.VENDOR_ID))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.VENDOR_ID = '{0}'", EscapeSqlValue(invCountModel.VENDOR_ID, context));
            }

            if (!string.IsNullOrEmpty(invCountModel.EXTERNAL_LOT))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.EXTERNAL_LOT = '{0}'", EscapeSqlValue(invCountModel.EXTERNAL_LOT, context));
            }

            if (invCountModel.PRODUCE_DATE != null)
            {
                // No quotes are put around the StrUtils.DB_ToDate result, so that result must
                // already be a complete SQL date expression. The condition is an equality test, so
                // it only matches rows whose stored value equals the produced expression exactly.
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.PRODUCE_DATE = {0}", StrUtils.DB_ToDate(invCountModel.PRODUCE_DATE, context));
            }
            if (invCountModel.EXPIRE_DATE != null)
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.EXPIRE_DATE = {0}", StrUtils.DB_ToDate(invCountModel.EXPIRE_DATE, context));
            }

            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR01))
            {
                // The value is wrapped in % on both sides, so it matches anywhere in the column.
                // For example, LOT_ATTR01 = "AB" appends " AND LOT_ATTRIBUTE.LOT_ATTR01 LIKE
                // '%AB%'", which matches both "XABY" and "AB".
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR01 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR01, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR02))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR02 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR02, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR03))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR03 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR03, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR04))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR04 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR04, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR05))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR05 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR05, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR06))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR06 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR06, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR07))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR07 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR07, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR08))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR08 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR08, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR09))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR09 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR09, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR10))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR10 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR10, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR11))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR11 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR11, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR12))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR12 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR12, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR13))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR13 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR13, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR14))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR14 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR14, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR15))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR15 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR15, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR16))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR16 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR16, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR17))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR17 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR17, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR18))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR18 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR18, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR19))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR19 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR19, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR20))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR20 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR20, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR21))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR21 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR21, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR22))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR22 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR22, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR23))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR23 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR23, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR24))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR24 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR24, context));
            }
            if (!string.IsNullOrEmpty(invCountModel.LOT_ATTR25))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR25 LIKE '%{0}%'", EscapeSqlValue(invCountModel.LOT_ATTR25, context));
            }
            // Convert.ToDateTime(null) returns DateTime.MinValue. A value of MinValue is therefore
            // treated as unset, just like null, and adds no condition.
            if (invCountModel.LOT_ATTR26 != null && invCountModel.LOT_ATTR26 != Convert.ToDateTime(null))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR26 = {0}", StrUtils.DB_ToDate(invCountModel.LOT_ATTR26, context));
            }
            if (invCountModel.LOT_ATTR27 != null && invCountModel.LOT_ATTR27 != Convert.ToDateTime(null))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR27 = {0}", StrUtils.DB_ToDate(invCountModel.LOT_ATTR27, context));
            }
            // Attributes 28 to 30 filter only when they are greater than zero, so zero or a
            // negative value never narrows the query. The number is written inside quotes as a
            // string literal. For example, 5 gives LOT_ATTR28 = '5'.
            if (invCountModel.LOT_ATTR28 != null && invCountModel.LOT_ATTR28 > 0)
            {
                // Numbers are not sent through EscapeSqlValue. Their text form contains no quote
                // characters.
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR28 = '{0}'", invCountModel.LOT_ATTR28);
            }
            if (invCountModel.LOT_ATTR29 != null && invCountModel.LOT_ATTR29 > 0)
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR29 = '{0}'", invCountModel.LOT_ATTR29);
            }
            if (invCountModel.LOT_ATTR30 != null && invCountModel.LOT_ATTR30 > 0)
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR30 = '{0}'", invCountModel.LOT_ATTR30);
            }

            if (!string.IsNullOrEmpty(invCountModel.FACTORY_CODE))
            {
                // Factory code and storage location are substring LIKE matches, just like the text
                // lot attributes.
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.FACTORY_CODE LIKE '%{0}%'", EscapeSqlValue(invCountModel.FACTORY_CODE, context));
            }

            if (!string.IsNullOrEmpty(invCountModel.STORAGE_LOCATION))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.STORAGE_LOCATION LIKE '%{0}%'", EscapeSqlValue(invCountModel.STORAGE_LOCATION, context));
            }
        }

        /// <summary>
        /// Fails with a business exception when the detail list is null or has no entries. Callers
        /// use it as a guard before working with count details.
        /// </summary>
        private void CheckInvCountDetails(List<inv_count_detail> details)
        {
            if (details == null || details.Count == 0)
            {
                throw new BusinessException(C.R("InvInfoService_000489"));
            }
        }

        /// <summary>
        /// Builds the same kind of AND chain from a scan request. The inventory columns on
        /// INV_LOT_LOC_LPN_CASE are exact matches, and the lot-attribute columns follow the same
        /// patterns as the count-plan builder. The location is passed in as its own loc argument
        /// instead of being read from scanInfo.
        /// </summary>
        private void BuildFSTWhereSqlFromScanInfo(SCM.WMS7.DTO.Other.InvCountScanPara scanInfo, ref StringBuilder condWhereSql, scmwmsContext context, string loc)
        {
            // The joined SQL must expose both INV_LOT_LOC_LPN_CASE and LOT_ATTRIBUTE under these
            // names, because conditions on either table can appear.
            if (!string.IsNullOrEmpty(scanInfo.skuid))
            {
                condWhereSql.AppendFormat(" AND  INV_LOT_LOC_LPN_CASE.SKU_ID = '{0}'", EscapeSqlValue(scanInfo.skuid, context));
            }

            if (!string.IsNullOrEmpty(scanInfo.lot))
            {
                condWhereSql.AppendFormat(" AND  INV_LOT_LOC_LPN_CASE.LOT = '{0}'", EscapeSqlValue(scanInfo.lot, context));
            }

            if (!string.IsNullOrEmpty(scanInfo.lpnId))
            {
                condWhereSql.AppendFormat(" AND  INV_LOT_LOC_LPN_CASE.LPN_ID = '{0}'", EscapeSqlValue(scanInfo.lpnId, context));
            }

            // An empty or null loc adds no location filter, so the query can then match rows in
            // any location.
            if (!string.IsNullOrEmpty(loc))
            {
                condWhereSql.AppendFormat(" AND  INV_LOT_LOC_LPN_CASE.LOC = '{0}'", EscapeSqlValue(loc, context));
            }

            if (!string.IsNullOrEmpty(scanInfo.keylot))
            {
                condWhereSql.AppendFormat(" AND  INV_LOT_LOC_LPN_CASE.KEY_LOT = '{0}'", EscapeSqlValue(scanInfo.keylot, context));
            }

            if (!string.IsNullOrEmpty(scanInfo.caseid))
            {
                condWhereSql.AppendFormat(" AND  INV_LOT_LOC_LPN_CASE.CASE_ID = '{0}'", EscapeSqlValue(scanInfo.caseid, context));
            }

            if (!string.IsNullOrEmpty(scanInfo.skuproperty))
            {
                condWhereSql.AppendFormat(" AND  INV_LOT_LOC_LPN_CASE.SKU_PROPERTY = '{0}'", EscapeSqlValue(scanInfo.skuproperty, context));
            }

            // From this point on, the conditions target LOT_ATTRIBUTE columns, using the same
            // exact, LIKE and date-equality forms as BuildFSTWhereSqlFromInvcount.
            if (!string.IsNullOrEmpty(scanInfo.receiptid))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.RECEIPT_ID = '{0}'", EscapeSqlValue(scanInfo.receiptid, context));
            }

            if (!string.IsNullOrEmpty(scanInfo.externallot))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.EXTERNAL_LOT = '{0}'", EscapeSqlValue(scanInfo.externallot, context));
            }

            if (scanInfo.producedate != null)
            {
                // Produce and expire dates are checked only for null here. A DateTime.MinValue
                // value would still be turned into a condition.
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.PRODUCE_DATE = {0}", StrUtils.DB_ToDate(scanInfo.producedate, context));
            }
            if (scanInfo.expiredate != null)
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.EXPIRE_DATE = {0}", StrUtils.DB_ToDate(scanInfo.expiredate, context));
            }

            // Scan lot attributes 01 to 25 are substring matches. For example, lotattr03 = "X"
            // appends LOT_ATTR03 LIKE '%X%'.
            if (!string.IsNullOrEmpty(scanInfo.lotattr01))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR01 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr01, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr02))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR02 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr02, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr03))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR03 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr03, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr04))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR04 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr04, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr05))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR05 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr05, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr06))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR06 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr06, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr07))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR07 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr07, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr08))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR08 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr08, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr09))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR09 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr09, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr10))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR10 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr10, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr11))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR11 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr11, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr12))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR12 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr12, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr13))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR13 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr13, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr14))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR14 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr14, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr15))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR15 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr15, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr16))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR16 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr16, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr17))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR17 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr17, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr18))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR18 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr18, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr19))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR19 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr19, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr20))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR20 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr20, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr21))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR21 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr21, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr22))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR22 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr22, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr23))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR23 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr23, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr24))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR24 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr24, context));
            }
            if (!string.IsNullOrEmpty(scanInfo.lotattr25))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR25 LIKE '%{0}%'", EscapeSqlValue(scanInfo.lotattr25, context));
            }
            // Unlike the date filters above, attributes 26 and 27 here are formatted by
            // AppendFormat's default conversion of the value and wrapped in quotes, not passed
            // through StrUtils.DB_ToDate. The text that reaches the SQL therefore follows the
            // current culture's date format.
            if (scanInfo.lotattr26 != null && scanInfo.lotattr26 != Convert.ToDateTime(null))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR26 = '{0}'", scanInfo.lotattr26);
            }
            if (scanInfo.lotattr27 != null && scanInfo.lotattr27 != Convert.ToDateTime(null))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR27 = '{0}'", scanInfo.lotattr27);
            }
            // As with the count-plan builder, a value of zero or less is skipped, and the number
            // is written as a quoted literal.
            if (scanInfo.lotattr28 != null && scanInfo.lotattr28 > 0)
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR28 = '{0}'", scanInfo.lotattr28);
            }
            if (scanInfo.lotattr29 != null && scanInfo.lotattr29 > 0)
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR29 = '{0}'", scanInfo.lotattr29);
            }
            if (scanInfo.lotattr30 != null && scanInfo.lotattr30 > 0)
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.LOT_ATTR30 = '{0}'", scanInfo.lotattr30);
            }

            if (!string.IsNullOrEmpty(scanInfo.factorycode))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.FACTORY_CODE LIKE '%{0}%'", EscapeSqlValue(scanInfo.factorycode, context));
            }

            if (!string.IsNullOrEmpty(scanInfo.storagelocation))
            {
                condWhereSql.AppendFormat(" AND LOT_ATTRIBUTE.STORAGE_LOCATION LIKE '%{0}%'", EscapeSqlValue(scanInfo.storagelocation, context));
            }
        }

        /// <summary>
        /// Removes from the list every count detail whose SKU has a lifecycle the rule excludes. It
        /// does this without raising an error. Details whose SKU is not found stay in the list.
        /// </summary>
        private void FilterSkusByRule(Common.CacheOwnerInfo ownerInfo, inv_count_rule rule, IList<inv_count_detail> details)
        {
            // A null or empty list returns at once, before any cache registration or dictionary
            // lookup.
            if (details == null || details.Count == 0)
            {
                return;
            }
            // A detail's effective owner is SKU_OWNER_ID when that is set and OWNER_ID otherwise.
            // The same choice is made again in the loop below, so registration and lookup use the
            // same owner.
            var owner_skus = details.GroupBy(g => string.IsNullOrEmpty(g.SKU_OWNER_ID) ? g.OWNER_ID : g.SKU_OWNER_ID);
            foreach (var owner_sku in owner_skus)
            {
                // Each owner group registers the SKU ids of the whole detail list, not just its
                // own group's. For example, details (O1, S1) and (O2, S2) register S1 and S2 under
                // both O1 and O2.
                ownerInfo.AddSkus(owner_sku.Key, details.Select(s => s.SKU_ID).ToArray());
            }
            // Maps lifecycle codes to display names for the error message. When a code has no
            // entry, the raw code is shown instead.
            var dic = ((IConvertValue)ConvertValueRegister.ResolveConvertValue<IPrivateSysCodeConvert>()).GetConvertDictionary("LifeCycleType");
            List<string> liefCycleNoCountedList = new List<string>();
            // An empty rule value leaves the excluded list empty, so no SKU is excluded. The split
            // is on bare commas with no trimming: "A, B" yields "A" and " B", and " B" does not
            // match a lifecycle of "B".
            if (!string.IsNullOrEmpty(rule.LIEF_CYCLE_NO_COUNTED))
            {
                liefCycleNoCountedList = rule.LIEF_CYCLE_NO_COUNTED.Split(',').ToList();
            }

            // 遍历去取对应的货品信息，
            var removedCodes = new List<inv_count_detail>();
            // Removals are collected and applied after the loop, because removing items from the
            // list while enumerating it would break the enumeration.
            foreach (var d in details)
            {
                try
                {
                    var SKU_OWNER_ID = string.IsNullOrEmpty(d.SKU_OWNER_ID) ? d.OWNER_ID : d.SKU_OWNER_ID;
                    // A null result means the SKU is not in the cache. That detail is kept and is
                    // not checked.
                    sku skuModel = ownerInfo.GetSku(SKU_OWNER_ID, d.SKU_ID, false);
                    if (skuModel == null)
                    {
                        continue;
                    }
                    // This overload throws a BusinessException when the lifecycle is excluded, and
                    // that exception is what marks the detail for removal.
                    CheckSkuValidInRule(ownerInfo, liefCycleNoCountedList, dic, skuModel);
                }
                catch
                {
                    // Any exception from the lookup or the check lands here, so a detail is also
                    // dropped when the lookup itself throws, not only when its lifecycle is
                    // excluded.
                    removedCodes.Add(d);
                }
            }
            if (removedCodes.Count > 0)
            {
                details.RemoveAll(removedCodes);
            }
        }

        /// <summary>
        /// The throwing form of the lifecycle check. It validates a whole detail list against the
        /// rule and stops at the first excluded SKU, so one bad SKU fails the entire list.
        /// </summary>
        private void CheckSkuValidInRule(Common.CacheOwnerInfo ownerInfo, inv_count_rule rule, IList<inv_count_detail> details)
        {
            // With no excluded lifecycles configured, it returns before touching the cache. A null
            // rule would fail here, because its field is read without a null check.
            if (string.IsNullOrEmpty(rule.LIEF_CYCLE_NO_COUNTED))
            {
                return;
            }
            if (details == null || details.Count == 0)
            {
                return;
            }
            // Each detail uses SKU_OWNER_ID when it is set and falls back to OWNER_ID, and is
            // looked up under that owner.
            var ownerSkus = details.Select(n => new { OwnerId = string.IsNullOrEmpty(n.SKU_OWNER_ID) ? n.OWNER_ID : n.SKU_OWNER_ID, n.SKU_ID }).Distinct().ToList();
            // Every distinct SKU id is registered under every distinct owner, whichever owner the
            // id actually came from.
            var skuIds = details.Select(n => n.SKU_ID).Distinct().ToList();
            // Distinct on the anonymous type compares both OwnerId and SKU_ID by value, so a
            // duplicate owner and SKU pair is kept only once.
            foreach (var ownerId in ownerSkus.Select(n => n.OwnerId).Distinct())
            {
                ownerInfo.AddSkus(ownerId, skuIds.ToArray());
            }

            // Only the display text in the error message depends on this dictionary. When a code
            // is missing from it, the raw lifecycle code is shown instead.
            var dic = ((IConvertValue)ConvertValueRegister.ResolveConvertValue<IPrivateSysCodeConvert>()).GetConvertDictionary("LifeCycleType");

            // Each distinct owner and SKU pair is checked once. The first excluded one stops the whole check with
            // a business error coded INVCOUNT000001, which holds the SKU id and the lifecycle's
            // display name.
            foreach (var ownerSku in ownerSkus)
            {
                var skuId = ownerSku.SKU_ID;
                // A missing SKU, or one with an empty lifecycle, is skipped, so it can never cause
                // a rejection.
                var skuModel = ownerInfo.GetSku(ownerSku.OwnerId, skuId, false);
                if (skuModel == null || string.IsNullOrEmpty(skuModel.LIEF_CYCLE))
                {
                    continue;
                }
                // The rule string is split again for each pair, using the same exact, untrimmed,
                // case-sensitive matching as FilterSkusByRule. For example, with rule "OBS,STOP",
                // a SKU with lifecycle "OBS" throws, and one with "obs" passes.
                if (rule.LIEF_CYCLE_NO_COUNTED.Split(',').Contains(skuModel.LIEF_CYCLE))
                {
                    // The error carries three format arguments: the SKU id, the localised label
                    // for LIEF_CYCLE, and the lifecycle's display name or raw code.
                    throw new BusinessException(string.Format(C.R("InvInfoService_000490"), skuId, C.R("LIEF_CYCLE"), dic.ContainsKey(skuModel.LIEF_CYCLE) ? dic[skuModel.LIEF_CYCLE] : skuModel.LIEF_CYCLE), "INVCOUNT000001");
                }

            }

        }

        /// <summary>
        /// 检查SKU的生命周期是否符合盘点规则
        /// </summary>
        /// <param name="ownerInfo"></param>
        /// <param name="liefCycleNoCountedList">盘点规则对应的生命周期集合</param>
        /// <param name="dic"></param>
        /// <param name="skuModel"></param>
        private void CheckSkuValidInRule(Common.CacheOwnerInfo ownerInfo, List<string> liefCycleNoCountedList, Dictionary<string, string> dic, sku skuModel)
        {
            // A SKU with no lifecycle always passes, whatever the rule says.
            if (string.IsNullOrEmpty(skuModel.LIEF_CYCLE))
            {
                return;
            }
            // Contains on the list is an exact, case-sensitive string match against the split rule
            // entries. The ownerInfo parameter is not read in this overload.
            if (liefCycleNoCountedList.Contains(skuModel.LIEF_CYCLE))
            {
                // The message and error code are the same as in the list overload, so callers can
                // handle both paths in the same way. FilterSkusByRule depends on this throw to
                // decide which details to remove.
                throw new BusinessException(string.Format(C.R("InvInfoService_000490"), skuModel.SKU_ID, C.R("LIEF_CYCLE"), dic.ContainsKey(skuModel.LIEF_CYCLE) ? dic[skuModel.LIEF_CYCLE] : skuModel.LIEF_CYCLE), "INVCOUNT000001");
            }
        }

        /// <summary>
        /// 初始生成二盘记录(指定任务)
        /// </summary>
        /// <param name="invCountId">盘点计划ID</param>
        /// <param name="taskId">盘点作业ID</param>
        public void GenSecondCountDetailByTask(string invCountId, string taskId)
        {
            // Passes a filter that selects the details whose INVCOUNT_TASK_ID equals taskId. A
            // null taskId selects details whose task id is also null.
            GenSecondCountDetailNew(invCountId, n => n.INVCOUNT_TASK_ID == taskId);
        }
    }
}
