/*
 * Copies warehouse master data from a source warehouse database into a target one, page by page,
 * and empties target tables before a copy: items with their child tables, system codes, system
 * settings, constraints and palletizing rules. Each page copy resolves a child container for each
 * warehouse, reads one sorted page from the source, maps every row onto a new instance, runs
 * AutoFillModelData on it, inserts it into the target and commits the target unit of work once. It
 * reports a single CopyResult and turns exceptions into an IS_OK "N" entry instead of throwing.
 * CopySysCode and CopySysSetting split a row count into pages and run the page copies through
 * MultiTaskFactory.GetResult. The Clear methods delete every row of their tables with raw SQL,
 * child tables before their parent, and return an empty string on success or a formatted message
 * on failure.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.WmsEntryDTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Configration;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础资料服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        private List<CopyResult> SaveCopySku(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // The login user and session id passed in are set before any repository is resolved,
            // so the per-page work starts from that user.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<CopyResult> results = new List<CopyResult>();
            // Each warehouse gets its own child container, disposed when the method returns; the
            // source repositories below only read, and all inserts go through the target ones.
            using var scopefrom = UnityTool.GetCreateChildContainer(ref fromwh);
            IWmsWorkContext mcontextfrom = scopefrom.WorkContext as IWmsWorkContext;
            CrudRepository<sku> sku_dalfrom = mcontextfrom.Resolve<CrudRepository<sku>>();
            CrudRepository<sku_alias> sku_alias_dalfrom = mcontextfrom.Resolve<CrudRepository<sku_alias>>();
            CrudRepository<sku_barcode> sku_barcode_dalfrom = mcontextfrom.Resolve<CrudRepository<sku_barcode>>();
            CrudRepository<sku_loc> sku_loc_dalfrom = mcontextfrom.Resolve<CrudRepository<sku_loc>>();
            CrudRepository<sku_pack> sku_pack_dalfrom = mcontextfrom.Resolve<CrudRepository<sku_pack>>();
            CrudRepository<sku_replenishment> sku_replenishment_dalfrom = mcontextfrom.Resolve<CrudRepository<sku_replenishment>>();
            CrudRepository<sku_rule> sku_rule_dalfrom = mcontextfrom.Resolve<CrudRepository<sku_rule>>();
            CrudRepository<sku_udf> sku_udf_dalfrom = mcontextfrom.Resolve<CrudRepository<sku_udf>>();

            UnitOfWork<scmwmsContext> uowfrom = mcontextfrom.Resolve<UnitOfWork<scmwmsContext>>();


            using var scopeto = UnityTool.GetCreateChildContainer(ref towh);
            IWmsWorkContext mcontextto = scopeto.WorkContext as IWmsWorkContext;
            CrudRepository<sku> sku_dalto = mcontextto.Resolve<CrudRepository<sku>>();
            CrudRepository<sku_alias> sku_alias_dalto = mcontextto.Resolve<CrudRepository<sku_alias>>();
            CrudRepository<sku_barcode> sku_barcode_dalto = mcontextto.Resolve<CrudRepository<sku_barcode>>();
            CrudRepository<sku_loc> sku_loc_dalto = mcontextto.Resolve<CrudRepository<sku_loc>>();
            CrudRepository<sku_pack> sku_pack_dalto = mcontextto.Resolve<CrudRepository<sku_pack>>();
            CrudRepository<sku_replenishment> sku_replenishment_dalto = mcontextto.Resolve<CrudRepository<sku_replenishment>>();
            CrudRepository<sku_rule> sku_rule_dalto = mcontextto.Resolve<CrudRepository<sku_rule>>();
            CrudRepository<sku_udf> sku_udf_dalto = mcontextto.Resolve<CrudRepository<sku_udf>>();

            UnitOfWork<scmwmsContext> uowto = mcontextto.Resolve<UnitOfWork<scmwmsContext>>();

            // Set only after the page is read, so a failed read reports 0; a failure during the
            // inserts reports the number of items read on the page.
            int iCopyCount = 0;
            try //保存基本信息
            {
                SearchParameters sp = new SearchParameters();
                // Sorting on both key columns keeps pages disjoint when several page indexes of
                // the same count are copied, each call reading its own slice.
                sp.PageInfo.SortField = "OWNER_ID,SKU_ID";
                sp.PageInfo.PageSize = PageSize;
                sp.PageInfo.CurrentPage = PageIndex;
                var skuDtos = sku_dalfrom.GetByPage(sp, "").ToList();
                // Owners and item ids are gathered separately. The child queries filter on each
                // list independently, and their results are then narrowed to the exact owner and
                // item pairs on the page.
                var owners = skuDtos.Select(s => s.OWNER_ID).Distinct().ToArray();
                var skus = skuDtos.Select(s => s.SKU_ID).Distinct().ToArray();
                var pairs = skuDtos.Select(s => (s.OWNER_ID, s.SKU_ID)).ToHashSet();
                // COPY_COUNT counts item rows only; the child rows copied below are not added to
                // it.
                iCopyCount = skuDtos.Count;

                foreach (var item in skuDtos)
                {
                    // Each row is mapped onto a fresh sku, and WH_ID is assigned after
                    // AutoFillModelData so the target warehouse id is the value that gets
                    // inserted.
                    var temp = CommonMethod.MapData<sku, sku>(item, new sku(), null);

                    AutoFillModelData<sku>(temp);
                    temp.WH_ID = towh.WH_GID;
                    sku_dalto.Insert(temp);
                }
                // The child rows come back as a single page with no practical row limit.
                SearchParameters sp1 = new SearchParameters();
                // The owner and item filters already bound the rows to this page's items, so the
                // child read is asked for a single page of everything that matches.
                sp1.PageInfo.PageSize = int.MaxValue;
                sp1.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.In, Value = owners });
                sp1.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.In, Value = skus });
                // AsEnumerable makes the pair test run in memory; with page pairs (A,1) and (B,2),
                // rows (A,2) and (B,1) match both IN lists but are dropped here.
                var skuAlias = sku_alias_dalfrom.GetByPage(sp1, "").AsEnumerable().Where(a => pairs.Contains((a.OWNER_ID, a.SKU_ID))).ToList();
                foreach (var item in skuAlias)
                {
                    var temp = CommonMethod.MapData<sku_alias, sku_alias>(item, new sku_alias(), null);

                    AutoFillModelData<sku_alias>(temp);
                    temp.WH_ID = towh.WH_GID;
                    sku_alias_dalto.Insert(temp);
                }

                SearchParameters sp2 = new SearchParameters();
                sp2.PageInfo.PageSize = int.MaxValue;
                sp2.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.In, Value = owners });
                sp2.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.In, Value = skus });
                // Same pattern as the alias copy: IN on owners and items, narrowed to the page's
                // exact pairs, mapped, auto-filled and re-stamped with the target WH_ID.
                var skuLoc = sku_loc_dalfrom.GetByPage(sp2, "").AsEnumerable().Where(a => pairs.Contains((a.OWNER_ID, a.SKU_ID))).ToList();
                foreach (var item in skuLoc)
                {
                    var temp = CommonMethod.MapData<sku_loc, sku_loc>(item, new sku_loc(), null);

                    AutoFillModelData<sku_loc>(temp);
                    temp.WH_ID = towh.WH_GID;
                    sku_loc_dalto.Insert(temp);
                }

                SearchParameters sp3 = new SearchParameters();
                sp3.PageInfo.PageSize = int.MaxValue;
                sp3.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.In, Value = owners });
                sp3.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.In, Value = skus });
                // Pack rows follow the same read, pair filter and insert steps as the tables
                // above.
                var skuPack = sku_pack_dalfrom.GetByPage(sp3, "").AsEnumerable().Where(a => pairs.Contains((a.OWNER_ID, a.SKU_ID))).ToList();
                foreach (var item in skuPack)
                {
                    var temp = CommonMethod.MapData<sku_pack, sku_pack>(item, new sku_pack(), null);
                    AutoFillModelData<sku_pack>(temp);
                    temp.WH_ID = towh.WH_GID;
                    sku_pack_dalto.Insert(temp);
                }

                SearchParameters sp4 = new SearchParameters();
                sp4.PageInfo.PageSize = int.MaxValue;
                sp4.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.In, Value = owners });
                sp4.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.In, Value = skus });
                // Replenishment rows are copied with the same owner and item narrowing.
                var skuRep = sku_replenishment_dalfrom.GetByPage(sp4, "").AsEnumerable().Where(a => pairs.Contains((a.OWNER_ID, a.SKU_ID))).ToList();
                foreach (var item in skuRep)
                {
                    var temp = CommonMethod.MapData<sku_replenishment, sku_replenishment>(item, new sku_replenishment(), null);
                    AutoFillModelData<sku_replenishment>(temp);
                    temp.WH_ID = towh.WH_GID;
                    sku_replenishment_dalto.Insert(temp);
                }

                SearchParameters sp5 = new SearchParameters();
                sp5.PageInfo.PageSize = int.MaxValue;
                sp5.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.In, Value = owners });
                sp5.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.In, Value = skus });
                // Rule rows are copied with the same owner and item narrowing.
                var skuRule = sku_rule_dalfrom.GetByPage(sp5, "").AsEnumerable().Where(a => pairs.Contains((a.OWNER_ID, a.SKU_ID))).ToList();
                foreach (var item in skuRule)
                {
                    var temp = CommonMethod.MapData<sku_rule, sku_rule>(item, new sku_rule(), null);
                    AutoFillModelData<sku_rule>(temp);
                    temp.WH_ID = towh.WH_GID;
                    sku_rule_dalto.Insert(temp);
                }

                SearchParameters sp7 = new SearchParameters();
                sp7.PageInfo.PageSize = int.MaxValue;
                sp7.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.In, Value = owners });
                sp7.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.In, Value = skus });
                // Barcode rows are copied with the same owner and item narrowing.
                var skuBarcode = sku_barcode_dalfrom.GetByPage(sp7, "").AsEnumerable().Where(a => pairs.Contains((a.OWNER_ID, a.SKU_ID))).ToList();
                foreach (var item in skuBarcode)
                {
                    var temp = CommonMethod.MapData<sku_barcode, sku_barcode>(item, new sku_barcode(), null);
                    AutoFillModelData<sku_barcode>(temp);
                    temp.WH_ID = towh.WH_GID;
                    sku_barcode_dalto.Insert(temp);
                }

                SearchParameters sp6 = new SearchParameters();
                sp6.PageInfo.PageSize = int.MaxValue;
                sp6.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.In, Value = owners });
                sp6.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.In, Value = skus });
                // User-defined field rows are the last child table copied for the page.
                var skuUdf = sku_udf_dalfrom.GetByPage(sp6, "").AsEnumerable().Where(a => pairs.Contains((a.OWNER_ID, a.SKU_ID))).ToList();
                foreach (var item in skuUdf)
                {
                    var temp = CommonMethod.MapData<sku_udf, sku_udf>(item, new sku_udf(), null);
                    AutoFillModelData<sku_udf>(temp);
                    temp.WH_ID = towh.WH_GID;
                    sku_udf_dalto.Insert(temp);
                }
                // One commit covers the item inserts and all seven child tables; it is reached
                // only when every read and insert of the page succeeded.
                uowto.Commit();
                // The list always holds exactly one entry, success or failure, so callers can
                // concatenate the per-page lists.
                results.Add(new CopyResult() { TO_TABLE_NAME = "SKU", COPY_COUNT = iCopyCount, IS_OK = "Y", ERROR_MSG = "" });
            }
            catch (Exception ex)
            {
                // The exception message is formatted into a localized text looked up by resource
                // key.
                results.Add(new CopyResult() { TO_TABLE_NAME = "SKU", COPY_COUNT = iCopyCount, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000165"), ex.Message) });
            }
            return results;
        }

        /// <summary>
        /// Empties the item table and its seven child tables in the target warehouse, with no
        /// filter on owner or warehouse; an empty return means success.
        /// </summary>
        private string ClearSkuData(WHConfigQueryDTO towh)
        {
            string result = string.Empty;
            using (var scopeto = UnityTool.GetCreateChildContainer(ref towh))
            {
                UnitOfWork<scmwmsContext> uowto = scopeto.Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    // Child tables are deleted before SKU, so no alias, location, pack, rule or
                    // barcode row is left behind after its item row is gone.
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SKU_UDF; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SKU_RULE; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SKU_REPLENISHMENT; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SKU_PACK; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SKU_BARCODE; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SKU_LOC; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SKU_ALIAS; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SKU; ");
                    // Commit is reached only after all eight deletes ran; any exception skips it
                    // and fills the returned message instead.
                    uowto.Commit();
                }
                catch (Exception ex)
                {
                    result = string.Format(C.R("BaseInfoService_000166"), ex.Message);
                }
            }
            return result;
        }
        /// <summary>
        /// 拷贝一页数据: rows of T read from the source warehouse (the page and sort of search) are
        /// inserted into the target warehouse; returns the rows read.
        /// </summary>
        private List<T> CopyRows<T>(IWmsWorkContext from, IWmsWorkContext to, SearchParameters search) where T : class, new()
        {
            // The page, sort and filters all come from search; the returned rows are the source
            // rows, not the inserted copies.
            var rows = from.Resolve<CrudRepository<T>>().GetByPage(search).ToList();
            var toRepository = to.Resolve<CrudRepository<T>>();
            foreach (var row in rows)
            {
                // Unlike SaveCopySku, WH_ID is not reassigned here; the mapped copy keeps what
                // MapData and AutoFillModelData leave in it.
                var model = CommonMethod.MapData<T, T>(row, new T());
                AutoFillModelData(model);
                toRepository.Insert(model);
            }
            return rows;
        }

        /// <summary>
        /// 拷贝一页 T (and, when detailField is given, every TDetail row of the copied keys) from
        /// fromwh into towh, as SaveCopyQcRule does for QC rules; one CopyResult, failures reported
        /// in it.
        /// </summary>
        private List<CopyResult> SaveCopyPage<T, TDetail>(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid,
            string keyField, Func<T, string> key) where T : class, new() where TDetail : class, new()
        {
            // Called once per page, so the login user is set again for every page before the
            // containers are resolved.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using var fromScope = UnityTool.GetCreateChildContainer(ref fromwh);
            using var toScope = UnityTool.GetCreateChildContainer(ref towh);
            var from = fromScope.WorkContext as IWmsWorkContext;
            var to = toScope.WorkContext as IWmsWorkContext;
            try
            {
                var search = new SearchParameters();
                // keyField serves twice: as the sort column that makes pages disjoint, and as the
                // filter column for the detail rows, so it must exist in both T and TDetail.
                search.PageInfo.SortField = keyField;
                search.PageInfo.PageSize = PageSize;
                search.PageInfo.CurrentPage = PageIndex;
                var rows = CopyRows<T>(from, to, search);
                // Passing the same type for T and TDetail means no detail table; an empty page
                // also skips the detail read, so no IN query gets an empty list.
                if (typeof(TDetail) != typeof(T) && rows.Count > 0)
                {
                    var detailSearch = new SearchParameters();
                    detailSearch.PageInfo.PageSize = int.MaxValue;
                    // Example: a sys_code page with types X and Y reads every sys_code_detail row
                    // whose SYS_CODE_TYPE is X or Y, in one unbounded page.
                    detailSearch.QueryModel.Items.Add(new ConditionItem { Field = keyField, Method = QueryMethod.In, Value = rows.Select(key).Distinct().ToArray() });
                    CopyRows<TDetail>(from, to, detailSearch);
                }
                // Header and detail inserts are committed together, and only after both copies
                // finished without an exception.
                to.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
                // COPY_COUNT is the number of header rows on the page; copied detail rows are not
                // counted.
                return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = typeof(T).Name, COPY_COUNT = rows.Count, IS_OK = "Y", ERROR_MSG = "" } };
            }
            catch (Exception ex)
            {
                // On failure COPY_COUNT is 0 and ERROR_MSG is the bare exception message, without
                // the resource-key formatting SaveCopySku uses.
                return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = typeof(T).Name, COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = ex.Message } };
            }
        }

        /// <summary>保存系统代码: one page of sys_code with the sys_code_detail rows of those types.</summary>
        private List<CopyResult> SaveCopySysCode(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // SYS_CODE_TYPE is the sort column of the code page and the column that links each
            // detail row to its code.
            return SaveCopyPage<sys_code, sys_code_detail>(fromwh, towh, PageSize, PageIndex, loginUser, userssid, nameof(sys_code.SYS_CODE_TYPE), n => n.SYS_CODE_TYPE);
        }

        /// <summary>保存系统设置: one page of sys_setting.</summary>
        private List<CopyResult> SaveCopySysSetting(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // sys_setting is given as its own detail type, so only the setting page is copied and
            // the key function is never called.
            return SaveCopyPage<sys_setting, sys_setting>(fromwh, towh, PageSize, PageIndex, loginUser, userssid, nameof(sys_setting.SYS_SETTING_ID), n => n.SYS_SETTING_ID);
        }

        /// <summary>保存约束规则: one page of constraints with their constraints_detail rows.</summary>
        private List<CopyResult> SaveCopyConstraints(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Constraint pages are ordered by CONSTRAINT_ID, and every constraints_detail row with
            // a copied id goes with them.
            return SaveCopyPage<constraints, constraints_detail>(fromwh, towh, PageSize, PageIndex, loginUser, userssid, nameof(constraints.CONSTRAINT_ID), n => n.CONSTRAINT_ID);
        }

        /// <summary>保存码盘规则: one page of palletized_rule.</summary>
        private List<CopyResult> SaveCopyPalletizedRule(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Palletizing rules have no detail table, so only the rule page is copied.
            return SaveCopyPage<palletized_rule, palletized_rule>(fromwh, towh, PageSize, PageIndex, loginUser, userssid, nameof(palletized_rule.PALLETIZED_RULE_ID), n => n.PALLETIZED_RULE_ID);
        }

        /// <summary>
        /// 清空目标库货主数据: the owner setting tables SaveCopyOwner copies, then OWNER; an empty
        /// string means the delete succeeded, as ClearSkuData.
        /// </summary>
        private string ClearOwnerData(WHConfigQueryDTO towh)
        {
            // Empty means every delete and the commit succeeded; the failure text uses the same
            // resource key as ClearSkuData.
            string result = string.Empty;
            using (var scopeto = UnityTool.GetCreateChildContainer(ref towh))
            {
                UnitOfWork<scmwmsContext> uowto = scopeto.Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    // The owner setting tables, including both setting lists before their headers,
                    // are emptied before owner itself.
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM owner_alr_setting; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM owner_type_setting; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM owner_rp_setting_list; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM owner_rp_setting; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM owner_op_setting_list; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM owner_op_setting; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM owner_work_setting; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM owner; ");
                    // Commit runs only after all eight deletes; an exception skips it and sets the
                    // message.
                    uowto.Commit();
                }
                catch (Exception ex)
                {
                    result = string.Format(C.R("BaseInfoService_000166"), ex.Message);
                }
            }
            return result;
        }
        /// <summary>
        /// obj must be a List&lt;object&gt; holding the source warehouse, the target warehouse and
        /// the row count at indexes 0 to 2; index 3 is read and discarded.
        /// </summary>
        private List<CopyResult> CopySysCode(object obj)
        {
            List<int> pageIdxList = new List<int>();
            List<int> pageSizeList = new List<int>();
            List<object> objs = obj as List<object>;
            var fromwh = objs[0] as WHConfigQueryDTO;
            var towh = objs[1] as WHConfigQueryDTO;
            int copyCount = Convert.ToInt32(objs[2]);
            _ = objs[3];

            // Pages are sized from the source warehouse's thread count: with 10 rows and 4
            // threads, pageSize is 10 / 4 = 2; with 3 rows and 4 threads, it stays 1.
            int pageSize = 1;
            if (copyCount > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                pageSize = copyCount / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }

            // With 11 rows and 4 threads, pageSize 2 gives 5 full pages and a rest of 1, so the
            // loop runs 6 times and page 6 holds the last row; a count of 0 yields no pages.
            int iCount = copyCount / pageSize;
            int rest = copyCount - iCount * pageSize;
            // Page numbers start at 1 and every page is given the same size; the last page simply
            // returns fewer rows.
            for (int i = 1; i <= iCount + (rest > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                pageSizeList.Add(pageSize);
            }
            List<CopyResult> result = new List<CopyResult>();
            // Each size is passed in with its index, which picks the matching page number; the
            // login user and session id are read inside the callback for every page.
            result.AddRange(MultiTaskFactory.GetResult(pageSizeList, (pageSize, index) =>
            {
                return SaveCopySysCode(fromwh, towh, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            return result;
        }

        /// <summary>
        /// Details are deleted before the code headers they belong to; an empty string means both
        /// deletes and the commit succeeded.
        /// </summary>
        private string ClearSysCodeData(WHConfigQueryDTO towh)
        {
            string result = string.Empty;
            using (var scopeto = UnityTool.GetCreateChildContainer(ref towh))
            {
                UnitOfWork<scmwmsContext> uowto = scopeto.Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SYS_CODE_DETAIL; ");
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SYS_CODE; ");
                    // Commit runs only after both deletes; any exception leaves the commit out and
                    // sets the message instead.
                    uowto.Commit();
                }
                catch (Exception ex)
                {
                    result = string.Format(C.R("BaseInfoService_000168"), ex.Message);
                }
            }

            return result;
        }
        /// <summary>
        /// Same argument layout and page split as CopySysCode, with each page handed to
        /// SaveCopySysSetting.
        /// </summary>
        private List<CopyResult> CopySysSetting(object obj)
        {
            List<int> pageIdxList = new List<int>();
            List<int> pageSizeList = new List<int>();
            List<object> objs = obj as List<object>;
            var fromwh = objs[0] as WHConfigQueryDTO;
            var towh = objs[1] as WHConfigQueryDTO;
            int copyCount = Convert.ToInt32(objs[2]);
            _ = objs[3];

            // With 9 settings and 4 threads, pageSize is 2, giving 4 full pages plus one page for
            // the ninth row.
            int pageSize = 1;
            if (copyCount > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                pageSize = copyCount / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }

            int iCount = copyCount / pageSize;
            int rest = copyCount - iCount * pageSize;
            for (int i = 1; i <= iCount + (rest > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                pageSizeList.Add(pageSize);
            }
            List<CopyResult> result = new List<CopyResult>();
            // The lists returned for each page, one CopyResult per page, are concatenated into the
            // result.
            result.AddRange(MultiTaskFactory.GetResult(pageSizeList, (pageSize, index) =>
            {
                return SaveCopySysSetting(fromwh, towh, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            return result;
        }
        /// <summary>
        /// Empties the settings table of the target warehouse; an empty return means success,
        /// otherwise a localized message with the exception text.
        /// </summary>
        private string ClearSysSettingData(WHConfigQueryDTO towh)
        {
            string result = string.Empty;
            using (var scopeto = UnityTool.GetCreateChildContainer(ref towh))
            {
                UnitOfWork<scmwmsContext> uowto = scopeto.Resolve<UnitOfWork<scmwmsContext>>();
                try
                {
                    uowto.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SYS_SETTING; ");
                    // Commit follows the single delete; any exception skips it and fills the
                    // returned message instead.
                    uowto.Commit();
                }
                catch (Exception ex)
                {
                    result = string.Format(C.R("BaseInfoService_000170"), ex.Message);
                }
            }
            return result;
        }

    }
}
