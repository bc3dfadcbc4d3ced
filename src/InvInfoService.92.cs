/*
 * Validates and filters imported stock-count detail rows for an inventory count order.
 * CheckImportData confirms that every distinct location and SKU id in the import exists, and
 * throws a business exception that lists the unknown ids. FilterDataByInvCount keeps only the rows
 * whose location and SKU both meet the count order's rules. The order comes from a cached
 * CacheInvCountRelatedData, and its fields become dynamic SQL filters. Every value placed inside
 * the SQL quotes first goes through EscapeInvCountSqlValue.
 */
using Autofac;
using AutoMapper;
using Dapper;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.BaseClass;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Add;
using SCM.WMS7.DTO.Common.Operation;
using SCM.WMS7.DTO.Common.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Combin.FileLog;
using SCM.WMS7.Model.Extends;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ActionCombin.InvSplitCombin;
using SCM.WMS7.Service.Common.Query;
using SCM.WMS7.Service.Common.Validate;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.VirtualProccessActions.InvAdjvirtualProccessor.InvAdjcountConfirmVirtualProccess;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Security.Principal;


namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 检查导入数据
        /// </summary>
        /// <param name="importData"></param>
        /// <param name="ownerId"></param>
        private void CheckImportData(List<ImportInvCountDetailDTO> importData, string ownerId, IWmsWorkContext pubunity)
        {
            // The repository is resolved from the context passed in here, whereas the two rule
            // queries below use the class-level pubunity member.
            var crudRepositoryBase = pubunity.Resolve<CrudRepositoryBase>();
            //1、校验储位是否存在
            var locIds = importData.Select(p => p.LOC).Distinct().RemoveNull().ToList();
            if (!locIds.IsEmpty())
            {
                // Only the LOC column of the matched locations is kept, so the set difference
                // below compares plain id strings.
                var existLocData = crudRepositoryBase.GetByIDs<location>(p => p.LOC, locIds, true).Select(p => p.LOC).ToList();
                // Example: imported locations A1, A2 and A3 with only A1 found leaves A2 and A3,
                // which the message joins as "A2,A3".
                var noExistLocData = locIds.Except(existLocData);
                if (noExistLocData != null && noExistLocData.Any())
                {
                    throw new BusinessException(C.R("InvAdjInvCountService_00007").FormatStr(string.Join(",", noExistLocData)));
                }
            }
           
            //2、校验导入数据中的商品编码
            var skuIds = importData.Select(p => p.SKU_ID).Distinct().RemoveNull().ToList();
            if (!skuIds.IsEmpty())
            {
                List<string> existingSkuIds = new List<string>();
                // The SKU ids are checked in slices drawn from this processor rather than in one
                // query; each pass adds the ids found in that slice.
                var processor = new BatchProcess<string>(skuIds, 2000);
                while (!processor.IsProcessEnd)
                {
                    var tempSkuIds = processor.GetProcessData();
                    //存在的商品编码
                    var existLocData = crudRepositoryBase.GetQueryableByQuery<sku>(p => p.OWNER_ID == ownerId && tempSkuIds.Contains(p.SKU_ID)).Select(p => p.SKU_ID).ToList();
                    if (existLocData != null && existLocData.Any())
                    {
                        existingSkuIds.AddRange(existLocData);
                    }
                }

                //不存在的商品编码
                var noExistSkuIds = skuIds.Except(existingSkuIds);
                if (noExistSkuIds != null && noExistSkuIds.Any())
                {
                   // The message receives the owner id first and then the comma-joined missing SKU
                   // ids.
                   throw new BusinessException(C.R("InvAdjInvCountService_00008").FormatStr(ownerId,string.Join(",", noExistSkuIds)));
                }
            }
        }

        /// <summary>
        /// 基于盘点产生的规则过滤数据
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        private List<ImportInvCountDetailDTO> FilterDataByInvCount(List<ImportInvCountDetailDTO> datas)
        {
            // An empty import is returned as is, without resolving the order or running either
            // rule query.
            if (datas.IsEmpty())
            {
                return datas;
            }

            //计算满足盘点规则的储位信息
            List<string> locs = GetLocWithInvCount(datas.Select(x => x.LOC).RemoveNull().ToList());

            //计算满足盘点规则的商品信息
            List<string> skuIds = GetSkuWithInvCount(datas.Select(x => x.SKU_ID).RemoveNull().ToList());

            //过滤数据
            return datas.Where(x => locs.Contains(x.LOC) && skuIds.Contains(x.SKU_ID)).ToList();
        }

        /// <summary>
        /// 依据盘点规则的储位规则获取符合盘点规则的储位
        /// </summary>
        /// <returns></returns>
        private List<string> GetLocWithInvCount(List<string> locIds)
        {
            var crudRepositoryBase = pubunity.Resolve<CrudRepositoryBase>();
            // WHERE 1=1 lets every optional condition below be appended with a leading AND,
            // whether or not an earlier one was added.
            string locSql = $@"SELECT LOCATION.LOC FROM LOCATION JOIN ZONE ON LOCATION.ZONE_ID = ZONE.ZONE_ID WHERE 1=1";
            //1、核心单据  地址范围
            //2、核心单据 可用区
            //3、核心单据 储位区
            //4、核心单据的储位级别
            //5、核心单据的储位用途
            //6、核心单据的储位容器类型

            //拼接动态sql
            var invCountOrder = pubunity.Resolve<CacheInvCountRelatedData>().GetOrder();
            // Each non-empty field on the count order adds one condition, and an empty field
            // leaves that dimension unrestricted.
            StringBuilder locSb = new StringBuilder();
            if (!string.IsNullOrEmpty(invCountOrder.FROM_LOC))
            {
                // FROM_LOC and TO_LOC give an inclusive bound that the database compares as
                // strings, so with A01 to A05 the value A010 also falls inside.
                locSb.AppendFormat(" AND LOCATION.LOC>='{0}'", EscapeInvCountSqlValue(invCountOrder.FROM_LOC));
            }

            if (!string.IsNullOrEmpty(invCountOrder.TO_LOC))
            {
                locSb.AppendFormat(" AND LOCATION.LOC<='{0}'", EscapeInvCountSqlValue(invCountOrder.TO_LOC));
            }

            if (!string.IsNullOrEmpty(invCountOrder.ZONE_ID))
            {
                // The comma-separated zone list becomes a quoted IN list, so Z1,Z2 yields IN
                // ('Z1','Z2'); empty entries are not removed here, unlike the LOC_ABC list below.
                locSb.AppendFormat(" AND ZONE.ZONE_ID IN ('{0}')", string.Join("','", EscapeInvCountSqlValue(invCountOrder.ZONE_ID).Split(',')));
            }

            if (!string.IsNullOrEmpty(invCountOrder.AREA_ID))
            {
                // A zone passes only if AREA_DETAIL links it to one of the listed areas.
                locSb.AppendFormat(" AND EXISTS(SELECT 1 FROM AREA_DETAIL AD WHERE AD.ZONE_ID = ZONE.ZONE_ID AND AREA_ID IN ('{0}')) ", string.Join("','", EscapeInvCountSqlValue(invCountOrder.AREA_ID).Split(',')));
            }

            if (!string.IsNullOrEmpty(invCountOrder.LOC_ABC))
            {
                // RemoveEmptyEntries drops blank items, so A,,B yields IN ('A','B').
                var locAbcList = EscapeInvCountSqlValue(invCountOrder.LOC_ABC.ToString()).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                locSb.AppendFormat(" AND LOCATION.LOC_ABC_SC IN ('{0}')", string.Join("','", locAbcList));
            }

            if (!string.IsNullOrEmpty(invCountOrder.LOC_USAGE_SC))
            {
                var locUsageList = EscapeInvCountSqlValue(invCountOrder.LOC_USAGE_SC.ToString()).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                locSb.AppendFormat(" AND LOCATION.LOC_USAGE_SC IN ('{0}')", string.Join("','", locUsageList));
            }

            if (!string.IsNullOrEmpty(invCountOrder.LOC_CATEGORY_SC))
            {
                var locCategoryList = EscapeInvCountSqlValue(invCountOrder.LOC_CATEGORY_SC.ToString()).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                locSb.AppendFormat(" AND LOCATION.LOC_CATEGORY_SC IN ('{0}')", string.Join("','", locCategoryList));
            }

            if (!string.IsNullOrEmpty(invCountOrder.LOC_FLOOR))
            {
                // The floor is matched by a single equality, not a list.
                locSb.AppendFormat(" AND LOCATION.LOC_FLOOR ='{0}'", EscapeInvCountSqlValue(invCountOrder.LOC_FLOOR));
            }

            // The last condition limits the result to the imported locations, so the query returns
            // a subset of the given ids.
            locSb.AppendFormat(" AND LOCATION.LOC IN ('{0}')", locIds.Select(x => EscapeInvCountSqlValue(x)).ToList().Plain(null, "','"));

            locSql += locSb.ToString();

            // The complete statement, filter values included, is written to the info log.
            LogEx.LogInfo("FilterLocGetDataSql:" + locSql);

            // Rows are mapped to LocationEditDTO, and only the LOC value of each is returned.
            return crudRepositoryBase.SqlQuery<LocationEditDTO>(locSql).Select(x => x.LOC).ToList();
        }

        /// <summary>
        /// 依据盘点规则的商品规则获取商品
        /// </summary>
        private List<string> GetSkuWithInvCount(List<string> skuIds)
        {
            var crudRepositoryBase = pubunity.Resolve<CrudRepositoryBase>();
            // The join to SKU_RULE is needed by the group condition below and also limits the
            // result to SKUs that have a SKU_RULE row.
            string skuSql = $@"SELECT SKU.SKU_ID FROM SKU JOIN SKU_RULE ON SKU.SKU_ID = SKU_RULE.SKU_ID WHERE 1=1";
            //1、核心单据 商品编码范围
            //2、核心单据 总类
            //3、核心单据 小类
            //4、核心单据 商品组

            var invCountOrder = pubunity.Resolve<CacheInvCountRelatedData>().GetOrder();
            StringBuilder skuSb = new StringBuilder();
            // As with locations, each filled range bound adds an inclusive string comparison on
            // SKU_ID.
            if (!string.IsNullOrEmpty(invCountOrder.FROM_SKU_ID))
            {
                skuSb.AppendFormat(" AND SKU.SKU_ID>='{0}'", EscapeInvCountSqlValue(invCountOrder.FROM_SKU_ID));
            }

            if (!string.IsNullOrEmpty(invCountOrder.TO_SKU_ID))
            {
                skuSb.AppendFormat(" AND SKU.SKU_ID<='{0}'", EscapeInvCountSqlValue(invCountOrder.TO_SKU_ID));
            }

            if (!string.IsNullOrEmpty(invCountOrder.SKU_CLASS_ID))
            {
                // The class lists are split on commas without removing empty entries.
                skuSb.AppendFormat(" AND SKU.SKU_CLASS_ID IN ('{0}')", string.Join("','", EscapeInvCountSqlValue(invCountOrder.SKU_CLASS_ID).Split(',')));
            }

            if (!string.IsNullOrEmpty(invCountOrder.SKU_CLASS_ID2))
            {
                skuSb.AppendFormat(" AND SKU.SKU_CLASS_ID2 IN ('{0}')", string.Join("','", EscapeInvCountSqlValue(invCountOrder.SKU_CLASS_ID2).Split(',')));
            }

            if (!string.IsNullOrEmpty(invCountOrder.SKU_GROUP))
            {
                // The one SKU_GROUP value is tested against all five group columns, and a match in
                // any of them is enough.
                skuSb.AppendFormat(" AND (SKU_RULE.SKU_GROUP1='{0}' OR SKU_RULE.SKU_GROUP2='{0}' OR SKU_RULE.SKU_GROUP3='{0}' OR SKU_RULE.SKU_GROUP4='{0}' OR SKU_RULE.SKU_GROUP5='{0}')", EscapeInvCountSqlValue(invCountOrder.SKU_GROUP));
            }

            // The final IN restricts the result to the SKUs in the import.
            skuSb.AppendFormat(" AND SKU.SKU_ID IN ('{0}')", skuIds.Select(x => EscapeInvCountSqlValue(x)).ToList().Plain(null, "','"));

            skuSql += skuSb.ToString();

            LogEx.LogInfo("FilterSkuGetDataSql:" + skuSql);

            // The returned list holds the SKU ids that passed every rule condition.
            return crudRepositoryBase.SqlQuery(skuSql).ToList();
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeInvCountSqlValue(string value)
        {
            // A null value is returned as null, and each single quote is doubled, so O'Neil
            // becomes O''Neil inside the quoted literal.
            return value?.Replace("'", "''");
        }

    }
}
