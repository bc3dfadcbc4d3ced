/*
 * Builds the pick list for production orders of types ASSEMBLY, DISASSEMBLY and VAS. It turns the
 * caller's order IDs and optional location into SQL filter fragments, escaping each value with
 * EscapeSqlValue, and fills them into the LF_PRODUCTION_PICK_DETAIL template. It then runs the
 * query, keeps only the highest-priority shelf type present, and merges rows that share the same
 * stock attributes. The result is reduced to a single location, so a picker works one location at
 * a time and asks again with isNextLoc set to move on.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.CoreService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Autofac;
using FastReport.Table;
using FluentFTP.Helpers;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Cloud;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.Framework.Core.SystemCore.Common.Code;
using Quantum.Framework.EFRepository.Ex;
using Quantum.Framework.Log;
using Quantum.Framework.RoleManage;
using Quantum.Framework.RoleManage.Interface;
using Quantum.Framework.WebApp.UnitService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Common.Extensions;
using Quantum.FrameWorkCore.Common.Functional;
using Quantum.FrameWorkCore.Common.Utils;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.BaseRepositories;
using Quantum.FrameWorkCore.EFEx.Common.Code;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.WorkContext;
using Quantum.FrameWorkCore.EXTERNAL.FLUENT_FTP;
using Quantum.FrameWorkCore.EXTERNAL.FLUENT_FTP.Core;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WMS7.InventoryBalanceSupport;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue.WMS7;
using SCM.RoleManage.Common.Code;
using SCM.TMS7.DTO;
using SCM.Contract.Cloud;
using SCM.Contract.Cloud.O2O;
using SCM.Contract.ConfigrationCloud;
using SCM.Contract.Log;
using SCM.Contract.Mobile;
using SCM.Contract.Mobile.DTO.AppView;
using SCM.Contract.WebApi.Response.TmsClearance;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.Common.QueryParaDto;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common.QueryParaDto;
using SCM.WMS7.DTO.MapperS;
using SCM.WMS7.DTO.MenuHandling;
using SCM.WMS7.Service.HandingHelpers;
using SCM.WMS7.Service.InventoryBalance;
using SCM.WMS7.Service.LocService.MoveRuleCommon;
using SCM.Contract.Common.ProcessPlan;
using SCM.WMS7.Model;
using SCM.WMS7.Service.TInsteadDataLayer;
using SCM.Contract.Core0;
using SCM.TMS7.Contract.IService;
using SCM.TMS7.DTO.Customs.Authen;
using SCM.TMS7.DTO.Customs.Authen.HM147;
using SCM.TMS7.DTO.Customs.DataTransfer;
using SCM.TMS7.DTO.CustomsDeclaration;
using SCM.TMS7.DTO.OutBoundDataTransfer;
using SCM.TMS7.DTO.ShippingPhoto;
using SCM.TMS7.Service.ExternalOutBoundExAPI.DataTransform;
using SCM.TMS7.Service.IService.CustomsClearance;
using Newtonsoft.Json.Linq;
using SCM.Contract.SD7.IService;
using SCM.SD7.DTO.BondedDelivery;
using SCM.SD7.DTO.O2O.MiObject;
using SCM.SD7.DTO.RoamingServiceReprocess;
using SCM.SD7.DTO.Taobao;
using SCM.SD7.DTO.Taobao.UpdateTaobaoDto;
using SCM.WMS7.Service.ExternalQueryWMS;
using SCM.WMS7.Service.WebApi.Controllers.V1.WebWork;
using SCM.WMS7.Service.WmsModel;
using System.Text;
using SCM.TMS7.DTO.ReptileOrder.StoreHouse;
using SCM.Contract.WapOrder;
using Quantum.FrameWorkCore.BaseClass.Repository;
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using Microsoft.AspNetCore.Http.Internal;
using System.ServiceModel.Channels;
using SCM.Contract.PackageManageService;
using SCM.Contract.SlowMoving;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息Service
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 获取生产订单拣选信息
        /// </summary>
        /// <param name="query">query</param>
        /// <param name="currentLoc">当前库位</param>
        /// <param name="isNextLoc">是否下一库位</param>
        /// <param name="ownerId">ownerId</param>
        /// <returns></returns>
        public List<ProductionPickDetailsApiQueryDTO> GetProductionPickDetailsData(List<ProductionPickDetailsApiQueryParaDTO> query, string currentLoc, bool isNextLoc, string ownerId = null)
        {
            var qepo = unity.Resolve<CrudRepositoryBase>();
            var owner = unity.Resolve<WHConfigQueryDTO>();

            var asmIDs = new StringBuilder();
            var distIDs = new StringBuilder();
            var vasIDs = new StringBuilder();
            //没传参数时拆组和加工单为empty，可能会影响加工订单的库存查询
            if (query != null)
            {
                // ORDER_TYPE must match exactly and case-sensitively. Each ID is escaped, then
                // joined with "','" inside the quoted IN list, so IDs A1 and B'2 give " AND
                // ASSEMBLY_ID IN ('A1','B''2')".
                var asmInfo = query.Where(w => w.ORDER_TYPE == "ASSEMBLY").ToList();
                if (asmInfo.Any())
                {
                    asmIDs.AppendFormat(" AND ASSEMBLY_ID IN ('{0}')", string.Join("','", asmInfo.Select(s => EscapeSqlValue(s.PRODUCTION_ID)).ToArray()));
                }
                else
                {
                    // The format string has no placeholder, so this appends the literal text. Its
                    // always-false condition makes this order type's part of the query match no
                    // rows when the caller sent none of that type.
                    asmIDs.AppendFormat(" AND  1 != 1 ", "");
                }

                var distInfo = query.Where(w => w.ORDER_TYPE == "DISASSEMBLY").ToList();
                if (distInfo.Any())
                {
                    distIDs.AppendFormat(" AND DISASSEMBLY_ID IN ('{0}')", string.Join("','", distInfo.Select(s => EscapeSqlValue(s.PRODUCTION_ID)).ToArray()));
                }
                else
                {
                    distIDs.AppendFormat(" AND  1 != 1 ", "");
                }

                var vasInfo = query.Where(w => w.ORDER_TYPE == "VAS").ToList();
                if (vasInfo.Any())
                {
                    vasIDs.AppendFormat(" AND VAS_ORDER_ID IN ('{0}')", string.Join("','", vasInfo.Select(s => EscapeSqlValue(s.PRODUCTION_ID)).ToArray()));
                }
                else
                {
                    vasIDs.AppendFormat(" AND  1 != 1 ", "");
                }
            }


            var locWhere = new StringBuilder();
            // Location codes are compared as strings. "Next" therefore means any location that
            // sorts after currentLoc, such as A-02 after A-01. When currentLoc is null or empty,
            // no location filter is added whatever isNextLoc says.
            if (isNextLoc && !string.IsNullOrEmpty(currentLoc))
            {
                locWhere.AppendFormat(" AND A.LOC > '{0}'", EscapeSqlValue(currentLoc));
            }
            else if (!string.IsNullOrEmpty(currentLoc))
            { 
                locWhere.AppendFormat(" AND A.LOC = '{0}'", EscapeSqlValue(currentLoc));
            }

            // The template's placeholders are filled in the order assembly, disassembly, VAS,
            // location. No SQL parameters are passed because every value is inlined as escaped
            // text.
            var data = qepo.SqlQuery<ProductionPickDetailsApiQueryDTO>(string.Format
                (LFSql.LF_PRODUCTION_PICK_DETAIL, asmIDs.ToString(), distIDs.ToString(), vasIDs.ToString(), locWhere.ToString()), null)
                .ToList();
            //默认优先料架拣选
            if (data.Any(a => a.IS_LOC == 1))
            {
                // If any row has IS_LOC 1, only those rows are kept. Otherwise, if any row has
                // IS_LOC 2, only those are kept. If neither value occurs, all rows remain.
                data = data.Where(w => w.IS_LOC == 1).ToList();
            }
            else if (data.Any(w => w.IS_LOC == 2))
            {
                data = data.Where(w => w.IS_LOC == 2).ToList();
            }
            // Rows that agree on all eight key fields become one group, whose allocated and picked
            // quantities are summed below. For example, two rows at one location, LPN and lot with
            // ALLOCATED_QTY 3 and 5 become one row with 8.
            var diffAttr = data.GroupBy(g => new
            {
                LOC = g.LOC,
                LPN_ID = g.LPN_ID,
                OWNER_ID = g.OWNER_ID,
                SKU_ID = g.SKU_ID,
                SKU_PROPERTY = g.SKU_PROPERTY,
                EXTERNAL_LOT = g.EXTERNAL_LOT,
                PRODUCE_DATE = g.PRODUCE_DATE,
                PK_LOGICAL_LOC = g.PK_LOGICAL_LOC
            });

            // The SkuProperty conversion dictionary maps a stored property code to its display
            // value. Codes not found in it are returned unchanged.
            var skuProps = ConvertValueRegister.ResolveConvertValue<IConvertAttrCode>().GetConvertDictionary("SkuProperty");
            // Only groups at the location of the first remaining row, as returned by the query,
            // are kept. If data is empty there are no groups, the predicate never calls First(),
            // and an empty list is returned. IS_LOC and SKU_NAME come from each group's first row.
            // The output is sorted by logical location, location, produce date, then external lot.
            List<ProductionPickDetailsApiQueryDTO> temp =
                diffAttr.Where(w => w.Key.LOC == data.First().LOC)
                .Select(s => new ProductionPickDetailsApiQueryDTO
                {
                    ALLOCATED_QTY = s.Sum(s1 => s1.ALLOCATED_QTY),
                    PICKED_QTY = s.Sum(s1 => s1.PICKED_QTY),
                    EXTERNAL_LOT = s.Key.EXTERNAL_LOT,
                    IS_LOC = s.First().IS_LOC,
                    LOC = s.Key.LOC,
                    LPN_ID = s.Key.LPN_ID,
                    OWNER_ID = s.Key.OWNER_ID,
                    PRODUCE_DATE = s.Key.PRODUCE_DATE,
                    SKU_ID = s.Key.SKU_ID,
                    SKU_NAME = s.First().SKU_NAME,
                    SKU_PROPERTY = skuProps.ContainsKey(s.Key.SKU_PROPERTY) ? skuProps[s.Key.SKU_PROPERTY] : s.Key.SKU_PROPERTY,
                    PK_LOGICAL_LOC = s.Key.PK_LOGICAL_LOC
                })
                .OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(o => o.LOC).ThenBy(o => o.PRODUCE_DATE).ThenBy(o => o.EXTERNAL_LOT).ToList();
            return temp;
        }

        /// <summary>
        /// 转义SQL字符串中的特殊字符
        /// </summary>
        /// <param name="value">原始值</param>
        /// <returns></returns>
        private static string EscapeSqlValue(string value)
        {
            // A null value yields null, which string formatting writes as empty text. Backslashes
            // are doubled and single quotes are doubled, so a\b'c becomes a\\b''c and stays inside
            // its quoted SQL literal.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
