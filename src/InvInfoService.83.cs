/*
 * Handles wave replenishment inside an inventory service. It builds a preview of replenishment
 * lines and checks them against the wave's replenishment rules. It confirms outstanding lines
 * through a one-step batch transfer, clears finished lines, and merges work-status lines into
 * move-pick rows. It also answers inventory queries for replenishment, validates scanned stations,
 * locations and pockets, and maintains replenishment templates. The preview, confirm, delete and
 * collect methods all select rows of one wave by WAVE_ID and status, and they share the EFProvider
 * and _dataAccess data access. Several methods only stage changes with UpdateRange, RemoveRange,
 * Remove or Add and call no save themselves.
 */
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.LocationManage;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Csv;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.autofacEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataStructure;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Commom;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameworkCore.Infrastructure.EntityFramework;
using Quantum.FrameWorkCore.OfficeTool;
using Quantum.FrameWorkCore.TypeEx;
using SCM.WMS7.Contract.Cloud.IService;
using SCM.WMS7.Contract.Cloud.Response;
using SCM.WMS7.Contract.Device.IService;
using SCM.WMS7.Contract.Device.Request;
using SCM.WMS7.Contract.WebWork.IService;
using SCM.WMS7.Contract.WebWork.Request;
using SCM.WMS7.Contract.WebWork.Response;
using SCM.WMS7.Contract.Wms;
using SCM.WMS7.Contract.Wms.IService;
using Quantum.FrameWorkCore.OtherTool;
using Quantum.FrameworkCore.Infrastructure.Entity.EntityFramework;
using SCM.WMS7.Service.IService;
using C = Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.DTO.Enum.WebWork;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 补货预览
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<OutPut<List<ReplenishmentPreViewDTO>>> ReplenishmentPreViewAsync(WmsThirdInvRepledQueryPara para)
        {
            // The output wrapper is returned with the list set on it by success, after the box
            // counts and rule flags have been filled in.
            OutPut<List<ReplenishmentPreViewDTO>> ret = new OutPut<List<ReplenishmentPreViewDTO>>();
            var sql = $@"";
            // Runs the preview query with the wave number, owner, SKU and workbench from para;
            // each result row becomes one ReplenishmentPreViewDTO, and an empty result still goes
            // through every step below.
            var list = (await _dataAccess.IRDBRep.GetDataListAsync<ReplenishmentPreViewDTO>(sql, new { para.WaveNbr, para.OwnId, para.SkuId, para.WorkbenchNo })).ToList();

            // Loads, without change tracking, the attribute-set rules whose scope is I_REPED, and
            // lets UpdateInvAttrByRule apply them to the preview rows before any quantities are
            // converted.
            var setList = EFProvider.DBQueryNoTracking.Set<inv_attrset_rule>()
                                    .Where(wh => wh.RULE_SCOPE_SC == InvAttrSetRule.RULE_SCOPE_SC.I_REPED).ToList();
            EFProvider.UpdateInvAttrByRule(setList, list);

            // Turns unit quantities into whole boxes per row. A null or zero PACK_QTY falls back
            // to 1, so there is no division by zero and the box count equals the unit count.
            list.ForEach(x =>
            {
                // Example: AVAILABLE_QTY 25 and PACK_QTY 12 give Math.Floor(2.083) = 2 boxes, and
                // REP_QTY 11 gives 0 boxes, because partial boxes are dropped rather than rounded.
                decimal PACK_QTY = 1;
                if (x.PACK_QTY.GetValueOrDefault() != 0)
                {
                    PACK_QTY = x.PACK_QTY.GetValueOrDefault();
                }

                x.AVAILABLE_BOX = Math.Floor(x.AVAILABLE_QTY.GetValueOrDefault() / PACK_QTY);
                x.REP_TASK_BOX = Math.Floor(x.REP_TASK_QTY.GetValueOrDefault() / PACK_QTY);
                x.REP_BOX = Math.Floor(x.REP_QTY.GetValueOrDefault() / PACK_QTY);
            });

            // Sets Error and ErrorMsg on every row, by whether its owner and SKU appear in the
            // wave's replenishment rules. The success call below does not depend on these flags.
            await GetReplenishmentPreView_CheckResourceAsync(para.WaveNbr, list);
            ret.success(C.R("InvInfoService_000447"), list);
            return ret;
        }

        /// <summary>
        /// 补货预览库存数量为0，不能提交 
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public async Task GetReplenishmentPreView_CheckResourceAsync(string waveId, List<ReplenishmentPreViewDTO> list)
        {
            // Distinct owners and SKUs of the preview rows; they limit the rule-detail rows and
            // the SKU-list rows that the joins below may return.
            var ownerIds = list.Select(p => p.OWNER_ID).Distinct().ToList();
            var skuIds = list.Select(p => p.SKU_ID).Distinct().ToList();

            var ReplenishmentList = new List<ReplenishmentRenturn>();
            // The condition holds only when the preview has exactly one owner and exactly one SKU,
            // because the "> 0" checks are implied by "== 1". That case matches rule details
            // directly on owner and SKU. Any other mix, including an empty list, takes the else
            // branch.
            if (ownerIds.Count > 0 && skuIds.Count > 0 && ownerIds.Count == 1 && skuIds.Count == 1)
            {
                // Joins the wave to sku_replenishment rows with STRATEGY_SC APF on
                // WAVE_TEMPLATE_ID = CONSTRAINT_ID, then to their detail rows for the owner and
                // SKU; each match yields an OWNER_ID/SKU_ID pair.
                ReplenishmentList = await EFProvider.DBQueryNoTracking.Set<Model.Models.wave>()
                    .Where(w => w.WAVE_ID == waveId)
                    .Join(EFProvider.DBQueryNoTracking.Set<sku_replenishment>().Where(s => s.STRATEGY_SC == "APF"),
                        w => w.WAVE_TEMPLATE_ID,
                        sr => sr.CONSTRAINT_ID, (w, sr) => new { w, sr })
                    .Join(EFProvider.DBQueryNoTracking.Set<sku_replenishment_detail>()
                            .Where(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID)),
                        m => m.sr.SKU_REP_MASTER_ID,
                        sd => sd.SKU_REP_MASTER_ID, (m, sd) => new { m, sd })
                    .Select(p => new ReplenishmentRenturn()
                    {
                        OWNER_ID = p.sd.OWNER_ID,
                        SKU_ID = p.sd.SKU_ID
                    })
                    .ToListAsync();
            }
            else
            {
                // Same join chain, plus a join from the detail's SKU_CATEGORY_NAME to v_sku_list,
                // so that a detail row names a category and each owner/SKU in that category comes
                // back as a match. With an empty preview, the Contains filters match nothing and
                // the result is empty.
                ReplenishmentList = await EFProvider.DBQueryNoTracking.Set<Model.Models.wave>()
                    .Where(w => w.WAVE_ID == waveId)
                    .Join(EFProvider.DBQueryNoTracking.Set<sku_replenishment>().Where(s => s.STRATEGY_SC == "APF"),
                        w => w.WAVE_TEMPLATE_ID,
                        sr => sr.CONSTRAINT_ID, (w, sr) => new { w, sr })
                    .Join(EFProvider.DBQueryNoTracking.Set<sku_replenishment_detail>()
                            .Where(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID)),
                        m => m.sr.SKU_REP_MASTER_ID,
                        sd => sd.SKU_REP_MASTER_ID, (m, sd) => new { m, sd })
                    .Join(EFProvider.DBQueryNoTracking.Set<v_sku_list>().Where(r => ownerIds.Contains(r.OWNER_ID) && skuIds.Contains(r.SKU_ID)),
                        a => a.sd.SKU_CATEGORY_NAME,
                        b => b.SKU_CATEGORY_NAME, (a, b) => new { a, b })
                    .Select(p => new ReplenishmentRenturn()
                    {
                        OWNER_ID = p.b.OWNER_ID,
                        SKU_ID = p.b.SKU_ID
                    })
                    .ToListAsync();
            }

            // Marks each preview row by looking up its owner and SKU pair in the matched rules.
            // Missing pairs get Error "N" and a message naming them; found pairs get Error "Y" and
            // an empty message. Duplicate matches change nothing, since only the first is used.
            list.ForEach(p =>
            {
                var x = ReplenishmentList.FirstOrDefault(n => n.OWNER_ID == p.OWNER_ID && n.SKU_ID == p.SKU_ID);
                if (x == null)
                {
                    p.Error = "N";
                    p.ErrorMsg = C.R($"货主货品【{p.OWNER_ID},{p.SKU_ID}】不存在规则中");
                }
                else
                {
                    p.Error = "Y";
                    p.ErrorMsg = "";
                }
            });
        }

        public async Task<OutPut<SyncResult>> ReplenishmentConfirmedAsync(ReplenishmentConfirmedPara para)
        {
            // ret is returned as built. When ConfirmedSkuRule is not "Y", nothing is queried and
            // the wrapper is returned without a status being set here.
            OutPut<SyncResult> ret = new OutPut<SyncResult>();

            if (para.ConfirmedSkuRule == "Y")
            {
                //获取指定的推荐策略【waveNbr回查指定的推荐的规则，限制同物料特征接下架，同批次属性】


                var repleDTO = EFProvider.DBQuery.Set<wave>()
                                         .Where(w => w.WAVE_ID == para.WaveNbr)
                                         .Join(EFProvider.DBQuery.Set<sku_replenishment>()
                                                         .Where(s =>
                                                                    s.REP_SKU_ATTR_SC == "GOODS_ATTR"
                                                                    && s.REP_BATCH_ATTR_SC == "LOT_LEVEL"),
                                               w => w.WAVE_TEMPLATE_ID,
                                               sr => sr.CONSTRAINT_ID, (w, sr) =>
                                                   new ReplenishmentTempalteDTO()
                                                   {
                                                       REP_SKU_ATTR_SC = sr.REP_SKU_ATTR_SC,
                                                       REP_BATCH_ATTR_SC = sr.REP_BATCH_ATTR_SC,
                                                       REP_MODE = sr.REP_MODE,
                                                       REPLENISHMENT_TEMPLATE_ID = sr.REPLENISHMENT_TEMPLATE_ID
                                                   }).ToList();

                //补货预览未提交单据存储明细
                var list = EFProvider.DBQuery.Set<replenishment>().Where(p => p.WAVE_ID == para.WaveNbr)
                                     .Where(p => p.REPLENISHMENT_STATUS_SC == ReplenishmentStatus.REPLENISHMENT_STATUS_SC.Normal).ToList();
                // Only Normal-status preview rows of the wave count; with none, the method stops
                // before the template check and before any transfer.
                if (list.Count == 0)
                {
                    ret.error("补货预览信息为空");
                    return ret;
                }
                //要调拨的行ID
                List<decimal> lineIdList = new List<decimal>();
                // Selects lines that still have outstanding quantity, with null quantities read as
                // 0. Example: REP_TASK_QTY 10 and REP_CONFIRM_QTY 4 leave 6 and the line is
                // selected; 5 and 5 leave 0 and it is skipped.
                foreach (var item in list)
                {
                    if ((item.REP_TASK_QTY ?? 0) - (item.REP_CONFIRM_QTY ?? 0) > 0)
                    {
                        lineIdList.Add(item.LINE_ID);
                    }
                }

                // All lines already fully confirmed is reported with the same message as an empty
                // preview.
                if (lineIdList.Count == 0)
                {
                    ret.error("补货预览信息为空");
                    return ret;
                }

                // repleDTO holds the wave's template rules whose SKU attribute is GOODS_ATTR and
                // batch attribute is LOT_LEVEL. It is checked after the line checks, so an empty
                // preview is reported first.
                if (repleDTO.Count == 0)
                {
                    ret.error("补货模板规则不存在");
                    return ret;
                }

                //快速调拨接口
                InvTransferBatchOneStepPara transferPara = new InvTransferBatchOneStepPara();
                //作业单据类型
                transferPara.DocType = "INV_REPLENISHMENT";
                //补货模板ID
                transferPara.TemplateId = repleDTO.First().REPLENISHMENT_TEMPLATE_ID;
                //补货预览行
                transferPara.LineIdList = lineIdList;
                //库存行动与补货模板“允许独占的库存状态”合并后用于调拨。
                //由于获取可用库存时，必须满足的条件有“拣货锁定为否”，所以先设置为不独占。
                transferPara.ExclusiveFlag = "N";
                //是否允许并发执行
                transferPara.AllowExecuteConcurrently = "Y";
                //库存的筛选，应采用与作业请求相同的优先级规则。
                transferPara.InvSortingRule = "APF";

                // The transfer takes only the first matching template's REPLENISHMENT_TEMPLATE_ID,
                // even when repleDTO holds several rows. It receives exactly the outstanding line
                // IDs collected above.
                var transferRes = await new InventoryQueryService().InvTransferBatchOneStepAsync(transferPara);

                //调拨成功的情况
                if (transferRes.STATUS == SCM.WMS7.DTO.Other.BusinessStatus.SUCCESS)
                {

                    //调拨成功后数据
                    var repRenList = transferRes.DATA as List<replenishment>;
                    // On a successful transfer, DATA must be a List<replenishment>; any other type
                    // or null ends with an error, even though the transfer itself succeeded.
                    if (repRenList == null)
                    {
                        ret.error("调拨成功，数据为空重新生成失败");
                        return ret;
                    }

                    // Only rows whose REP_TASK_QTY is above zero are kept. A null REP_TASK_QTY
                    // compares false, so such rows are dropped. The success message reports how
                    // many were kept.
                    var repList = repRenList.Where(p => p.REP_TASK_QTY > 0).ToList();
                    if (repList.Count > 0)
                    {
                        // UpdateRange marks the rows as modified in the tracked context; nothing
                        // in this method saves them.
                        EFProvider.DBContext.Set<replenishment>().UpdateRange(repList);
                        ret.success($"已生成【{repList.Count}】张单据");
                    }

                }

            }

            // A non-success transfer status, or a successful transfer with no row above zero,
            // reaches this return without a message being set here.
            return ret;
        }

        /// <summary>
        /// 删除补货预览
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<OutPut<SyncResult>> ReplenishmentPreviewDeleteAsync(WavePara para)
        {
            // ret receives either the count of cleared lines or one of two error messages.
            OutPut<SyncResult> ret = new OutPut<SyncResult>();

            // Reads the wave's Normal-status preview rows without tracking; they are attached only
            // when passed to RemoveRange below.
            var repList = await EFProvider.DBQueryNoTracking.Set<replenishment>()
                .Where(p => p.WAVE_ID == para.WaveId)
                .Where(p => p.REPLENISHMENT_STATUS_SC == ReplenishmentStatus.REPLENISHMENT_STATUS_SC.Normal)
                .ToListAsync();
            if (repList.Count > 0)
            {
                //补货预览列表
                var repListData = repList.Where(p => p.REP_TASK_QTY == 0 ||
                                                     (p.REP_TASK_QTY > 0 && p.REP_CONFIRM_QTY >= p.REP_TASK_QTY)).ToList();

                // Removable rows have REP_TASK_QTY 0, or a positive task quantity fully met by
                // REP_CONFIRM_QTY. Example: task 8 and confirmed 8 is removed, task 8 and
                // confirmed 5 is kept, and a null task quantity fails both tests and is kept.
                if (repListData.Count > 0)
                {
                    // Removal is partial: qualifying rows are staged as deleted and the rest stay.
                    // The success message counts only the removed rows. The delete is not saved in
                    // this method.
                    EFProvider.DBContext.Set<replenishment>().RemoveRange(repListData);
                    ret.success($"成功清除补货预览行【{repListData.Count}】行数据！");
                }
                else
                {
                    // Reached only when every Normal row still has confirmed quantity below its
                    // task quantity.
                    ret.error("作业执行数量小于任务数量，不允许清除补货预览行");
                }
            }
            else
            {
                ret.error("补货预览为空");
            }
            return ret;
        }

        /// <summary>
        /// 补货汇总
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<OutPut<List<ReplenishmentCollectDTO>>> ReplenishmentCollectAsync(WavePara para)
        {
            // The wrapper ends up with either an empty-result message, or a success message plus
            // one DTO per merged group carrying its new MOVE_ID.
            OutPut<List<ReplenishmentCollectDTO>> ret = new OutPut<List<ReplenishmentCollectDTO>>();

            // Work-status replenishment rows of the wave are the only input. Without them the
            // method returns success with no data, and inserts nothing.
            var repList = await EFProvider.DBQueryNoTracking.Set<replenishment>()
                .Where(p => p.WAVE_ID == para.WaveId && p.REPLENISHMENT_STATUS_SC == ReplenishmentStatus.REPLENISHMENT_STATUS_SC.Work)
                .ToListAsync();
            if (repList.Count == 0)
            {
                ret.success(C.R("InvInfoService_000537"));
                return ret;
            }

            //关联查询
            var sql = $@"";

            //所有批次属性字段
            var fieldNames = Dynamically.PropertyListByClassT(typeof(inv_move_pick_detail))
                              .Where(i => i.Name.StartsWith("LOT_ATTR")).ToList();

            //获取所有作业批次属性信息
            var repCollentList = new List<ReplenishmentCollectDTO>();
            // Runs the detail query for the wave; each row is one line with its lot attributes.
            // fieldNames lists the LOT_ATTR* property names of inv_move_pick_detail. Those names
            // decide which split attributes are copied back onto a row.
            repCollentList = (await _dataAccess.DBRep.GetDataListAsync<ReplenishmentCollectDTO>(sql, new { WAVE_ID = para.WaveId })).ToList();

            // A wave with Work rows but no detail rows also returns success without data and
            // without touching the database.
            if (repCollentList.Count == 0)
            {
                ret.success(C.R("InvInfoService_000537"));
                return ret;
            }

            //效期管理处理
            if (repCollentList.Any(p => p.EXPIRE_DATE != null && p.EXPIRE_DATE_EX != SCM.WMS7.DTO.Enum.ExpireControl.IGNORED))
            {
                // Expiry handling runs only when at least one row has an EXPIRE_DATE and is not
                // set to IGNORED. A single SkuPropertyManager serves every row in the loop.
                SkuPropertyManager skuPropertyManager = new SkuPropertyManager();
                // Rows are handled one at a time and in place, so each row's lot attributes may be
                // rewritten before grouping.
                foreach (var repColItem in repCollentList)
                {
                    //待操作排除实效管理忽略的物料，实效管理在使用时再做校验，校验时效性
                    if (repColItem.EXPIRE_DATE == null || repColItem.EXPIRE_DATE_EX == SCM.WMS7.DTO.Enum.ExpireControl.IGNORED)
                    {
                        // Rows without an expiry date, or whose expiry control is IGNORED, are
                        // left unchanged.
                        continue;
                    }
                    //拆分，每行创建一个绑定码，以免错误导致业务错误
                    var splitPropertyReturn = await skuPropertyManager.GenerateSplitSkuPropertyAsync(repColItem);
                    // An ERROR status from the split throws with its first message. The whole
                    // collect stops before any move-pick row is inserted or any status is changed.
                    if (splitPropertyReturn.STATUS == BusinessStatus.ERROR)
                    {
                        throw new Quantum.FrameworkCore.Infrastructure.GalaAppException(splitPropertyReturn.MESSAGE[0]);
                    }
                    // Statuses other than SUCCESS and ERROR leave splitProperty null, so that row
                    // is skipped unchanged.
                    IDictionary<string, string> splitProperty = null;
                    if (splitPropertyReturn.STATUS == BusinessStatus.SUCCESS)
                    {
                        var splitPropertyDetailes = splitPropertyReturn.DATA as List<sku_property_detail>;
                        // Reads only the first returned detail's LOT_ATTR_PROPERTIES, turned into
                        // a key/value dictionary; a missing list, detail or property string gives
                        // null.
                        splitProperty = splitPropertyDetailes?.FirstOrDefault()?.LOT_ATTR_PROPERTIES?.ToIDictionary();
                    }
                    if (splitProperty == null)
                    {
                        continue;
                    }

                    // EXPIRE_DATE and PRODUCE_DATE are overwritten only when their keys are
                    // present. Convert.ToDateTime throws on a value it cannot parse.
                    if (splitProperty.ContainsKey("EXPIRE_DATE"))
                    {
                        repColItem.EXPIRE_DATE = Convert.ToDateTime(splitProperty["EXPIRE_DATE"]);
                    }
                    if (splitProperty.ContainsKey("PRODUCE_DATE"))
                    {
                        repColItem.PRODUCE_DATE = Convert.ToDateTime(splitProperty["PRODUCE_DATE"]);
                    }

                    //设置拆分后的批次属性到各个属性
                    var fieldNames2 = fieldNames.Select(x => x.Name).ToList();
                    // Copies each split key that matches a LOT_ATTR field name onto the row
                    // through reflection, converting the string with ToNullableType to the
                    // property's type. Keys outside that list are ignored.
                    foreach (var s in splitProperty.Keys)
                    {
                        if (fieldNames2.Contains(s))
                        {
                            PropertyInfo p = typeof(ReplenishmentCollectDTO).GetProperty(s);
                            p.SetValue(repColItem, splitProperty[s].ToNullableType(p.PropertyType));
                        }
                    }
                }
            }


            //汇总
            var repCollList = repCollentList.GroupBy(p => new
            {
                p.WAVE_ID,
                p.OWNER_ID,
                p.SKU_ID,
                p.MOVE_TYPE_SC,
                p.JOB_TYPE_SC,
                p.TARGET_LOC,
                p.FROM_LOC,
                p.TO_LOC,
                p.WORK_CENTER,
                p.PROCESS_PATH_ID,
                p.OP_STATION_ID,
                p.FROM_PACK_ID,
                p.TO_PACK_ID,
                p.FROM_PALLET_ID,
                p.TO_PALLET_ID,
                p.FROM_PALLET_POSITION,
                p.TO_PALLET_POSITION,
                p.LOTABLE_FLAG,
                p.LOTNUM_SPLIT_RULE,
                p.INV_ATTR_ID,
                p.SOURCE_DOC_ID,
                p.SOURCE_LINE_ID,
                p.REALTED_JOB_ID,
                p.WKFLOW_ID,
                p.OPER_MODULE_SC,
                p.OPER_MODE_SC,
                p.CARTON_INDICATOR,
                p.INV_ATTR_TYPE,
                p.READ_ONLY,
                p.DEPARTMENT_ID,
                p.INV_BILLING_USER_ID,
                p.INV_SOURCE_ID,
                p.BILLING_ID,
                p.DISTINCT_ATTR,
                p.PRODNUM_ATTR,
                p.RECEIPT_ID,
                p.RECEIPT_TYPE,
                p.REC_BATCH_ID,
                p.WORK_BENCH_NO,
                p.RECOMMENDED_LOC,
                p.INSPECT_INDICATOR,
                p.SKU_UDVC1,
                p.SKU_UDVC2,
                p.SKU_UDVC3,
                p.SKU_UDVC4,
                p.SKU_UDVC5,
                p.SKU_UDVC6,
                p.SKU_UDVC7,
                p.SKU_UDVC8,
                p.SKU_UDVC9,
                p.SKU_UDVC10,
                p.SKU_UXF1,
                p.SKU_UXF2,
                p.SKU_UXF3,
                p.SKU_UXF4,
                p.SKU_UXF5,
                p.OWNER_REL_RULE_ID,
                p.AVAILABLE_QTY,
                p.INV_QTY,
                p.UPICKED_QTY,
                p.GENERATE_LAST_MOVE,
                p.GENERATE_ZERO_MOVE,
                p.SOURCE,
            })
            .Select(g => new
            {
                g.Key.WAVE_ID,
                g.Key.OWNER_ID,
                g.Key.SKU_ID,
                g.Key.MOVE_TYPE_SC,
                g.Key.JOB_TYPE_SC,
                g.Key.TARGET_LOC,
                g.Key.FROM_LOC,
                g.Key.TO_LOC,
                g.Key.WORK_CENTER,
                g.Key.PROCESS_PATH_ID,
                g.Key.OP_STATION_ID,
                g.Key.FROM_PACK_ID,
                g.Key.TO_PACK_ID,
                g.Key.FROM_PALLET_ID,
                g.Key.TO_PALLET_ID,
                g.Key.FROM_PALLET_POSITION,
                g.Key.TO_PALLET_POSITION,
                g.Key.LOTABLE_FLAG,
                g.Key.LOTNUM_SPLIT_RULE,
                g.Key.INV_ATTR_ID,
                g.Key.SOURCE_DOC_ID,
                g.Key.SOURCE_LINE_ID,
                g.Key.REALTED_JOB_ID,
                g.Key.WKFLOW_ID,
                g.Key.OPER_MODULE_SC,
                g.Key.OPER_MODE_SC,
                g.Key.CARTON_INDICATOR,
                g.Key.INV_ATTR_TYPE,
                g.Key.READ_ONLY,
                g.Key.DEPARTMENT_ID,
                g.Key.INV_BILLING_USER_ID,
                g.Key.INV_SOURCE_ID,
                g.Key.BILLING_ID,
                g.Key.DISTINCT_ATTR,
                g.Key.PRODNUM_ATTR,
                g.Key.RECEIPT_ID,
                g.Key.RECEIPT_TYPE,
                g.Key.REC_BATCH_ID,
                g.Key.WORK_BENCH_NO,
                g.Key.RECOMMENDED_LOC,
                g.Key.INSPECT_INDICATOR,
                g.Key.SKU_UDVC1,
                g.Key.SKU_UDVC2,
                g.Key.SKU_UDVC3,
                g.Key.SKU_UDVC4,
                g.Key.SKU_UDVC5,
                g.Key.SKU_UDVC6,
                g.Key.SKU_UDVC7,
                g.Key.SKU_UDVC8,
                g.Key.SKU_UDVC9,
                g.Key.SKU_UDVC10,
                g.Key.SKU_UXF1,
                g.Key.SKU_UXF2,
                g.Key.SKU_UXF3,
                g.Key.SKU_UXF4,
                g.Key.SKU_UXF5,
                g.Key.OWNER_REL_RULE_ID,
                g.Key.AVAILABLE_QTY,
                g.Key.INV_QTY,
                g.Key.UPICKED_QTY,
                g.Key.GENERATE_LAST_MOVE,
                g.Key.GENERATE_ZERO_MOVE,
                g.Key.SOURCE,
                SKU_CATEGORY_NAME = g.First().SKU_CATEGORY_NAME,
                LOT_ATTR01 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR01").GetValue(x)),
                LOT_ATTR02 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR02").GetValue(x)),
                LOT_ATTR03 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR03").GetValue(x)),
                LOT_ATTR04 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR04").GetValue(x)),
                LOT_ATTR05 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR05").GetValue(x)),
                LOT_ATTR06 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR06").GetValue(x)),
                LOT_ATTR07 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR07").GetValue(x)),
                LOT_ATTR08 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR08").GetValue(x)),
                LOT_ATTR09 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR09").GetValue(x)),
                LOT_ATTR10 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR10").GetValue(x)),
                LOT_ATTR11 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR11").GetValue(x)),
                LOT_ATTR12 = g.Max(x => (String)x.GetType().GetProperty("LOT_ATTR12").GetValue(x)),
                LOT_ATTR13 = g.Max(x => (decimal?)x.GetType().GetProperty("LOT_ATTR13").GetValue(x)),
                LOT_ATTR14 = g.Max(x => (decimal?)x.GetType().GetProperty("LOT_ATTR14").GetValue(x)),
                LOT_ATTR15 = g.Max(x => (decimal?)x.GetType().GetProperty("LOT_ATTR15").GetValue(x)),
                LOT_ATTR16 = g.Max(x => (decimal?)x.GetType().GetProperty("LOT_ATTR16").GetValue(x)),
                LOT_ATTR17 = g.Max(x => (decimal?)x.GetType().GetProperty("LOT_ATTR17").GetValue(x)),
                LOT_ATTR18 = g.Max(x => (decimal?)x.GetType().GetProperty("LOT_ATTR18").GetValue(x)),
                LOT_ATTR19 = g.Max(x => (decimal?)x.GetType().GetProperty("LOT_ATTR19").GetValue(x)),
                LOT_ATTR20 = g.Max(x => (decimal?)x.GetType().GetProperty("LOT_ATTR20").GetValue(x)),
                LOT_ATTR21 = g.Max(x => (string)x.GetType().GetProperty("LOT_ATTR21").GetValue(x)),
                LOT_ATTR22 = g.Max(x => (string)x.GetType().GetProperty("LOT_ATTR22").GetValue(x)),
                LOT_ATTR23 = g.Max(x => (string)x.GetType().GetProperty("LOT_ATTR23").GetValue(x)),
                LOT_ATTR24 = g.Max(x => (string)x.GetType().GetProperty("LOT_ATTR24").GetValue(x)),
                LOT_ATTR25 = g.Max(x => (string)x.GetType().GetProperty("LOT_ATTR25").GetValue(x)),
                LOT_ATTR26 = g.Max(x => (string)x.GetType().GetProperty("LOT_ATTR26").GetValue(x)),
                LOT_ATTR27 = g.Max(x => (DateTime?)x.GetType().GetProperty("LOT_ATTR27").GetValue(x)),
                LOT_ATTR28 = g.Max(x => (DateTime?)x.GetType().GetProperty("LOT_ATTR28").GetValue(x)),
                SUM_INV_QTY = g.Sum(x => x.INV_QTY),
                SUM_AVAILABLE_QTY = g.Sum(x => x.AVAILABLE_QTY),
                SUM_UPICKED_QTY = g.Sum(x => x.UPICKED_QTY)
            }).ToList();



            //拼接作业批次属性信息
            repCollList.ForEach(p =>
            {
                // The grouping above merges rows that are equal on every listed key, which
                // includes AVAILABLE_QTY, INV_QTY and UPICKED_QTY. Within a group the quantities
                // are therefore equal, and each sum is the row count times that quantity: two rows
                // with INV_QTY 5 give SUM_INV_QTY 10. Each LOT_ATTR value is the group maximum
                // read by reflection, with nulls skipped. SKU_CATEGORY_NAME comes from the group's
                // first row. The date check then runs on each merged row.
                CommonMethod.CheckLotAttrDate(p);
            });
            //作业请求
            var sqlPt = $@"
INSERT INTO ""INV_MOVE_PICK"" (
	MOVE_ID,
	WORK_BENCH_NO,

	WAVE_ID,
	OWNER_ID,
	SKU_ID,
	MOVE_TYPE_SC,
	JOB_TYPE_SC,
	TARGET_LOC,
	FROM_LOC,
	TO_LOC,
	WORK_CENTER,
	PROCESS_PATH_ID,
	OP_STATION_ID,
	FROM_PACK_ID,
	TO_PACK_ID,

	FROM_PALLET_ID,
	TO_PALLET_ID,
	FROM_PALLET_POSITION,
	TO_PALLET_POSITION,
	FROM_PROCESS_STATUS,
	TO_PROCESS_STATUS,
	LOTABLE_FLAG,
	LOTNUM_SPLIT_RULE,

	LOT_ATTR01,
	LOT_ATTR02,
	LOT_ATTR03,
	LOT_ATTR04,
	LOT_ATTR05,
	LOT_ATTR06,
	LOT_ATTR07,
	LOT_ATTR08,
	LOT_ATTR09,
	LOT_ATTR10,
	LOT_ATTR11,
	LOT_ATTR12,
	LOT_ATTR13,
	LOT_ATTR14,
	LOT_ATTR15,
	LOT_ATTR16,
	LOT_ATTR17,
	LOT_ATTR18,
	LOT_ATTR19,
	LOT_ATTR20,
	LOT_ATTR21,
	LOT_ATTR22,
	LOT_ATTR23,
	LOT_ATTR24,
	LOT_ATTR25,
	LOT_ATTR26,
	LOT_ATTR27,
	LOT_ATTR28,
	INV_ATTR_ID,
	INV_QTY,
	PICKED_QTY,
	AVAILABLE_QTY,
	SOURCE_DOC_ID,
	SOURCE_LINE_ID,
	REALTED_JOB_ID,
	WKFLOW_ID,
	OPER_MODULE_SC,
	OPER_MODE_SC,
	CARTON_INDICATOR,
	INV_ATTR_TYPE,
	READ_ONLY,
	DEPARTMENT_ID,
	INV_BILLING_USER_ID,
	INV_SOURCE_ID,
	BILLING_ID,
	DISTINCT_ATTR,
	PRODNUM_ATTR,
	RECEIPT_ID,
	RECEIPT_TYPE,
	REC_BATCH_ID,
	RECOMMENDED_LOC,
	INSPECT_INDICATOR,
	SKU_UDVC1,
	SKU_UDVC2,
	SKU_UDVC3,
	SKU_UDVC4,
	SKU_UDVC5,
	SKU_UDVC6,
	SKU_UDVC7,
	SKU_UDVC8,
	SKU_UDVC9,
	SKU_UDVC10,
	SKU_UXF1,
	SKU_UXF2,
	SKU_UXF3,
	SKU_UXF4,
	SKU_UXF5,
	OWNER_REL_RULE_ID,
	GENERATE_LAST_MOVE,
	GENERATE_ZERO_MOVE,
	SOURCE
)
VALUES (@MOVE_ID,
	@WORK_BENCH_NO,

	@WAVE_ID,
	@OWNER_ID,
	@SKU_ID,
	@MOVE_TYPE_SC,
	@JOB_TYPE_SC,
	@TARGET_LOC,
	@FROM_LOC,
	@TO_LOC,
	@WORK_CENTER,
	@PROCESS_PATH_ID,
	@OP_STATION_ID,
	@FROM_PACK_ID,
	@TO_PACK_ID,
	@FROM_PALLET_ID,
	@TO_PALLET_ID,
	@FROM_PALLET_POSITION,
	@TO_PALLET_POSITION,
	@FROM_PROCESS_STATUS,
	@TO_PROCESS_STATUS,
	@LOTABLE_FLAG,
	@LOTNUM_SPLIT_RULE,

	@LOT_ATTR01,
	@LOT_ATTR02,
	@LOT_ATTR03,
	@LOT_ATTR04,
	@LOT_ATTR05,
	@LOT_ATTR06,
	@LOT_ATTR07,
	@LOT_ATTR08,
	@LOT_ATTR09,
	@LOT_ATTR10,
	@LOT_ATTR11,
	@LOT_ATTR12,
	@LOT_ATTR13,
	@LOT_ATTR14,
	@LOT_ATTR15,
	@LOT_ATTR16,
	@LOT_ATTR17,
	@LOT_ATTR18,
	@LOT_ATTR19,
	@LOT_ATTR20,
	@LOT_ATTR21,
	@LOT_ATTR22,
	@LOT_ATTR23,
	@LOT_ATTR24,
	@LOT_ATTR25,
	@LOT_ATTR26,
	@LOT_ATTR27,
	@LOT_ATTR28,
	@INV_ATTR_ID,
	@INV_QTY,
	@UPICKED_QTY,
	@AVAILABLE_QTY,
	@SOURCE_DOC_ID,
	@SOURCE_LINE_ID,
	@REALTED_JOB_ID,
	@WKFLOW_ID,
	@OPER_MODULE_SC,
	@OPER_MODE_SC,
	'N',
	@INV_ATTR_TYPE,
	@READ_ONLY,
	@DEPARTMENT,
	@INV_BILLING_USER_ID,
	@INV_SOURCE_ID,
	@BILLING_ID,
	@DISTINCT_ATTR,
	@PRODNUM_ATTR,
	@RECEIPT_ID,
	@RECEIPT_TYPE,
	@REC_BATCH_ID,
	@RECOMMENDED_LOC,
	@INSPECT_INDICATOR,
	@SKU_UDVC1,
	@SKU_UDVC2,
	@SKU_UDVC3,
	@SKU_UDVC4,
	@SKU_UDVC5,
	@SKU_UDVC6,
	@SKU_UDVC7,
	@SKU_UDVC8,
	@SKU_UDVC9,
	@SKU_UDVC10,
	@SKU_UXF1,
	@SKU_UXF2,
	@SKU_UXF3,
	@SKU_UXF4,
	@SKU_UXF5,
	@OWNER_REL_RULE_ID,
	@GENERATE_LAST_MOVE,
	@GENERATE_ZERO_MOVE,
	'W12'
)";
            // moveIdList is filled in the same order as repCollList, so index i later pairs each
            // returned DTO with the MOVE_ID inserted for it.
            var moveIdList = new List<string>();
            foreach (var repColItem in repCollList)
            {
                // Each merged group draws its own number from AUTO_NUMBER('INV_MOVE_PICK',
                // 'AUTOBIG'), one database round trip per group, through IRDBRep while the insert
                // goes through DBRep.
                var moverNbr = await _dataAccess.IRDBRep.GetDataAsync<string>(@"SELECT AUTO_NUMBER('INV_MOVE_PICK', 'AUTOBIG')");

                moveIdList.Add(moverNbr);
                // Inserts one INV_MOVE_PICK row per group, synchronously. The SQL fixes
                // CARTON_INDICATOR to 'N' and SOURCE to 'W12', and both process statuses are "X".
                // The PICKED_QTY column gets the summed UPICKED_QTY, and the DEPARTMENT parameter
                // carries DEPARTMENT_ID. WORK_BENCH_NO comes from ZoneService.GetWorkBenchNo()
                // rather than from the group.
                var ss = _dataAccess.DBRep.Execute(sqlPt, new
                {
                    //INV_MOVE_PICK
                    MOVE_ID = moverNbr,
                    repColItem.SKU_CATEGORY_NAME,
                    WORK_BENCH_NO = ZoneService.GetWorkBenchNo(),

                    repColItem.WAVE_ID,
                    repColItem.OWNER_ID,
                    repColItem.SKU_ID,
                    repColItem.MOVE_TYPE_SC,
                    repColItem.JOB_TYPE_SC,
                    repColItem.TARGET_LOC,
                    repColItem.FROM_LOC,
                    repColItem.TO_LOC,
                    repColItem.WORK_CENTER,
                    repColItem.PROCESS_PATH_ID,
                    repColItem.OP_STATION_ID,
                    repColItem.FROM_PACK_ID,
                    repColItem.TO_PACK_ID,
                    repColItem.FROM_PALLET_ID,
                    repColItem.TO_PALLET_ID,
                    repColItem.FROM_PALLET_POSITION,
                    repColItem.TO_PALLET_POSITION,
                    FROM_PROCESS_STATUS = "X",
                    TO_PROCESS_STATUS = "X",
                    repColItem.LOTABLE_FLAG,
                    repColItem.LOTNUM_SPLIT_RULE,
                    repColItem.LOT_ATTR01,
                    repColItem.LOT_ATTR02,
                    repColItem.LOT_ATTR03,
                    repColItem.LOT_ATTR04,
                    repColItem.LOT_ATTR05,
                    repColItem.LOT_ATTR06,
                    repColItem.LOT_ATTR07,
                    repColItem.LOT_ATTR08,
                    repColItem.LOT_ATTR09,
                    repColItem.LOT_ATTR10,
                    repColItem.LOT_ATTR11,
                    repColItem.LOT_ATTR12,
                    repColItem.LOT_ATTR13,
                    repColItem.LOT_ATTR14,
                    repColItem.LOT_ATTR15,
                    repColItem.LOT_ATTR16,
                    repColItem.LOT_ATTR17,
                    repColItem.LOT_ATTR18,
                    repColItem.LOT_ATTR19,
                    repColItem.LOT_ATTR20,
                    repColItem.LOT_ATTR21,
                    repColItem.LOT_ATTR22,
                    repColItem.LOT_ATTR23,
                    repColItem.LOT_ATTR24,
                    repColItem.LOT_ATTR25,
                    repColItem.LOT_ATTR26,
                    repColItem.LOT_ATTR27,
                    repColItem.LOT_ATTR28,
                    INV_ATTR_ID = repColItem.INV_ATTR_ID,
                    INV_QTY = repColItem.SUM_INV_QTY,
                    UPICKED_QTY = repColItem.SUM_UPICKED_QTY,
                    AVAILABLE_QTY = repColItem.SUM_AVAILABLE_QTY,
                    SOURCE_DOC_ID = repColItem.SOURCE_DOC_ID,
                    SOURCE_LINE_ID = repColItem.SOURCE_LINE_ID,
                    REALTED_JOB_ID = repColItem.REALTED_JOB_ID,
                    WKFLOW_ID = repColItem.WKFLOW_ID,
                    OPER_MODULE_SC = repColItem.OPER_MODULE_SC,
                    OPER_MODE_SC = repColItem.OPER_MODE_SC,
                    INV_ATTR_TYPE = repColItem.INV_ATTR_TYPE,
                    repColItem.READ_ONLY,
                    DEPARTMENT = repColItem.DEPARTMENT_ID,
                    repColItem.INV_BILLING_USER_ID,
                    repColItem.INV_SOURCE_ID,
                    repColItem.BILLING_ID,
                    repColItem.DISTINCT_ATTR,
                    repColItem.PRODNUM_ATTR,
                    repColItem.RECEIPT_ID,
                    repColItem.RECEIPT_TYPE,
                    repColItem.REC_BATCH_ID,
                    repColItem.RECOMMENDED_LOC,
                    repColItem.INSPECT_INDICATOR,
                    repColItem.SKU_UDVC1,
                    repColItem.SKU_UDVC2,
                    repColItem.SKU_UDVC3,
                    repColItem.SKU_UDVC4,
                    repColItem.SKU_UDVC5,
                    repColItem.SKU_UDVC6,
                    repColItem.SKU_UDVC7,
                    repColItem.SKU_UDVC8,
                    repColItem.SKU_UDVC9,
                    repColItem.SKU_UDVC10,
                    repColItem.SKU_UXF1,
                    repColItem.SKU_UXF2,
                    repColItem.SKU_UXF3,
                    repColItem.SKU_UXF4,
                    repColItem.SKU_UXF5,
                    repColItem.OWNER_REL_RULE_ID,
                    repColItem.GENERATE_LAST_MOVE,
                    repColItem.GENERATE_ZERO_MOVE
                });

            }

            // Moves the wave's replenishment rows from status code '10' to '20'. It runs after all
            // inserts, so a failing insert leaves the statuses unchanged.
            var sqlRep = $@"
    update ""REPLENISHMENT""
    SET REPLENISHMENT_STATUS_SC = '20'

    WHERE WAVE_ID = @waveNbr
    and MOD_TIME <= @MOD_TIME
    and REPLENISHMENT_STATUS_SC = '10'";

            // MOD_TIME is bound as a string of the current local date with time 23:59:59, so rows
            // changed at any time up to the end of today qualify.
            _dataAccess.DBRep.Execute(sqlRep, new { waveNbr = para.WaveId, MOD_TIME = DateTime.Now.Date.ToString("yyyy-MM-dd 23:59:59") });

            // The DTOs returned here reuse the merged values, so a later binding-code split can
            // work without querying again. WKFLOW_ID and the summed UPICKED_QTY are not copied.
            // WORK_BENCH_NO is the group's own value, not the one inserted.
            ret.success(C.R("InvInfoService_000601"));

            //效期管理避免多一次查询，后面拆分绑定码重用数据
            ret.DATA = repCollList.Select((p, i) => new ReplenishmentCollectDTO
            {
                WAVE_ID = p.WAVE_ID,
                OWNER_ID = p.OWNER_ID,
                SKU_ID = p.SKU_ID,
                MOVE_TYPE_SC = p.MOVE_TYPE_SC,
                JOB_TYPE_SC = p.JOB_TYPE_SC,
                TARGET_LOC = p.TARGET_LOC,
                FROM_LOC = p.FROM_LOC,
                TO_LOC = p.TO_LOC,
                WORK_CENTER = p.WORK_CENTER,
                PROCESS_PATH_ID = p.PROCESS_PATH_ID,
                OP_STATION_ID = p.OP_STATION_ID,
                FROM_PACK_ID = p.FROM_PACK_ID,
                TO_PACK_ID = p.TO_PACK_ID,
                FROM_PALLET_ID = p.FROM_PALLET_ID,
                TO_PALLET_ID = p.TO_PALLET_ID,
                FROM_PALLET_POSITION = p.FROM_PALLET_POSITION,
                TO_PALLET_POSITION = p.TO_PALLET_POSITION,
                LOTABLE_FLAG = p.LOTABLE_FLAG,
                LOTNUM_SPLIT_RULE = p.LOTNUM_SPLIT_RULE,
                LOT_ATTR01 = p.LOT_ATTR01,
                LOT_ATTR02 = p.LOT_ATTR02,
                LOT_ATTR03 = p.LOT_ATTR03,
                LOT_ATTR04 = p.LOT_ATTR04,
                LOT_ATTR05 = p.LOT_ATTR05,
                LOT_ATTR06 = p.LOT_ATTR06,
                LOT_ATTR07 = p.LOT_ATTR07,
                LOT_ATTR08 = p.LOT_ATTR08,
                LOT_ATTR09 = p.LOT_ATTR09,
                LOT_ATTR10 = p.LOT_ATTR10,
                LOT_ATTR11 = p.LOT_ATTR11,
                LOT_ATTR12 = p.LOT_ATTR12,
                LOT_ATTR13 = p.LOT_ATTR13,
                LOT_ATTR14 = p.LOT_ATTR14,
                LOT_ATTR15 = p.LOT_ATTR15,
                LOT_ATTR16 = p.LOT_ATTR16,
                LOT_ATTR17 = p.LOT_ATTR17,
                LOT_ATTR18 = p.LOT_ATTR18,
                LOT_ATTR19 = p.LOT_ATTR19,
                LOT_ATTR20 = p.LOT_ATTR20,
                LOT_ATTR21 = p.LOT_ATTR21,
                LOT_ATTR22 = p.LOT_ATTR22,
                LOT_ATTR23 = p.LOT_ATTR23,
                LOT_ATTR24 = p.LOT_ATTR24,
                LOT_ATTR25 = p.LOT_ATTR25,
                LOT_ATTR26 = p.LOT_ATTR26,
                LOT_ATTR27 = p.LOT_ATTR27,
                LOT_ATTR28 = p.LOT_ATTR28,
                INV_ATTR_ID = p.INV_ATTR_ID,
                INV_QTY = p.SUM_INV_QTY,
                AVAILABLE_QTY = p.SUM_AVAILABLE_QTY,
                SOURCE_DOC_ID = p.SOURCE_DOC_ID,
                SOURCE_LINE_ID = p.SOURCE_LINE_ID,
                REALTED_JOB_ID = p.REALTED_JOB_ID,
                OPER_MODULE_SC = p.OPER_MODULE_SC,
                OPER_MODE_SC = p.OPER_MODE_SC,
                INV_ATTR_TYPE = p.INV_ATTR_TYPE,
                READ_ONLY = p.READ_ONLY,
                DEPARTMENT_ID = p.DEPARTMENT_ID,
                INV_BILLING_USER_ID = p.INV_BILLING_USER_ID,
                INV_SOURCE_ID = p.INV_SOURCE_ID,
                BILLING_ID = p.BILLING_ID,
                DISTINCT_ATTR = p.DISTINCT_ATTR,
                PRODNUM_ATTR = p.PRODNUM_ATTR,
                RECEIPT_ID = p.RECEIPT_ID,
                RECEIPT_TYPE = p.RECEIPT_TYPE,
                REC_BATCH_ID = p.REC_BATCH_ID,
                WORK_BENCH_NO = p.WORK_BENCH_NO,
                RECOMMENDED_LOC = p.RECOMMENDED_LOC,
                INSPECT_INDICATOR = p.INSPECT_INDICATOR,
                SKU_UDVC1 = p.SKU_UDVC1,
                SKU_UDVC2 = p.SKU_UDVC2,
                SKU_UDVC3 = p.SKU_UDVC3,
                SKU_UDVC4 = p.SKU_UDVC4,
                SKU_UDVC5 = p.SKU_UDVC5,
                SKU_UDVC6 = p.SKU_UDVC6,
                SKU_UDVC7 = p.SKU_UDVC7,
                SKU_UDVC8 = p.SKU_UDVC8,
                SKU_UDVC9 = p.SKU_UDVC9,
                SKU_UDVC10 = p.SKU_UDVC10,
                SKU_UXF1 = p.SKU_UXF1,
                SKU_UXF2 = p.SKU_UXF2,
                SKU_UXF3 = p.SKU_UXF3,
                SKU_UXF4 = p.SKU_UXF4,
                SKU_UXF5 = p.SKU_UXF5,
                OWNER_REL_RULE_ID = p.OWNER_REL_RULE_ID,
                GENERATE_LAST_MOVE = p.GENERATE_LAST_MOVE,
                GENERATE_ZERO_MOVE = p.GENERATE_ZERO_MOVE,
                SKU_CATEGORY_NAME = p.SKU_CATEGORY_NAME,
                MOVE_ID = moveIdList[i]
            }).ToList();

            return ret;
        }


        /// <summary>
        /// 补货库存查询
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<OutPut<List<ReplenishmentRenturnInv>>> ReplenishmentGetInvAsync(ReplenishmentRenturnPara para)
        {
            OutPut<List<ReplenishmentRenturnInv>> ret = new OutPut<List<ReplenishmentRenturnInv>>();
            // OWN_ID and SKU_ID are copied to lists; ToList throws if either is null.
            var ownId = para.OWN_ID.ToList();
            var skuId = para.SKU_ID.ToList();
            var waveNbr = para.WAVE_ID;

            //先判断此区域是否启用了动态拣选，然后在进行查询
            var sql = new { owner_ids = ownId, sku_ids = skuId, waveid = waveNbr };

            // The object named sql holds the query parameters, not SQL text; the statement comes
            // from Resource.SELECT_REPREN and returns one row per demand with its SKU
            // characteristic.
            var queryData = (await _dataAccess.IRDBRep.GetDataListAsync<ReplenishmentRenturn>(Resource.SELECT_REPREN, sql)).ToList();

            // Distinct SKU_CHARACTERISTICS_SC values serve two roles: they filter inventory by
            // STATUS_SC, and each is parsed into a result row.
            var skuCList = queryData.Select(p => p.SKU_CHARACTERISTICS_SC).Distinct().ToList();

            // Checked after the characteristic list is built, but before any inventory is read, so
            // no demand rows means an error and no further queries.
            if (queryData.Count == 0)
            {
                return new OutPut<List<ReplenishmentRenturnInv>> { STATUS = BusinessStatus.ERROR, MESSAGE = new List<string> { C.R("InvInfoService_000632") } };
            }

            //根据货主汇总
            var ownList = queryData.Select(p => p.OWNER_ID).Distinct();
            var returnList = new List<ReplenishmentRenturnInv>();
            // Each distinct owner of the demand rows is processed separately, and its result rows
            // are appended to returnList.
            foreach (var own in ownList)
            {
                // Loads every inventory row of this owner joined to its location into memory,
                // keeping location usage, status, attribute, quantity and location for the filters
                // below.
                var queryData1 = EFProvider.DBQueryNoTracking.Set<location>()
                    .Join(EFProvider.DBQueryNoTracking.Set<inv_lot_loc_lpn_case>()
                            .Where(i => i.OWNER_ID == own),
                        l => l.LOC,
                        i => i.LOC,
                        (l, i) => new
                        {
                            l.LOC_USAGE_SC,
                            i.OWNER_ID,
                            i.SKU_ID,
                            i.STATUS_SC,
                            i.INV_ATTR,
                            i.INV_QTY,
                            i.LOC
                        })
                    .ToList();
                // Keeps rows whose owner was requested and whose STATUS_SC equals one of the
                // demand characteristics.
                queryData1 = queryData1
                    .Where(p => ownId.Contains(p.OWNER_ID) && skuCList.Contains(p.STATUS_SC)).ToList();

                //解析货品特征存储到实体
                foreach (var skuCha in skuCList)
                {
                    // Builds one result row per characteristic value for the current owner. Keys
                    // parsed from the value fill the properties of the same name after type
                    // conversion; unknown keys are ignored. Example: 2 owners and 3 characteristic
                    // values add 6 such rows.
                    var sqlRet = new ReplenishmentRenturnInv();
                    IDictionary<string, string> valueDictionary = CoreExtensions.ToIDictionary(skuCha);
                    foreach (var attr in valueDictionary)
                    {
                        var property = sqlRet.GetType().GetProperty(attr.Key);
                        if (property != null)
                        {
                            property.SetValue(sqlRet, ((String)attr.Value).ToNullableType(property.PropertyType));
                        }
                    }

                    sqlRet.OWNER_ID = own;
                    returnList.Add(sqlRet);
                }

                // Shipping orders named by this owner's demand rows; an owner with none skips the
                // order-location lookup.
                var shippingOrderIds = queryData.Where(p => p.OWNER_ID == own).Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();

                var shippStartData = new List<ReplenishmentRenturnInv>();
                // Stock-up lines of those orders at a location, kept only when no
                // shipping_pick_detail row exists for the same order and line, which is the
                // existing comment's unallocated case.
                if (shippingOrderIds.Count > 0)
                {
                    //根据货主查询出货口（未分配的订单）
                    shippStartData = await EFProvider.DBQueryNoTracking.Set<shipping_stockup_detail>()
                        .Where(p => p.OWNER_ID == own && shippingOrderIds.Contains(p.SHIPPING_ORDER_ID))
                        .Select(p => new ReplenishmentRenturnInv()
                        {
                            SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = p.ORDER_LINE_ID,
                            LOC = p.LOC
                        })
                        .Where(p => !EFProvider.DBQueryNoTracking.Set<shipping_pick_detail>()
                            .Where(w => w.SHIPPING_ORDER_ID == p.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == p.ORDER_LINE_ID).Any()).ToListAsync();

                    // Sums in-memory inventory per location, for SKU-BS locations used by these
                    // order lines, and keeps locations whose total is above zero. Example: rows of
                    // 3 and 0 at one location give 3 and stay; a location summing to 0 is dropped.
                    if (shippStartData.Count > 0)
                    {
                        //出货口列表
                        var locs = shippStartData.Select(p => p.LOC).Distinct().ToList();
                        //查询的库存可用等于0不添加
                        var invLoc = queryData1.Where(p => p.LOC_USAGE_SC == "SKU-BS"
                                                           && locs.Contains(p.LOC))
                                               .GroupBy(p => p.LOC).Select(p => new ReplenishmentRenturnInv
                                               {
                                                   OWNER_ID = p.First().OWNER_ID,
                                                   SKU_ID = p.First().SKU_ID,
                                                   LOC = p.First().LOC,
                                                   INV_ATTR = p.First().INV_ATTR,
                                                   AVAILABLE_QTY = p.Sum(p => p.INV_QTY),
                                                   STATUS_SC = p.First().STATUS_SC
                                               })
                                               .Where(p => p.AVAILABLE_QTY > 0).ToList();
                        if (invLoc.Count > 0)
                        {
                            // Pairs each unallocated order line with the inventory total at its
                            // location; an order line at a location without stock produces no row.
                            var shippStartDataInv = shippStartData.Join(invLoc, p => p.LOC, a => a.LOC, (p, a) => new ReplenishmentRenturnInv()
                            {
                                SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID,
                                ORDER_LINE_ID = p.ORDER_LINE_ID,
                                LOC = a.LOC,
                                AVAILABLE_QTY = a.AVAILABLE_QTY,
                                OWNER_ID = a.OWNER_ID,
                                SKU_ID = a.SKU_ID,
                                INV_ATTR = a.INV_ATTR,
                                STATUS_SC = a.STATUS_SC
                            }).ToList();

                            // Reads stock-up lines at SKU-BS locations for orders whose status
                            // code lies between "10" and "50" as strings, together with their pick
                            // details. This query is not limited to the current owner or to the
                            // orders above.
                            var data = await EFProvider.DBQueryNoTracking.Set<shipping_stockup_detail>()
                                .Where(p => p.LOC != null)
                                .Join(EFProvider.DBQueryNoTracking.Set<location>().Where(l => l.LOC_USAGE_SC == "SKU-BS"),
                                    l => l.LOC, s => s.LOC,
                                    (s, l) => s)
                                .Join(EFProvider.DBQueryNoTracking.Set<shipping_order>()
                                        .Where(o => string.Compare(o.ORDER_STATUS_SC, "10") >= 0 && string.Compare(o.ORDER_STATUS_SC, "50") <= 0),
                                    s => s.SHIPPING_ORDER_ID,
                                    o => o.SHIPPING_ORDER_ID,
                                    (s, o) => s)
                                .Join(EFProvider.DBQueryNoTracking.Set<shipping_pick_detail>(),
                                    s => new { s.SHIPPING_ORDER_ID, s.ORDER_LINE_ID }, p => new { p.SHIPPING_ORDER_ID, p.ORDER_LINE_ID },
                                    (s, p) => new { s, p })
                                .Select(n => new ReplenishmentRenturnInv
                                {
                                    OWNER_ID = n.s.OWNER_ID,
                                    SHIPPING_ORDER_ID = n.s.SHIPPING_ORDER_ID,
                                    ORDER_LINE_ID = n.s.ORDER_LINE_ID,
                                    LOC = n.s.LOC,
                                    LOC_ALLOCATE_QTY = n.p.ALLOCATED_QTY
                                }).ToListAsync();


                            // Groups the pick details by order, line and location, summing
                            // ALLOCATED_QTY. Only groups whose sum is exactly zero are kept.
                            var data2 = data.GroupBy(p => new { SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID, ORDER_LINE_ID = p.ORDER_LINE_ID, LOC = p.LOC })
                                            .Select(p => new ReplenishmentRenturnInv()
                                            {
                                                OWNER_ID = p.First().OWNER_ID,
                                                SHIPPING_ORDER_ID = p.First().SHIPPING_ORDER_ID,
                                                ORDER_LINE_ID = p.First().ORDER_LINE_ID,
                                                LOC_ALLOCATE_QTY = p.Sum(p => p.LOC_ALLOCATE_QTY),
                                                LOC = p.First().LOC
                                            }).Where(p => p.LOC_ALLOCATE_QTY == 0).ToList();

                            // Because data2 holds only zero-sum groups, each joined row ends up
                            // with LOC_ALLOCATE_QTY 0 when a zero-allocation group matches, and
                            // null otherwise.
                            shippStartDataInv.ForEach(p =>
                            {
                                var se = data2.FirstOrDefault(a => a.OWNER_ID == p.OWNER_ID && a.SHIPPING_ORDER_ID == p.SHIPPING_ORDER_ID
                                                                                            && a.ORDER_LINE_ID == p.ORDER_LINE_ID
                                                                                            && a.LOC == p.LOC);
                                p.LOC_ALLOCATE_QTY = se?.LOC_ALLOCATE_QTY;
                            });

                            returnList.AddRange(shippStartDataInv);
                        }
                    }
                }


                // This owner's demand rows; each one adds exactly one result row, through one of
                // the two branches below.
                var queryDataOwn = queryData.Where(p => p.OWNER_ID == own).ToList();


                //库存中获取预留出货口
                foreach (var queryRow in queryDataOwn)
                {

                    //优先获取订单行暂存的地点
                    //2、需求：订单明细上手动填写了某个“出货库位”，补货推荐按该出货口推荐补货的时候不再过滤“可用库存有可用数量”的限制；
                    var data3 = queryData1.Where(p => queryRow.MOVE_TYPE_SC == p.LOC_USAGE_SC
                                                      && p.SKU_ID == queryRow.SKU_ID
                                                      && p.STATUS_SC == queryRow.SKU_CHARACTERISTICS_SC
                                                      && p.LOC != null).FirstOrDefault()?.LOC;
                    // data3 is the first inventory location whose usage equals the row's
                    // MOVE_TYPE_SC and whose SKU and status match. When there is no such location,
                    // no staged order line can match, and the row takes the else branch.
                    var shippStartDataRow = shippStartData.FirstOrDefault(shi => data3 != null && shi.LOC == data3);
                    if (shippStartDataRow != null)
                    {
                        var queryDataRow = new ReplenishmentRenturnInv();
                        // Copies the demand row and points it at the staged order line and its
                        // location; AVAILABLE_QTY and INV_ATTR are set to the fixed values written
                        // here rather than read from inventory.
                        queryDataRow = queryRow.Clone<ReplenishmentRenturn, ReplenishmentRenturnInv>();
                        queryDataRow.SHIPPING_ORDER_ID = shippStartDataRow.SHIPPING_ORDER_ID;
                        queryDataRow.ORDER_LINE_ID = shippStartDataRow.ORDER_LINE_ID;
                        queryDataRow.LOC = shippStartDataRow.LOC;
                        queryDataRow.AVAILABLE_QTY = 1000000;
                        queryDataRow.INV_ATTR = "1000000";
                        //查询订单分配可用库存
                        var orderDetail = EFProvider.DBQueryNoTracking.Set<shipping_pick_detail>()
                            .Where(p => p.SHIPPING_ORDER_ID == queryDataRow.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == queryDataRow.ORDER_LINE_ID)
                            .Sum(p => p.ALLOCATED_QTY);
                        // LOC_ALLOCATE_QTY is the total ALLOCATED_QTY across that order line's
                        // pick details, read in a synchronous query for each matching demand row.
                        queryDataRow.LOC_ALLOCATE_QTY = Convert.ToDecimal(orderDetail);
                        //只需要一条
                        returnList.Add(queryDataRow);
                    }
                    else
                    {
                        //3、当库内的库存大于订单订货可用量时，也不推荐生成补货任务（交付总量只与单个订单相关，不计同物料的总量）；
                        var queryDataQty = queryData1.Where(p => queryRow.OWNER_ID == p.OWNER_ID && queryRow.SKU_ID == p.SKU_ID
                                                                                                  && queryRow.LOC == p.LOC
                                                                                                  && queryRow.SKU_CHARACTERISTICS_SC == p.STATUS_SC).FirstOrDefault();
                        // When inventory matches on owner, SKU, location and status, the demand
                        // row itself is updated with that row's INV_ATTR and INV_QTY; otherwise it
                        // keeps the values from the query.
                        if (queryDataQty != null)
                        {
                            queryRow.INV_ATTR = queryDataQty.INV_ATTR;
                            queryRow.AVAILABLE_QTY = queryDataQty.INV_QTY;
                        }
                        var queryDataInv = queryRow.Clone<ReplenishmentRenturn, ReplenishmentRenturnInv>();
                        queryDataInv.SHIPPING_ORDER_ID = queryRow.SHIPPING_ORDER_ID;
                        queryDataInv.ORDER_LINE_ID = queryRow.ORDER_LINE_ID;
                        // In this branch LOC_ALLOCATE_QTY carries the row's available quantity, as
                        // read from inventory or from the query.
                        queryDataInv.LOC_ALLOCATE_QTY = queryRow.AVAILABLE_QTY;
                        queryDataInv.INV_SKU_ATTR = queryRow.INV_SKU_ATTR;
                        returnList.Add(queryDataInv);
                    }
                }
            }

            // An empty result is a success without data; the EMPTY_VALUE check below runs only
            // when rows were produced.
            if (returnList.Count == 0)
            {
                ret.success(C.R("InvInfoService_000635"));
            }
            else
            {
                // Any demand row flagged EMPTY_VALUE "Y" adds the error message; the list is
                // passed to success afterwards either way.
                if (queryData.FirstOrDefault(p => p.EMPTY_VALUE == "Y") != null)
                {
                    ret.error($"出货库位或库存可用等于0");
                }
                ret.success(C.R("InvInfoService_000636"), returnList);
            }
            return ret;
        }

        /// <summary>
        /// 扫描工作站
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<OutPut<ScanLocPickDTO>> ScanWorkStationAsync(ScanScanLocStockupPara para)
        {
            OutPut<ScanLocPickDTO> output = new OutPut<ScanLocPickDTO>();


            // Matches the scanned code without regard to case, by upper-casing both sides, and
            // accepts only Station or PackStation locations. It reads through the tracked DBRep
            // set.
            var workStation = await EFProvider.DBRep.Set<location>().FirstOrDefaultAsync(l => l.LOC.ToUpper() == para.LocId.ToUpper()
                              && (l.LOC_USAGE_SC == LocationUsage.Station || l.LOC_USAGE_SC == LocationUsage.PackStation));
            if (workStation == null)
            {
                output.error(C.R("InvInfoService_000637"));
                return output;
            }

            // LOC echoes the scanned text as entered, not the stored casing; the workbench comes
            // from the matched station.
            var returnMode = new ScanLocPickDTO()
            {
                LOC = para.LocId,
                WORK_BENCH_NO = workStation.WORK_BENCH_NO
            };
            output.success(C.R("InvInfoService_000639"), returnMode);
            return output;
        }

        /// <summary>
        /// 扫描库位
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<OutPut<ScanLocStockupDTO>> ScanLocStockupAsync(ScanScanLocStockupPara para)
        {
            OutPut<ScanLocStockupDTO> output = new OutPut<ScanLocStockupDTO>();

            var workSType = new[]
            {
                LocationUsage.Station,
                LocationUsage.PackStation

            };
            // The lookup ignores case, as in the station scan. A scanned code that is a station or
            // pack station is rejected, because this step expects a storage location.
            var workSta = await EFProvider.DBQueryNoTracking.Set<location>().FirstOrDefaultAsync(l => l.LOC.ToUpper() == para.LocId.ToUpper() && workSType.Contains(l.LOC_USAGE_SC));
            if (workSta != null)
            {
                output.error("请扫描货位地址");
                return output;
            }

            // Gets the zone linked to the scanned code through ZoneService; a failure returns its
            // messages unchanged.
            var zoneRet = await ZoneService.GetZoneIdByExistWorkStation(para.LocId);

            if (zoneRet.STATUS != BusinessStatus.SUCCESS)
            {
                output.error(zoneRet.MESSAGE);
                return output;
            }

            var zoneId = zoneRet.DATA;
            // Reads the location from v_pick_loc with a parameterised, exact match on LOC.
            // STOCKUP_WORK_BENCH_NO is aliased to WORK_BENCH_NO for the result below, and only the
            // first row is used.
            var loc = (await _dataAccess.IRDBRep.GetDataTableAsync("select *,STOCKUP_WORK_BENCH_NO WORK_BENCH_NO from v_pick_loc where LOC=@LOC",
                new { LOC = para.LocId })).AsEnumerable().FirstOrDefault();
            if (loc == null)
            {
                output.error(C.R("InvInfoService_000234"));
                return output;
            }

            // The location's ZONE_ID must equal the zone from ZoneService; a mismatch returns a
            // message naming both zones.
            if (loc.AsEnu__String("ZONE_ID") != zoneId)
            {
                output.error($"货位{para.LocId}所属区域为{loc.AsEnu__String("ZONE_ID")}和工作站所属区域{zoneId}不一致");
                return output;
            }

            var returnMode = new ScanLocStockupDTO()
            {
                LOC = para.LocId,
                WORK_BENCH_NO = loc.AsEnu__String("WORK_BENCH_NO"),
                LOC_USAGE = loc.AsEnu__String("LOC_USAGE_SC"),
                CARRIER_TYPE = loc.AsEnu__String("CARRIER_TYPE"),
                ZONE_ID = zoneId
            };
            output.success(C.R("InvInfoService_000456"), returnMode);

            return output;
        }

        /// <summary>
        /// 扫描兜
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<OutPut<ScanPocketStockupDTO>> ScanPocketStockupAsync(ScanPocketStockupPara para)
        {
            OutPut<ScanPocketStockupDTO> output = new OutPut<ScanPocketStockupDTO>();

            // Exact match on LOC, unlike the case-insensitive station scans.
            var loc = await EFProvider.DBQueryNoTracking.Set<location>().FirstOrDefaultAsync(l => l.LOC == para.LocId);
            if (loc == null)
            {
                output.error(C.R("InvInfoService_000234"));
                return output;
            }

            // Only PACK-BOX locations are accepted as pockets.
            if (loc.LOC_USAGE_SC != "PACK-BOX")
            {
                output.error(C.R("InvInfoService_000641"));
                return output;
            }

            config_detail config =
                await EFProvider.DBQueryNoTracking.Set<config_detail>()
                    .FirstOrDefaultAsync(c => c.MODULE_ID == "ScanPocketSetting" && c.DATA_GROUP == "NOREPEATZONE");
            // The zone check applies only when the ScanPocketSetting NOREPEATZONE entry exists and
            // its DEFAULT_VALUE contains the location's ZONE_ID as an ordinal substring. Example:
            // a value of "Z1,Z2" contains "Z1".
            if (config != null && config.DEFAULT_VALUE.IndexOf(loc.ZONE_ID, StringComparison.Ordinal) >= 0)
            {
                zone_shp_align boxZone =
                    await EFProvider.DBQueryNoTracking.Set<zone_shp_align>()
                        .FirstOrDefaultAsync(z => z.CARRIER_ID == para.LocId);
                // A box with no zone alignment passes; a box already aligned to a zone other than
                // para.ZoneId is rejected.
                if (boxZone != null && para.ZoneId != boxZone.ZONE_ID)
                {
                    output.error(C.R("InvInfoService_000235"));
                    return output;
                }
            }

            ScanPocketStockupDTO returnMode = new ScanPocketStockupDTO
            {
                BOX_ID = para.LocId,
                BOX_TYPE = loc.CARRIER_TYPE,
                ZONE_ID = loc.ZONE_ID,
                WORK_BENCH_NO = loc.WORK_BENCH_NO
            };

            output.success(C.R("InvInfoService_000463"), returnMode);

            return output;
        }

        /// <summary>
        /// 获取工作站集合
        /// </summary>
        /// <returns></returns>
        public async Task<OutPut<List<SelectListDTO>>> GetPackStationsAsync(InvInfoQueryPara para)
        {
            OutPut<List<SelectListDTO>> output = new OutPut<List<SelectListDTO>>();

            // An empty Station defaults to PackStation, and the default is written back onto para.
            if (string.IsNullOrEmpty(para.Station))
            {
                para.Station = LocationUsage.PackStation;
            }
            var ret = await EFProvider.DBQueryNoTracking.Set<location>()
                    .Where(l => l.LOC_USAGE_SC == para.Station)
                    .OrderBy(l => l.LOC)
                    .AsNoTracking().ToListAsync();
            // Each station location becomes a list entry with LOC as Text and WORK_BENCH_NO as
            // Value, in LOC order.
            List<SelectListDTO> selectListDtOs = ret.Select(item => new SelectListDTO() { Text = item.LOC, Value = item.WORK_BENCH_NO }).ToList();

            output.success(C.R("InvInfoService_000510"), selectListDtOs);
            return output;
        }

        #region 补货模板规则定义

        /// <summary>
        /// 新增或修改创建模板数据库
        /// </summary>
        /// <param name="template"></param>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<OutPut<SyncResult>> NewUpadeReplenishmentTemplateAsync(replenishment_template template, ReplenishmentTemplatePara para)
        {
            OutPut<SyncResult> ret = new OutPut<SyncResult>();

            // Resolves IReplenTemplateService from the container and takes its replenishment
            // definitions; the cast gives null when DATA is not a List<sku_replenishment>.
            var skuReplenishmentAdd = (await AutofacExt.GetFromFac<IReplenTemplateService>().ReplenishmentDefinitionAsync(false)).DATA;

            var inv_move = skuReplenishmentAdd as List<sku_replenishment>;

            //模板存在更改内容，若为新建则直接保存
            if (template.TEMPLATE_DEFINITION != para.TemplateDefinition)
            {
                //若存在直接修改
                var oldSkuReplenishment = template.SKU_REPLENISHMENTs.ToList();
                // Runs only when the stored definition differs from para's. Each current
                // sku_replenishment is removed together with its detail rows, details first.
                foreach (var repl in oldSkuReplenishment)
                {
                    var skuRepDetail = template.SKU_REPLENISHMENTs.First(sr => sr.SKU_REP_MASTER_ID == repl.SKU_REP_MASTER_ID).sku_replenishment_details;
                    foreach (var skuReplenishmentDetail in skuRepDetail)
                    {
                        EFProvider.DBContext.Remove(skuReplenishmentDetail);
                    }
                    EFProvider.DBContext.Remove(repl);
                }
                // Commits the removals at once. The template changes and the new sku_replenishment
                // list assigned below remain pending.
                EFProvider.DBContext.SaveChanges();
                //修改账套表数据
                template.REPLENISHMENT_TEMPLATE_ID = para.ReplenishmentTemplateId;
                template.TEMPLATE_DEFINITION = para.TemplateDefinition;
                template.REP_BATCH_ATTR_SC = para.BatchAddCondition;

                template.SKU_REPLENISHMENTs = inv_move;
            }
            // The template is added to the context on both paths and is not saved here; the
            // success message is the same whether or not the definition changed.
            _dataAccess.DBContext.Add(template);
            ret.success($"新增账套:{para.ReplenishmentTemplateId}成功.");
            return ret;
        }



        /// <summary>
        /// 保存模板数据
        /// </summary>
        /// <param name="templateArray"></param>
        /// <returns></returns>
        public IEnumerable<SyncResult> SaveReplenishmentTemplate(replenishment_template[] templateArray)
        {
            // One result per error, new template or deleted template, followed by a final row
            // listing every stored template; null or empty input returns an empty list.
            var ret = new List<SyncResult>();

            #region 账套表增减改

            //没有参数
            if (templateArray == null || templateArray.Length == 0)
            {
                return ret;
            }

            // Among ADD rows, a row is flagged when another ADD row with the same ID has a higher
            // ROVERSION. Example: ID A at versions 1 and 2 flags only version 1; equal versions
            // flag neither.
            var templateAddListCheck = templateArray.Where(_ => _.ROW_STATUS == TemplateData.STATUS.ADD).ToList();

            //ID相同
            templateAddListCheck.ForEach(idCheck =>
            {
                if (templateArray.Any(t => t.ROW_STATUS == TemplateData.STATUS.ADD && t.REPLENISHMENT_TEMPLATE_ID == idCheck.REPLENISHMENT_TEMPLATE_ID &&
                                            t.ROVERSION > idCheck.ROVERSION))
                {
                    idCheck.ERROR_MSG = $"ID:{idCheck.REPLENISHMENT_TEMPLATE_ID},重复,请检测.";
                    ret.Add(new SyncResult
                    {
                        IS_OK = BusinessStatus.ERROR,
                        DATA = idCheck
                    });
                    // return only ends this lambda call; the ForEach still checks the remaining
                    // rows.
                    return;
                }
            });
            // EDIT rows get the same same-ID check. A row can be reported more than once, for
            // example for a duplicate ID and again for missing attributes.
            var templateEditListCheck = templateArray.Where(_ => _.ROW_STATUS == TemplateData.STATUS.EDIT).ToList();


            //模板编辑存在相同ID
            templateEditListCheck.ForEach(idCheck =>
            {
                if (templateArray.Any(t => t.ROW_STATUS == TemplateData.STATUS.EDIT && t.REPLENISHMENT_TEMPLATE_ID == idCheck.REPLENISHMENT_TEMPLATE_ID &&
                                            t.ROVERSION > idCheck.ROVERSION))
                {
                    idCheck.ERROR_MSG = $"ID:{idCheck.REPLENISHMENT_TEMPLATE_ID},重复,请检测.";
                    ret.Add(new SyncResult
                    {
                        IS_OK = BusinessStatus.ERROR,
                        DATA = idCheck
                    });
                    return;
                }
            });

            //检查有没有选取SKU，物料特征，物料属性
            templateArray.Where(_ => _.ROW_STATUS != TemplateData.STATUS.NONE &&
                                        (string.IsNullOrEmpty(_.REP_BATCH_ATTR_SC) || string.IsNullOrEmpty(_.REP_SKU_ATTR_SC)))
                .ToList().ForEach(template =>
                {
                    // Every row other than NONE needs both REP_BATCH_ATTR_SC and REP_SKU_ATTR_SC;
                    // a row missing either gets this message and an ERROR result.
                    template.ERROR_MSG = $"账套ID:{template.REPLENISHMENT_TEMPLATE_ID},备注:{template.TEMPLATE_DESCRIPTION} 的批次属性{template.REP_BATCH_ATTR_SC}，物料特征{template.REP_SKU_ATTR_SC}不完整";
                    ret.Add(new SyncResult
                    {
                        IS_OK = BusinessStatus.ERROR,
                        DATA = template
                    });
                });

            #endregion

            #region 执行部分

            // The execution part runs only when validation produced no results; otherwise the
            // method goes straight to the save below and returns the errors.
            if (ret.Count == 0)
            {
                //模板不为空
                if (templateArray != null && templateArray.Length > 0)
                {
                    //获取模板数据库
                    var repTemplateId = templateArray.Select(_ => _.REPLENISHMENT_TEMPLATE_ID).ToArray();
                    // Loads the tracked templates whose IDs appear in the input, including their
                    // SKU_REPLENISHMENTs, for both the add and the delete steps.
                    var templateDb = EFProvider.DBQuery.Set<replenishment_template>().Include(i => i.SKU_REPLENISHMENTs)
                                               .Where(w => repTemplateId.Contains(w.REPLENISHMENT_TEMPLATE_ID)).ToList();

                    //找出需要新建的账套
                    var templateAddList = templateArray.Where(_ => _.ROW_STATUS == TemplateData.STATUS.ADD)
                                                       .Select(s => s.REPLENISHMENT_TEMPLATE_ID)
                                                       .Except(templateDb.Select(d => d.REPLENISHMENT_TEMPLATE_ID)).ToList();
                    // ADD IDs that are not yet stored; Except also removes repeated IDs. Each one
                    // is built from the first input row with that ID.
                    foreach (var templateAdd in templateAddList)
                    {
                        var replenTemplate = templateArray.First(t => t.REPLENISHMENT_TEMPLATE_ID == templateAdd);
                        // A new template carries the row's attribute settings and mode, plus a
                        // definition serialised from one default sku_replenishment with strategy
                        // PICKED, indicator SKU, no SKU priority and HIGH priority.
                        var newreplenTemplate = new replenishment_template
                        {
                            SKU_REPLENISHMENTs = new List<sku_replenishment>(),
                            REP_SKU_ATTR_SC = replenTemplate.REP_SKU_ATTR_SC,
                            REP_BATCH_ATTR_SC = replenTemplate.REP_BATCH_ATTR_SC,
                            REP_MODE = replenTemplate.REP_MODE,
                            TEMPLATE_DEFINITION = FacilityMethod.ContractToString(new List<sku_replenishment>
                            {
                                new sku_replenishment
                                {
                                    STRATEGY_SC = StrategySc.PICKED,
                                    SKU_PROPERTY_INDICATOR = "SKU",
                                    IS_SKU_PRIORITY = "N",
                                    REP_PRIORITY_SC = "HIGH"
                                }
                            }),
                            REPLENISHMENT_TEMPLATE_ID = replenTemplate.REPLENISHMENT_TEMPLATE_ID,
                            MOD_TIME = DateTime.Now
                        };
                        // Each new template is saved at once, so added templates are committed one
                        // by one before any deletion is staged.
                        EFProvider.DBContext.Replenishment_template.Add(newreplenTemplate);
                        EFProvider.DBContext.SaveChanges();

                        //新增和修改表
                        templateDb.Add(newreplenTemplate);
                        // Result rows for new templates set only DATA, with no IS_OK value.
                        ret.Add(new SyncResult
                        {
                            DATA = newreplenTemplate
                        });
                    }

                    //要删除的账套
                    foreach (var templateDelete in templateArray.Where(_ => _.ROW_STATUS == TemplateData.STATUS.DELETE))
                    {
                        //获取受影响的物料特征记录
                        var skuReplenishments = templateDb
                            .Where(t => t.REPLENISHMENT_TEMPLATE_ID == templateDelete.REPLENISHMENT_TEMPLATE_ID)
                            .SelectMany(t => t.SKU_REPLENISHMENTs).ToList();
                        //子表的
                        var skuReplenishmentDetails = skuReplenishments.SelectMany(s => s.sku_replenishment_details).ToList();


                        // Detail rows are removed before their sku_replenishment rows, which are
                        // removed before the template; all three deletions stay staged until the
                        // save below.
                        if (skuReplenishmentDetails.Count > 0)
                        {
                            EFProvider.DBContext.sku_replenishment_detail.RemoveRange(skuReplenishmentDetails);
                        }

                        if (skuReplenishments.Count > 0)
                        {
                            EFProvider.DBContext.sku_replenishment.RemoveRange(skuReplenishments);
                        }

                        // The template itself is removed only when the input row carries an ID,
                        // and it is looked up among the loaded templates.
                        if (templateDelete.REPLENISHMENT_TEMPLATE_ID != null)
                            EFProvider.DBContext.Remove(templateDb.FirstOrDefault(d => d.REPLENISHMENT_TEMPLATE_ID == templateDelete.REPLENISHMENT_TEMPLATE_ID));


                        // Each deletion reports a text message, not the deleted entity.
                        ret.Add(new SyncResult
                        {
                            DATA = "模板" + templateDelete.REPLENISHMENT_TEMPLATE_ID + "删除成功."
                        });
                    }
                }
                //成功加载到页面
                ret.Add(new SyncResult
                {
                    IS_OK = BusinessStatus.SUCCESS,
                    DATA = EFProvider.DBContext.Set<replenishment_template>().ToList().Select(t => new
                    {
                        t.REPLENISHMENT_TEMPLATE_ID,
                        t.TEMPLATE_DEFINITION,
                        t.TEMPLATE_DESCRIPTION,
                        t.MOD_TIME,
                        t.MOD_USER_ID,
                        PermittedLocCtgrs = new
                        {
                            t.PERMITTED_LOC_CTGRY0,
                            t.PERMITTED_LOC_CTGRY1,
                            t.PERMITTED_LOC_CTGRY2,
                            t.PERMITTED_LOC_CTGRY3,
                            t.PERMITTED_LOC_CTGRY4,
                            t.PERMITTED_LOC_CTGRY5,
                            t.PERMITTED_LOC_CTGRY6,
                            t.PERMITTED_LOC_CTGRY7,
                            t.PERMITTED_LOC_CTGRY8,
                            t.PERMITTED_LOC_CTGRY9
                        },
                        t.EXCLUSIVE_INV_STATUS_SC,
                        t.REP_PRIORITY_SC,
                        t.ORDER_TO_COMBINE,
                        t.REP_DEAL_MEANS_SC,
                        t.PNT_ACTIVE_ZONE_SC,
                        t.REPLENISHMENT_DESC_MEANS_SC,
                        t.REP_SKU_ATTR_SC,
                        t.REP_BATCH_ATTR_SC,
                        t.REP_MODE,
                        IS_EDIT = false,
                        IS_CHILDTABLE = false
                    })
                });
            }

            #endregion

            // After validation or execution, ret holds at least one entry, so ret[0] exists. When
            // Save returns zero or less, that first entry is marked ERROR. Depending on what ran,
            // it is the first validation error, new template, deletion or the final template list.
            if (EFProvider.DBContext.Save() <= 0)
            {
                ret[0].IS_OK = BusinessStatus.ERROR;

                ret[0].ERROR_MSG = "保存异常";
            }
            return ret;
        }
        #endregion
    }
}
