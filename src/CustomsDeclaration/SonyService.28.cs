/*
 * Looks up a process order by order id and/or SKU and checks stock-transfer lines for a SONY
 * service. GetProcesQuery builds one SearchParameters and tries VAS orders, then assembly orders,
 * then disassembly orders, renaming the condition fields between tries so the same filters follow
 * each table; the first table with a hit decides the returned shape. For that order it derives a
 * process quantity from its detail quantity and the BOM quantity of the detail's component SKU,
 * and it reads start/finish dates for status codes 50, 70 and 90. The transfer helpers check an
 * inv_transfer_detail line against a from-location, the inventory view or a serial rule's allowed
 * source properties.
 */
using Autofac;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache.Redis;
using Quantum.FrameWorkCore.Configuration;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.IOC.AutoFac;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PrintLabel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// SONY
    /// </summary>
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {

        /// <summary>
        /// 贴码--获取加工单/订单查询
        /// </summary>
        /// <param name="procesId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public object GetProcesQuery(string procesId, string skuId)
        {
            // Both start at 0 and are set again only inside the branch that finds an order;
            // processskuqty carries the BOM quantity used as the divisor.
            decimal? processqty=0;
            decimal? processskuqty = 0;
            SearchParameters searchParameters = new SearchParameters();
            // Blank arguments add no condition, so with neither id nor SKU the query carries no
            // filter.
            if (!string.IsNullOrEmpty(procesId))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "VAS_ORDER_ID",
                    Method = QueryMethod.EQ,
                    Value = procesId
                });
            }
            if (!string.IsNullOrEmpty(skuId))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "VAS_UDF2",
                    Method = QueryMethod.EQ,
                    Value = skuId
                });
            }
            // Only the first mapped VAS order is used below, even when the filters match several.
            var vasList = _repo.GetByPage<vas_order>(searchParameters).ToList();
            if (!vasList.Any())
            {

                // On a VAS miss the same condition objects are renamed in place (VAS_ORDER_ID to
                // ASSEMBLY_ID, VAS_UDF2 to SKU_ID), so the assembly query reuses the caller's id
                // and SKU.
                searchParameters.QueryModel.Items.ForEach(data =>
                {
                    data.Field = data.Field.Replace("VAS_ORDER_ID", "ASSEMBLY_ID").Replace("VAS_UDF2", "SKU_ID");
                });
            }
            else
            {
                var vasQuery = WmsAutoMapper.Mapper.Map<List<vas_order>, List<VasOrderQueryDTO>>(vasList);
                vasQuery = vasQuery.ToConvertValue<List<VasOrderQueryDTO>>();
                var vasid = vasQuery.FirstOrDefault()?.VAS_ORDER_ID;
                var vasskuId = vasQuery.FirstOrDefault()?.VAS_UDF2;
                // Finish details are read by the first order's id; only the first detail's SKU and
                // VASED_QTY count toward the process quantity.
                List<vas_finish_detail> vasFinish = _repo.GetByQuery<vas_finish_detail>(s => s.VAS_ORDER_ID == vasid);
                processqty = 0;
                // With no finish detail or no VAS_UDF2 SKU, PROCESS_QTY stays 0 and no BOM lookup
                // happens.
                if (vasFinish.Any() && !string.IsNullOrEmpty(vasskuId))
                {
                    string vasFinishSku = vasFinish.FirstOrDefault()?.SKU_ID;
                    var num = vasFinish.FirstOrDefault()?.VASED_QTY;
                    // Takes the first BOM whose parent SKU is the order's VAS_UDF2, then its first
                    // line whose component is the finished SKU; with no such BOM or line,
                    // processskuqty becomes null.
                    var bomdetail = _repo.GetByQuery<bom>(s => s.SKU_ID == vasskuId).FirstOrDefault()?.bom_detail.Where(s => s.COMPONENT_SKU_ID == vasFinishSku).FirstOrDefault();
                    processskuqty = bomdetail?.BOM_QTY;
                    // A VASED_QTY of exactly 0 short-circuits to 0; a null VASED_QTY is not equal
                    // to zero, so it is still handed to GetDecDivide. Example: VASED_QTY 20 with
                    // BOM_QTY 4 passes 20 and 4.
                    processqty = num == decimal.Zero ? decimal.Zero : CommonMethod.GetDecDivide(num, processskuqty);
                }
                // Each status date reads the first vas_status row with that code; VAS statuses are
                // compared as strings ("50", "70", "90").
                var vasState = _repo.GetByQuery<vas_status>(s => s.ORDER_ID == vasid);
                return new
                {
                    PROCESS_ID = vasid,
                    PROCESS_STATUS = vasQuery.FirstOrDefault()?.VAS_STATUS_SC,
                    VAS_URGENT_FLAG1 = vasQuery.FirstOrDefault()?.VAS_UDF2,
                    VAS_URGENT_FLAG2 = vasQuery.FirstOrDefault()?.VAS_UDF1,
                    PROCESS_QTY = processqty,
                    TYPE1_START_DATE = vasState.Where(s => s.STATUS == "50").FirstOrDefault()?.EXECUTE_B_DATE,
                    TYPE1_FINISH_DATE = vasState.Where(s => s.STATUS == "50").FirstOrDefault()?.EXECUTE_E_DATE,
                    TYPE2_START_DATE = vasState.Where(s => s.STATUS == "70").FirstOrDefault()?.EXECUTE_B_DATE,
                    TYPE2_FINISH_DATE = vasState.Where(s => s.STATUS == "70").FirstOrDefault()?.EXECUTE_E_DATE,
                    TYPE3_START_DATE = vasState.Where(s => s.STATUS == "90").FirstOrDefault()?.EXECUTE_B_DATE,
                    TYPE3_FINISH_DATE = vasState.Where(s => s.STATUS == "90").FirstOrDefault()?.EXECUTE_E_DATE,
                    
                };
            }
            // Runs only after a VAS miss, with conditions already renamed to ASSEMBLY_ID and
            // SKU_ID.
            var assemblyList = _repo.GetByPage<assembly_order>(searchParameters).ToList();
            if (!assemblyList.Any())
            {
                // SKU_ID is left as is; only the id field is renamed, so the disassembly query
                // filters on DISASSEMBLY_ID and SKU_ID. This replace depends on the earlier rename
                // having produced ASSEMBLY_ID.
                searchParameters.QueryModel.Items.ForEach(data =>
                {
                    data.Field = data.Field.Replace("ASSEMBLY_ID", "DISASSEMBLY_ID");
                });
            }
            else
            {
                var assemblyQuery = WmsAutoMapper.Mapper.Map<List<assembly_order>, List<AssemblyOrderQueryDTO>>(assemblyList);
                assemblyQuery = assemblyQuery.ToConvertValue<List<AssemblyOrderQueryDTO>>();
                var assemblyId = assemblyQuery.FirstOrDefault()?.ASSEMBLY_ID;
                var assemblySku = assemblyQuery.FirstOrDefault()?.SKU_ID;
                var assemblyDetail = _repo.GetByQuery<assembly_detail>(s => s.ASSEMBLY_ID == assemblyId);
                processqty = 0;
                // Uses only the first assembly_detail row: its SKU selects the BOM component line
                // and its ASSEMBLY_QTY is the dividend.
                if (assemblyDetail.Any())
                {
                    string assemblyOrderSKu = assemblyDetail.FirstOrDefault()?.SKU_ID;
                    var assemblyOrderSKuQty = assemblyDetail.FirstOrDefault()?.ASSEMBLY_QTY;
                    var bomdetail = _repo.GetByQuery<bom>(s => s.SKU_ID == assemblySku).FirstOrDefault()?.bom_detail.Where(s => s.COMPONENT_SKU_ID == assemblyOrderSKu).FirstOrDefault();
                    processskuqty=bomdetail?.BOM_QTY;
                    // Same zero rule as the VAS branch: only an ASSEMBLY_QTY of exactly 0 yields 0
                    // without calling GetDecDivide.
                    processqty = assemblyOrderSKuQty == decimal.Zero ? decimal.Zero : CommonMethod.GetDecDivide(assemblyOrderSKuQty, processskuqty);
                }
                // Assembly statuses are numeric here, so the codes 50, 70 and 90 are compared as
                // numbers rather than strings.
                var assemblyState = _repo.GetByQuery<assembly_status>(s => s.ORDER_ID == assemblyId);
                return new
                {
                    PROCESS_ID = assemblyId,
                    PROCESS_STATUS = assemblyQuery.FirstOrDefault()?.ASSEMBLY_STATUS,
                    VAS_URGENT_FLAG1 = assemblyQuery.FirstOrDefault()?.SKU_ID,
                    VAS_URGENT_FLAG2 = assemblyQuery.FirstOrDefault()?.ASSEMBLY_QTY,
                    PROCESS_QTY = processqty,
                    TYPE1_START_DATE = assemblyState.Where(s => s.STATUS == 50).FirstOrDefault()?.EXECUTE_B_DATE,
                    TYPE1_FINISH_DATE = assemblyState.Where(s => s.STATUS == 50).FirstOrDefault()?.EXECUTE_E_DATE,
                    TYPE2_START_DATE = assemblyState.Where(s => s.STATUS == 70).FirstOrDefault()?.EXECUTE_B_DATE,
                    TYPE2_FINISH_DATE = assemblyState.Where(s => s.STATUS == 70).FirstOrDefault()?.EXECUTE_E_DATE,
                    TYPE3_START_DATE = assemblyState.Where(s => s.STATUS == 90).FirstOrDefault()?.EXECUTE_B_DATE,
                    TYPE3_FINISH_DATE = assemblyState.Where(s => s.STATUS == 90).FirstOrDefault()?.EXECUTE_E_DATE,

                };
            }
            // Reached only when neither a VAS nor an assembly order matched.
            var disassemblyList = _repo.GetByPage<disassembly_order>(searchParameters).ToList();
            if (!disassemblyList.Any())
            {
                // An empty anonymous object, not null, signals that none of the three order tables
                // matched.
                return new { };
            }
            else
            {
                var disassemblyQuery = WmsAutoMapper.Mapper.Map<List<disassembly_order>, List<DisassemblyOrderQueryDTO>>(disassemblyList);
                disassemblyQuery = disassemblyQuery.ToConvertValue<List<DisassemblyOrderQueryDTO>>();
                var disassemblyId = disassemblyQuery.FirstOrDefault()?.DISASSEMBLY_ID;
                var disassemblySku = disassemblyQuery.FirstOrDefault()?.SKU_ID;
                var disassemblyDetail = _repo.GetByQuery<disassembly_detail>(s => s.DISASSEMBLY_ID == disassemblyId);
                processqty = 0;
                if (disassemblyDetail.Any())
                {
                    // The BOM is keyed by the disassembly order's SKU; the component line is
                    // matched against the first disassembly_detail's SKU.
                    var bomlist = _repo.GetByQuery<bom>(s => s.SKU_ID == disassemblySku);
                    var disassemblyOrderSKuQty = disassemblyDetail.FirstOrDefault()?.DISASSEMBLY_QTY;
                    string DisassemblyOrderSKu = disassemblyDetail.FirstOrDefault()?.SKU_ID;
                    var bomdetail = bomlist.FirstOrDefault()?.bom_detail.Where(s => s.COMPONENT_SKU_ID == DisassemblyOrderSKu).FirstOrDefault();
                    processskuqty=bomdetail?.BOM_QTY;
                    // A DISASSEMBLY_QTY of exactly 0 gives 0; otherwise the detail quantity and
                    // BOM_QTY go to GetDecDivide.
                    processqty = disassemblyOrderSKuQty == decimal.Zero ? decimal.Zero : CommonMethod.GetDecDivide(disassemblyOrderSKuQty, processskuqty);
                }
                var disassemblyState = _repo.GetByQuery<disassembly_status>(s => s.ORDER_ID == disassemblyId);
                return new
                {
                    PROCESS_ID = disassemblyId,
                    PROCESS_STATUS = disassemblyQuery.FirstOrDefault()?.DISASSEMBLY_STATUS,
                    VAS_URGENT_FLAG1 = disassemblyQuery.FirstOrDefault()?.SKU_ID,
                    VAS_URGENT_FLAG2 = disassemblyQuery.FirstOrDefault()?.DISASSEMBLY_QTY,
                    PROCESS_QTY = processqty,
                    TYPE1_START_DATE = disassemblyState.Where(s => s.STATUS == 50).FirstOrDefault()?.EXECUTE_B_DATE,
                    TYPE1_FINISH_DATE = disassemblyState.Where(s => s.STATUS == 50).FirstOrDefault()?.EXECUTE_E_DATE,
                    TYPE2_START_DATE = disassemblyState.Where(s => s.STATUS == 70).FirstOrDefault()?.EXECUTE_B_DATE,
                    TYPE2_FINISH_DATE = disassemblyState.Where(s => s.STATUS == 70).FirstOrDefault()?.EXECUTE_E_DATE,
                    TYPE3_START_DATE = disassemblyState.Where(s => s.STATUS == 90).FirstOrDefault()?.EXECUTE_B_DATE,
                    TYPE3_FINISH_DATE = disassemblyState.Where(s => s.STATUS == 90).FirstOrDefault()?.EXECUTE_E_DATE,

                };
            }
        }

        /// <summary>
        /// 判断出发库位库位是否存在
        /// </summary>
        /// <param name="TransferId"></param>
        /// <param name="FromLoc"></param>
        /// <returns></returns>
        public bool CheckFromLocIsExist(string TransferId, string FromLoc)
        {
            // Any exception from the query is swallowed and reported as false, the same answer as
            // a missing line.
            try
            {
                var invTransferDetail = _repo.GetByQuery<inv_transfer_detail>(x => x.TRANSFER_ID == TransferId && x.FROM_LOC == FromLoc);

                if (!invTransferDetail.Any()) return false;

                return true;
            }
            catch (Exception)
            {
                // A query failure cannot be told apart from "no such from-location" by the caller.
                return false;
            }
        }

        /// <summary>
        /// True when the transfer has a line for this SKU leaving FromLoc and the location holds
        /// that SKU with the line's source property.
        /// </summary>
        public bool CheckSkuAndSkuProperty(string transferId, string FromLoc, string SkuId)
        {
            try
            {
                // Collects the distinct source properties of every matching transfer line, so one
                // location and SKU can match any of several properties.
                var properties = _repo.GetByQuery<inv_transfer_detail>(x => x.TRANSFER_ID == transferId && x.FROM_LOC == FromLoc && x.SKU_ID == SkuId)
                    .Select(x => x.FROM_SKU_PROPERTY).Distinct().ToList();
                // With no matching transfer line the inventory view is not queried at all.
                if (!properties.Any()) return false;
                return _repo.GetQueryableByQuery<vinventory>(x => x.LOC == FromLoc && x.SKU_ID == SkuId && properties.Contains(x.SKU_PROPERTY), true).Any();
            }
            catch (Exception)
            {
                // Exceptions from either query become false, just like a missing line.
                return false;
            }
        }

        /// <summary>
        /// 获得对应SKU信息
        /// </summary>
        /// <param name="SkuId"></param>
        /// <returns></returns>
        public SkuRuleQueryDTO GetSkuRuleQueryDTO(string SkuId)
        {
            var skuRuleResult = _repo.Get<sku_rule>(x => x.SKU_ID == SkuId);
            // Maps onto a fresh DTO instance, so the caller always gets a new object rather than a
            // shared one.
            var skuRuleQueryDTO = WmsAutoMapper.Mapper.Map<sku_rule, SkuRuleQueryDTO>(skuRuleResult, new SkuRuleQueryDTO());
            return skuRuleQueryDTO;
        }

        #region 判断转换单SKU属性是否匹配

        /// <summary>
        /// 判断SKU靠档属性是否匹配
        /// </summary>
        /// <param name="TransferId">单据转换ID</param>
        /// <param name="SkuId">SKU ID</param>
        /// <param name="SerialRuleId">序号控制规则</param>
        /// <returns>bool</returns>
        private bool CheckSkuLocAttributesIsMatching(string TransferId, string SkuId, string SerialRuleId)
        {
            try
            {
                // Reads a single transfer line by transfer and SKU; its TO_SKU_PROPERTY selects
                // the rules and its FROM_SKU_PROPERTY is the value tested.
                var invTransferDetail = _repo.Get<inv_transfer_detail>(x => x.TRANSFER_ID == TransferId && x.SKU_ID == SkuId);

                // Rules must match both the serial rule id and the line's target property; several
                // rows may come back.
                var serialRuleResult = _repo.GetByQuery<serial_rule_inv_transfer_type>(x => x.RULE_ID == SerialRuleId && x.TO_SKU_PROPERTY == invTransferDetail.TO_SKU_PROPERTY);

                if (serialRuleResult.Any())
                {
                    foreach (var item in serialRuleResult)
                    {
                        // A rule's FROM_SKU_PROPERTY is either a comma-separated list or a single
                        // value; the first rule that matches returns true. Example: a rule value
                        // "A,B" matches a line property "B", and a rule value "A" matches only
                        // "A".
                        if (item.FROM_SKU_PROPERTY.Contains(","))
                        {
                            // Empty entries are dropped, so "A,,B" or a trailing "A," still
                            // compare cleanly against the line's property.
                            var sp = item.FROM_SKU_PROPERTY.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            var skuPropertyList = sp.ToList();
                            if (skuPropertyList.Contains(invTransferDetail.FROM_SKU_PROPERTY))
                            {
                                return true;
                            }
                            continue;
                        }
                        else if (item.FROM_SKU_PROPERTY == invTransferDetail.FROM_SKU_PROPERTY)
                        {
                            return true;
                        }
                    }
                    // No rule row allowed the line's source property.
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {

                // Unlike the other helpers, a failure here is rethrown rather than turned into
                // false.
                throw ex;
            }
        }
        #endregion
    }
}
