/*
 * Copies warehouse rule tables from one warehouse database to another, one page at a time. It can
 * also wipe every rule table in a target warehouse, and it reads SKU pages together with their
 * related rows. Each copy method sets the login user and opens one child container for the source
 * warehouse and one for the target. It then reads a single sorted page from the source, maps each
 * row into a new entity bound to the target warehouse, inserts it and commits once, and reports
 * the outcome as a one-element CopyResult list flagged Y or N. GetSkuData narrows the query by
 * owner authority and user, then merges the related rule, UDF, barcode and alias rows into edit
 * DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;

using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Utility.Json;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;

using System.Transactions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using AutoMapper;
using ProtoModel = SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.UserSession;
using static Dapper.SqlMapper;
using Quantum.FrameWorkCore.Consts;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Out;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 复制库存盘点差异规则
        /// </summary>
        /// <param name="fromwh"></param>
        /// <param name="towh"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <returns></returns>
        private List<CopyResult> SaveCopyInvCountDiffRule(SCM.RoleManage.DTO.WHConfigQueryDTO fromwh, SCM.RoleManage.DTO.WHConfigQueryDTO towh, int PageSize, int PageIndex, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Called first, before any container is created and before AutoFillModelData runs,
            // with the user and session id passed in by the caller.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var result = new List<CopyResult>();
            // The DTO is passed by ref, so GetCreateChildContainer may update fromwh. Both
            // containers are disposed in the finally block whether the copy succeeds or fails.
            IWorkContextScope fromcontainer = UnityTool.GetCreateChildContainer(ref fromwh);
            var fromuow = ((IWmsWorkContext)fromcontainer.WorkContext).Resolve<CrudRepository<inv_count_difference_rule>>();
            var fromuowheader = ((IWmsWorkContext)fromcontainer.WorkContext).Resolve<UnitOfWork<scmwmsContext>>();
            IWorkContextScope tocontainer = UnityTool.GetCreateChildContainer(ref towh);
            var touow = ((IWmsWorkContext)tocontainer.WorkContext).Resolve<CrudRepository<inv_count_difference_rule>>();
            // The inserts made through touow are committed through this unit of work once, after
            // the whole page has been inserted.
            var touowheader = ((IWmsWorkContext)tocontainer.WorkContext).Resolve<UnitOfWork<scmwmsContext>>();

            // count is set as soon as the page is read. If an insert or the commit then fails, the
            // N result still reports the full page size, not the rows inserted; a failure before
            // the read reports 0.
            var count = 0;

            try
            {
                //step.1 选择源库查询 按页分批复制
                SearchParameters queryparameters = new SearchParameters();
                // A fixed sort key keeps page boundaries stable, so a caller can step PageIndex
                // across calls to walk the whole table without reading a row twice.
                queryparameters.PageInfo.SortField = "INVCOUNT_DIFF_RULE_ID";
                queryparameters.PageInfo.PageSize = PageSize;
                queryparameters.PageInfo.CurrentPage = PageIndex;
                // Materialized once, so count and the loop below work on the same rows.
                var fromdata = fromuow.GetByPage(queryparameters).ToList();
                count = fromdata.Count;

                //step.3 按分批查询后的数据进行目标库赋值保存
                foreach (var head in fromdata)
                {
                    // Copies into a fresh entity instead of reusing the row loaded through the
                    // source container, so the target insert gets its own object.
                    var tohead = CommonMethod.MapData<inv_count_difference_rule, inv_count_difference_rule>(head, new inv_count_difference_rule());
                    // Runs before WH_ID is assigned, so the target warehouse id set on the next
                    // line wins over anything filled here.
                    AutoFillModelData(tohead);

                    tohead.WH_ID = towh.WH_GID;
                    touow.Insert(tohead);
                }

                // A commit failure falls into the catch and is reported as IS_OK N rather than
                // thrown.
                touowheader.Commit();

                result.Add(new CopyResult { TO_TABLE_NAME = "INV_COUNT_DIFFERENCE_RULE", COPY_COUNT = count, IS_OK = "Y", ERROR_MSG = "" });
            }
            catch (Exception ex)
            {
                // The exception is swallowed. Its message is placed into the localized resource
                // text, and the caller sees only the result entry.
                result.Add(new CopyResult { TO_TABLE_NAME = "INV_COUNT_DIFFERENCE_RULE", COPY_COUNT = count, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000188"), ex.Message) });
            }
            finally
            {
                fromcontainer.Dispose();
                tocontainer.Dispose();
            }
            return result;
        }

        private List<CopyResult> SaveCopyNextNumberGen(SCM.RoleManage.DTO.WHConfigQueryDTO fromwh, SCM.RoleManage.DTO.WHConfigQueryDTO towh, int PageSize, int PageIndex, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var result = new List<CopyResult>();
            IWorkContextScope fromcontainer = UnityTool.GetCreateChildContainer(ref fromwh);
            var fromuow = ((IWmsWorkContext)fromcontainer.WorkContext).Resolve<CrudRepository<next_number_gen>>();
            var fromuowheader = ((IWmsWorkContext)fromcontainer.WorkContext).Resolve<UnitOfWork<scmwmsContext>>();
            IWorkContextScope tocontainer = UnityTool.GetCreateChildContainer(ref towh);
            var touow = ((IWmsWorkContext)tocontainer.WorkContext).Resolve<CrudRepository<next_number_gen>>();
            var touowheader = ((IWmsWorkContext)tocontainer.WorkContext).Resolve<UnitOfWork<scmwmsContext>>();

            var count = 0;

            try
            {
                //step.1 选择源库查询 按页分批复制
                SearchParameters queryparameters = new SearchParameters();
                // Sorted by key name so that repeated calls with increasing PageIndex cover each
                // key exactly once.
                queryparameters.PageInfo.SortField = "KEY_NAME";
                queryparameters.PageInfo.PageSize = PageSize;
                queryparameters.PageInfo.CurrentPage = PageIndex;
                var fromdata = fromuow.GetByPage(queryparameters).ToList();
                count = fromdata.Count;

                //step.3 按分批查询后的数据进行目标库赋值保存
                foreach (var head in fromdata)
                {
                    var tohead = CommonMethod.MapData<next_number_gen, next_number_gen>(head, new next_number_gen());
                    AutoFillModelData(tohead);

                    tohead.WH_ID = towh.WH_GID;
                    // Every copied key starts counting from zero in the target warehouse instead
                    // of continuing from the source warehouse's current value.
                    tohead.NEXT_NUMBER = 0; //每次额度归零从新开始
                    touow.Insert(tohead);
                }
                // Same single commit per page as the rule copy, and commit errors are likewise
                // reported through the catch.
                touowheader.Commit();

                result.Add(new CopyResult { TO_TABLE_NAME = "NEXT_NUMBER_GEN", COPY_COUNT = count, IS_OK = "Y", ERROR_MSG = "" });
            }
            catch (Exception ex)
            {
                result.Add(new CopyResult { TO_TABLE_NAME = "NEXT_NUMBER_GEN", COPY_COUNT = count, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000189"), ex.Message) });
            }
            finally
            {
                fromcontainer.Dispose();
                tocontainer.Dispose();
            }
            return result;
        }


        /// <summary>
        /// 清除所有规则数据
        /// </summary>
        /// <param name="towh"></param>
        /// <returns></returns>
        private string ClearRuleSetAllData(SCM.RoleManage.DTO.WHConfigQueryDTO towh)
        {
            // An empty string on return means every table was cleared and committed. Any other
            // value is the formatted error message.
            string result = string.Empty;
            // The using block disposes the child container even when a DELETE throws.
            using (var container = UnityTool.GetCreateChildContainer(ref towh))
            {
                var db = ((IWmsWorkContext)container.WorkContext).Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    //复杂约束规则
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM CONSTRAINTS_DETAIL; ");
                    // Throughout the list, each detail table is deleted before its header table,
                    // such as CONSTRAINTS_DETAIL before CONSTRAINTS. New tables should keep that
                    // order.
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM CONSTRAINTS; ");
                    //标托规则
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PALLETIZED_RULE; ");
                    //QC规则
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM QC_RULE_DETAIL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM QC_RULE; ");
                    //收货验证(库存+商品规则)
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM VALIDATION_IN_RULE; ");
                    //上架推荐
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PUTAWAY_STRATEGY_SORT; ");
                    // Putaway tables go strategy sort, SQL and detail before the strategy, then
                    // rule parameter detail and rule detail before the rule itself.
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PUTAWAY_STRATEGY_SQL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PUTAWAY_STRATEGY_DETAIL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PUTAWAY_STRATEGY; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PUTAWAY_RULE_PARAS_DETAIL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PUTAWAY_RULE_DETAIL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PUTAWAY_RULE; ");
                    //轮转规则
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM ROTATION_RULE_DETAIL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM ROTATION_RULE; ");
                    //预分配
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PREALLOCATE_RULE_DETAIL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PREALLOCATE_RULE; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM ALLOCATE_RULE_DETAIL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM ALLOCATE_RULE; ");
                    //出库验证(需求,单据类型)
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM VALIDATION_OT_RULE_DETAIL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM VALIDATION_OT_RULE; ");
                    //拣货合流
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM MERGE_RULE_FILTER_DETAIL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM MERGE_RULE_DETAIL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM MERGE_RULE; ");
                    //序列号
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SERIAL_RULE; ");
                    //库存盘点
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM INV_COUNT_RULE_DETAIL; ");
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM INV_COUNT_RULE; ");
                    //库存盘点差异规则，系统库存差异、盘点数量差异
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM INV_COUNT_DIFFERENCE_RULE; ");
                    //下一个号码
                    db.DataContext.Database.ExecuteSqlRaw(" DELETE FROM NEXT_NUMBER_GEN; ");
                    // Reached only if every DELETE succeeded. The first failing statement jumps to
                    // the catch, and the tables listed after it are not touched.
                    db.Commit();
                }
                catch (Exception ex)
                {
                    // The error is returned as text, not thrown, so callers must check for a
                    // non-empty result.
                    result = string.Format(C.R("BaseInfoService_000190"), ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// 通过查询条件查询对应的sku数据
        /// </summary>
        /// <param name="queryparameters">查询实体</param>
        /// <param name="wh"></param>
        /// <returns>Sku实体集合</returns>
        public List<SkuEditDTO> GetSkuData(SearchParameters queryparameters, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // Stays empty, and is returned as is, when the page query finds no SKU rows.
            var skuos = new List<SkuEditDTO>();

            // Resolves from the warehouse's Unity container rather than a child scope, and nothing
            // here disposes it.
            var webworkContext = UnityTool.GetUnityContainer(ref wh);
            var skuContext = webworkContext.Resolve<CrudRepository<sku>>();
            var skuruleContext = webworkContext.Resolve<CrudRepository<sku_rule>>();
            var skuudfContext = webworkContext.Resolve<CrudRepository<sku_udf>>();
            var skubarcodeContext = webworkContext.Resolve<CrudRepository<sku_barcode>>();
            var skualiasContext = webworkContext.Resolve<CrudRepository<sku_alias>>();
            var logUser = UserContext.GetLoginUser();

            // Adds the user's OWNER authority conditions, converted for SKU owners, so the page
            // only holds SKUs of owners this user may see.
            queryparameters.QueryModel.Items.AddRange(CommonMethod.ConvertSkuOwner(CommonMethod.GetUserAuthorityCondition(webworkContext, new string[] { "OWNER" }),webworkContext));

            // Adds the logged-in user's search condition to the same query before it runs.
            AddLoggerUserSearchParameter(queryparameters,webworkContext);

            // Only one page is fetched, as set by the caller's page info in queryparameters.
            var retlist = skuContext.GetByPage(queryparameters);

            var skulist = retlist.ToList();

            if (skulist.Count > 0)
            {

                // Distinct owner and SKU ids let each related table be loaded in one query for the
                // whole page instead of once per SKU.
                var owners = skulist.Select(s => s.OWNER_ID).Distinct().ToList();
                var skus = skulist.Select(s => s.SKU_ID).Distinct().ToList();

                // The two independent Contains filters can also match cross pairs. For example,
                // owner A with a SKU id that only exists under owner B on this page. The per-SKU
                // FirstOrDefault below matches both keys, so those extra rows are never used.
                var skurules = skuruleContext.GetByQuery(q => owners.Contains(q.OWNER_ID) && skus.Contains(q.SKU_ID));
                var skuudfs = skuudfContext.GetByQuery(q => owners.Contains(q.OWNER_ID) && skus.Contains(q.SKU_ID));
                var skubarcodes = skubarcodeContext.GetByQuery(q => owners.Contains(q.OWNER_ID) && skus.Contains(q.SKU_ID));
                var skualiases = skualiasContext.GetByQuery(q => owners.Contains(q.OWNER_ID) && skus.Contains(q.SKU_ID));
                foreach (var sku in skulist)
                {
                    SkuEditDTO scs = new SkuEditDTO();

                    // Base SKU fields are mapped first. Rule, UDF, barcode and alias rows are then
                    // mapped onto the same DTO in that order, so a later map overwrites any member
                    // an earlier one already set.
                    WmsAutoMapper.Mapper.Map<ProtoModel.sku, SkuEditDTO>(sku, scs);

                    var skurule = skurules.FirstOrDefault(f => f.OWNER_ID == sku.OWNER_ID && f.SKU_ID == sku.SKU_ID);
                    if (skurule != null)
                    {
                        WmsAutoMapper.Mapper.Map<sku_rule, SkuEditDTO>(skurule, scs);
                    }
                    var skuudf = skuudfs.FirstOrDefault(f => f.OWNER_ID == sku.OWNER_ID && f.SKU_ID == sku.SKU_ID);
                    if (skuudf != null)
                    {
                        WmsAutoMapper.Mapper.Map<sku_udf, SkuEditDTO>(skuudf, scs);
                    }
                    // Only the first matching barcode row is merged. Any other barcodes for the
                    // same owner and SKU are ignored.
                    var skubarcode = skubarcodes.FirstOrDefault(f => f.OWNER_ID == sku.OWNER_ID && f.SKU_ID == sku.SKU_ID);
                    if (skubarcode != null)
                    {
                        WmsAutoMapper.Mapper.Map<sku_barcode, SkuEditDTO>(skubarcode, scs);
                    }
                    // As with barcodes, only the first matching alias is merged into the DTO.
                    var skualias = skualiases.FirstOrDefault(f => f.OWNER_ID == sku.OWNER_ID && f.SKU_ID == sku.SKU_ID);
                    if (skualias != null)
                    {
                        WmsAutoMapper.Mapper.Map<sku_alias, SkuEditDTO>(skualias, scs);
                    }

                    // The converted object replaces scs, and it is the converted instance that is
                    // added to the result list.
                    scs = scs.ToConvertValue<SkuEditDTO>(true, 5);
                    skuos.Add(scs);
                }
            }

            return skuos;
        }
    }
}
