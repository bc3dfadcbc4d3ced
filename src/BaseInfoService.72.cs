/*
 * Copies warehouse configuration from a source organization to a target organization in parallel
 * pages, and clears the target's copies. CopyImport, CopyDataInsulate and CopyRuleSetAll each take
 * a packed List<object> holding the source, the target, a row count (or a per-table count
 * dictionary) and a fourth entry. They split the count into pages using the source warehouse's
 * thread count and hand every page to a save routine through MultiTaskFactory, along with the
 * current login user and session. GetRuleSetAllCount builds the per-table dictionary that
 * CopyRuleSetAll reads, and GetRuleCopyDelegate maps each of its keys to a save routine.
 * ClearImportData and ClearDataInsulateData delete the target's rows and report failure as a
 * message instead of throwing.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.DTO.InternalContract;
using SCM.Contract.Common.DTO.TMS;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.DTO.BaseInfo;
using SCM.Contract.WMS7.DTO.Transaction;
using SCM.Contract.WMS7.DTO.Business;
using SCM.Contract.WMS7.DTO.Other;
using SCM.Contract.WMS7.DTO.Query;
using SCM.Contract.WMS7.Enum;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Model;
using SCM.Contract.WMS7.Model.MultiLanguage;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Business;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System.Collections.Generic;
using System.Transactions;
using SCM.WMS7.Service.Request;
using SCM.Contract.WMS7.DTO;
using SCM.WMS7.DTO.Interface.Melnevio;
using SCM.Contract.WMS7.DTO.Interface.Melnevio;
using System.Net.Http;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7.Enum.Trans;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Transaction;
using SCM.Contract.WMS7.Enum.BaseInfo;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.UserSession;
using Microsoft.EntityFrameworkCore;
using System.ServiceModel;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7.DTO.Common;
using FluentFTP;
using SCM.WMS7.Service.IMode.BaseInfo;
using SCM.Contract.WMS7.DTO.Opr;
using SCM.Contract.WMS7.DTO.Mode;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region --一键复制导入配置--
        /// <summary>
        /// 执行复制导入配置
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private List<CopyResult> CopyImport(object obj)
        {
            // idxList holds the page size for each task and pageIdxList the matching 1-based page
            // number. The two lists are filled in step, so position i in one always pairs with
            // position i in the other.
            List<int> idxList = new List<int>();
            List<int> pageIdxList = new List<int>();

            // The argument must be a List<object> with at least four entries: source warehouse,
            // target warehouse, row count, and a fourth value that is only touched. If it is not a
            // list, objList is null and the next line throws.
            List<object> objList = obj as List<object>;
            WHConfigQueryDTO fromwh = objList[0] as WHConfigQueryDTO;
            WHConfigQueryDTO towh = objList[1] as WHConfigQueryDTO;
            // Convert.ToInt32 accepts the count whether it was boxed as an int, a long or a
            // numeric string. The result is the total number of source rows to split into pages.
            int obtainCount = Convert.ToInt32(objList[2]);
            // The fourth entry is read and discarded, so a list with fewer than four entries
            // throws here before any work starts.
            _ = objList[3];

            #region --多线程[提取要导入的数据源]--
            //无锁加速器---分配最小数量单元
            int minCell = 1;
            // Rows are split only when there are more rows than the warehouse's configured thread
            // count. Otherwise minCell stays 1 and every row gets its own page. For example, with
            // 3 rows and 4 threads there are 3 pages of size 1.
            if (obtainCount > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                // Integer division gives the page size. For example, 11 rows over 4 threads gives
                // minCell = 2.
                minCell = obtainCount / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }

            // mod counts the full pages and mod1 the leftover rows. With 11 rows and minCell 2,
            // mod = 5 and mod1 = 1.
            int mod = obtainCount / minCell;
            int mod1 = obtainCount - mod * minCell;

            // One extra page is added when rows are left over. With 11 rows this gives pages 1 to
            // 6, each with size 2, and page 6 holds only the 11th row. With 0 rows the loop never
            // runs, so no task is started and the result is empty.
            for (int x = 1; x <= mod + (mod1 > 0 ? 1 : 0); x++)
            {
                pageIdxList.Add(x);
                idxList.Add(minCell);
            }

            List<CopyResult> result = new List<CopyResult>();
            // MultiTaskFactory calls the lambda once per idxList entry, passing that entry's page
            // size and its index. The index picks the page number from pageIdxList, so the two
            // lists must keep the same length and order.
            result.AddRange(MultiTaskFactory.GetResult(idxList, (pageSize, index) =>
            {
                // The login user and session ID are read inside the lambda, on whichever task runs
                // it, and passed to SaveCopyImport for each page.
                return SaveCopyImport(fromwh, towh, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            #endregion

            return result;
        }
        /// <summary>
        /// 清除目标组织导入配置
        /// </summary>
        /// <param name="towh"></param>
        /// <returns></returns>
        private string ClearImportData(WHConfigQueryDTO towh)
        {
            string errmsg = string.Empty;
            // The scope is built from the target warehouse config, so the unit of work resolved
            // from it operates on the target organization's database.
            using (IWorkContextScope scope = UnityTool.GetCreateChildContainer(ref towh))
            {
                UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> towhrepo = scope.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                try
                {
                    // The four DELETE statements run in this order, and each one removes every row
                    // of its table. If any statement throws, the later ones and Commit are
                    // skipped.
                    towhrepo.DataContext.Database.ExecuteSqlRaw(" DELETE FROM IMPORT_SETTING_DETAIL; ");
                    towhrepo.DataContext.Database.ExecuteSqlRaw(" DELETE FROM IMPORT_SETTING; ");
                    towhrepo.DataContext.Database.ExecuteSqlRaw(" DELETE FROM IMPORT_DATA; ");
                    towhrepo.DataContext.Database.ExecuteSqlRaw(" DELETE FROM IMPORT; ");

                    // Commit runs only after all four deletes have succeeded.
                    towhrepo.Commit(true);
                }
                catch (Exception ex)
                {
                    // The exception message is placed into a localized resource string and
                    // returned, so the caller receives a message instead of an exception.
                    errmsg = string.Format(C.R("BaseInfoService_000172"), ex.Message);
                }
            }
            // An empty string means the tables were cleared and committed.
            return errmsg;
        }
        #endregion

        #region --一键数据隔离--
        /// <summary>
        /// 执行数据隔离
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private List<CopyResult> CopyDataInsulate(object obj)
        {
            List<int> idxList = new List<int>();
            List<int> pageIdxList = new List<int>();

            // The argument layout is the same as in CopyImport: source, target, row count, and a
            // fourth entry that is read only.
            List<object> objList = obj as List<object>;
            WHConfigQueryDTO fromwh = objList[0] as WHConfigQueryDTO;
            WHConfigQueryDTO towh = objList[1] as WHConfigQueryDTO;
            int obtainCount = Convert.ToInt32(objList[2]);
            _ = objList[3];

            #region --多线程[提取要导入的数据源]--
            //无锁加速器---分配最小数量单元
            int minCell = 1;
            // The paging is identical to CopyImport. For example, 10 rows with 4 threads gives
            // minCell = 2, mod = 5 and mod1 = 0, which makes pages 1 to 5, each of size 2.
            if (obtainCount > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                minCell = obtainCount / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }

            int mod = obtainCount / minCell;
            int mod1 = obtainCount - mod * minCell;

            for (int x = 1; x <= mod + (mod1 > 0 ? 1 : 0); x++)
            {
                pageIdxList.Add(x);
                idxList.Add(minCell);
            }

            List<CopyResult> result = new List<CopyResult>();
            // Each page goes to SaveCopyDataInsulate with its own page number and page size, and
            // the CopyResult objects from all pages are collected into one list.
            result.AddRange(MultiTaskFactory.GetResult(idxList, (pageSize, index) =>
            {
                return SaveCopyDataInsulate(fromwh, towh, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            #endregion

            return result;
        }
        /// <summary>
        /// 清除目标组织数据隔离配置
        /// </summary>
        /// <param name="towh"></param>
        /// <returns></returns>
        private string ClearDataInsulateData(WHConfigQueryDTO towh)
        {
            string errmsg = string.Empty;
            // The unit of work comes from a scope built on the target config, so the deletes hit
            // the target organization's data isolation tables.
            using (IWorkContextScope scope = UnityTool.GetCreateChildContainer(ref towh))
            {
                UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> towhrepo = scope.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                try
                {
                    // User, role and rule rows are deleted first, then DATA_INSULATE, all before a
                    // single Commit. A failure in any step skips the remaining deletes and the
                    // commit.
                    towhrepo.DataContext.Database.ExecuteSqlRaw(" DELETE FROM DATA_INSULATE_USER; ");
                    towhrepo.DataContext.Database.ExecuteSqlRaw(" DELETE FROM DATA_INSULATE_ROLE; ");
                    towhrepo.DataContext.Database.ExecuteSqlRaw(" DELETE FROM DATA_INSULATE_RULE; ");
                    towhrepo.DataContext.Database.ExecuteSqlRaw(" DELETE FROM DATA_INSULATE; ");

                    towhrepo.Commit(true);
                }
                catch (Exception ex)
                {
                    // On failure, the exception text is wrapped in a localized resource string and
                    // returned instead of being thrown.
                    errmsg = string.Format(C.R("BaseInfoService_000174"), ex.Message);
                }
            }
            return errmsg;
        }
        #endregion

        #region --一键复制规则--
        /// <summary>
        /// 获取规则数据数量
        /// </summary>
        /// <param name="fromwh"></param>
        /// <returns></returns>
        private int GetRuleSetAllCount(WHConfigQueryDTO fromwh, ref Dictionary<string, int> MaxCountDic)
        {
            // The container is resolved from the source config, so all fifteen counts describe the
            // source organization.
            IWmsWorkContext container = UnityTool.GetUnityContainer(ref fromwh);

            int result = 0;
            // Any dictionary the caller passed in is replaced with a new one. The caller gets back
            // one entry per rule table, keyed by the same names that GetRuleCopyDelegate
            // recognizes.
            MaxCountDic = new Dictionary<string, int>();

            SearchParameters searchParam1 = new SearchParameters();
            // Each query asks for one row with IsGetTotalCount set, so only PageInfo.TotalCount is
            // used. The page rows returned in result1 to result15 are not read.
            searchParam1.PageInfo.PageSize = 1;
            searchParam1.PageInfo.CurrentPage = 1;
            searchParam1.PageInfo.IsGetTotalCount = true;
            var result1 = container.Resolve<CrudRepository<constraints>>().GetByPage(searchParam1);
            // The return value is the sum of all fifteen table counts. The dictionary keeps each
            // count separately, and CopyRuleSetAll pages each table on its own.
            result += searchParam1.PageInfo.TotalCount;
            // Each key is added exactly once, so Add cannot hit a duplicate key here.
            MaxCountDic.Add("constraints", searchParam1.PageInfo.TotalCount);

            SearchParameters searchParam2 = new SearchParameters();
            searchParam2.PageInfo.PageSize = 1;
            searchParam2.PageInfo.CurrentPage = 1;
            searchParam2.PageInfo.IsGetTotalCount = true;
            var result2 = container.Resolve<CrudRepository<palletized_rule>>().GetByPage(searchParam2);
            result += searchParam2.PageInfo.TotalCount;

            MaxCountDic.Add("palletized_rule", searchParam2.PageInfo.TotalCount);

            SearchParameters searchParam3 = new SearchParameters();
            searchParam3.PageInfo.PageSize = 1;
            searchParam3.PageInfo.CurrentPage = 1;
            searchParam3.PageInfo.IsGetTotalCount = true;
            var result3 = container.Resolve<CrudRepository<qc_rule>>().GetByPage(searchParam3);
            result += searchParam3.PageInfo.TotalCount;

            MaxCountDic.Add("qc_rule", searchParam3.PageInfo.TotalCount);

            SearchParameters searchParam4 = new SearchParameters();
            searchParam4.PageInfo.PageSize = 1;
            searchParam4.PageInfo.CurrentPage = 1;
            searchParam4.PageInfo.IsGetTotalCount = true;
            var result4 = container.Resolve<CrudRepository<validation_in_rule>>().GetByPage(searchParam4);
            result += searchParam4.PageInfo.TotalCount;

            MaxCountDic.Add("validation_in_rule", searchParam4.PageInfo.TotalCount);

            SearchParameters searchParam5 = new SearchParameters();
            searchParam5.PageInfo.PageSize = 1;
            searchParam5.PageInfo.CurrentPage = 1;
            searchParam5.PageInfo.IsGetTotalCount = true;
            var result5 = container.Resolve<CrudRepository<putaway_strategy>>().GetByPage(searchParam5);
            result += searchParam5.PageInfo.TotalCount;

            MaxCountDic.Add("putaway_strategy", searchParam5.PageInfo.TotalCount);

            SearchParameters searchParam6 = new SearchParameters();
            searchParam6.PageInfo.PageSize = 1;
            searchParam6.PageInfo.CurrentPage = 1;
            searchParam6.PageInfo.IsGetTotalCount = true;
            var result6 = container.Resolve<CrudRepository<putaway_rule>>().GetByPage(searchParam6);
            result += searchParam6.PageInfo.TotalCount;

            MaxCountDic.Add("putaway_rule", searchParam6.PageInfo.TotalCount);

            SearchParameters searchParam7 = new SearchParameters();
            searchParam7.PageInfo.PageSize = 1;
            searchParam7.PageInfo.CurrentPage = 1;
            searchParam7.PageInfo.IsGetTotalCount = true;
            var result7 = container.Resolve<CrudRepository<rotation_rule>>().GetByPage(searchParam7);
            result += searchParam7.PageInfo.TotalCount;

            MaxCountDic.Add("rotation_rule", searchParam7.PageInfo.TotalCount);

            SearchParameters searchParam8 = new SearchParameters();
            searchParam8.PageInfo.PageSize = 1;
            searchParam8.PageInfo.CurrentPage = 1;
            searchParam8.PageInfo.IsGetTotalCount = true;
            var result8 = container.Resolve<CrudRepository<preallocate_rule>>().GetByPage(searchParam8);
            result += searchParam8.PageInfo.TotalCount;

            MaxCountDic.Add("preallocate_rule", searchParam8.PageInfo.TotalCount);

            SearchParameters searchParam9 = new SearchParameters();
            searchParam9.PageInfo.CurrentPage = 1;
            searchParam9.PageInfo.PageSize = 1;
            searchParam9.PageInfo.IsGetTotalCount = true;
            var result9 = container.Resolve<CrudRepository<allocate_rule>>().GetByPage(searchParam9);
            result += searchParam9.PageInfo.TotalCount;

            MaxCountDic.Add("allocate_rule", searchParam9.PageInfo.TotalCount);

            SearchParameters searchParam10 = new SearchParameters();
            searchParam10.PageInfo.PageSize = 1;
            searchParam10.PageInfo.CurrentPage = 1;
            searchParam10.PageInfo.IsGetTotalCount = true;
            var result10 = container.Resolve<CrudRepository<validation_ot_rule>>().GetByPage(searchParam10);
            result += searchParam10.PageInfo.TotalCount;

            MaxCountDic.Add("validation_ot_rule", searchParam10.PageInfo.TotalCount);

            SearchParameters searchParam11 = new SearchParameters();
            searchParam11.PageInfo.PageSize = 1;
            searchParam11.PageInfo.CurrentPage = 1;
            searchParam11.PageInfo.IsGetTotalCount = true;
            var result11 = container.Resolve<CrudRepository<merge_rule>>().GetByPage(searchParam11);
            result += searchParam11.PageInfo.TotalCount;

            MaxCountDic.Add("merge_rule", searchParam11.PageInfo.TotalCount);

            SearchParameters searchParam12 = new SearchParameters();
            searchParam12.PageInfo.PageSize = 1;
            searchParam12.PageInfo.CurrentPage = 1;
            searchParam12.PageInfo.IsGetTotalCount = true;
            var result12 = container.Resolve<CrudRepository<serial_rule>>().GetByPage(searchParam12);
            result += searchParam12.PageInfo.TotalCount;

            MaxCountDic.Add("serial_rule", searchParam12.PageInfo.TotalCount);

            SearchParameters searchParam13 = new SearchParameters();
            searchParam13.PageInfo.PageSize = 1;
            searchParam13.PageInfo.CurrentPage = 1;
            searchParam13.PageInfo.IsGetTotalCount = true;
            var result13 = container.Resolve<CrudRepository<inv_count_rule>>().GetByPage(searchParam13);
            result += searchParam13.PageInfo.TotalCount;

            MaxCountDic.Add("inv_count_rule", searchParam13.PageInfo.TotalCount);

            SearchParameters searchParam14 = new SearchParameters();
            searchParam14.PageInfo.PageSize = 1;
            searchParam14.PageInfo.CurrentPage = 1;
            searchParam14.PageInfo.IsGetTotalCount = true;
            var result14 = container.Resolve<CrudRepository<inv_count_difference_rule>>().GetByPage(searchParam14);
            result += searchParam14.PageInfo.TotalCount;

            MaxCountDic.Add("inv_count_difference_rule", searchParam14.PageInfo.TotalCount);

            SearchParameters searchParam15 = new SearchParameters();
            searchParam15.PageInfo.PageSize = 1;
            searchParam15.PageInfo.CurrentPage = 1;
            searchParam15.PageInfo.IsGetTotalCount = true;
            var result15 = container.Resolve<CrudRepository<next_number_gen>>().GetByPage(searchParam15);
            result += searchParam15.PageInfo.TotalCount;

            MaxCountDic.Add("next_number_gen", searchParam15.PageInfo.TotalCount);

            return result;
        }

        /// <summary>
        /// 获取复制规则的委托
        /// </summary>
        /// <param name="tablename"></param>
        /// <returns></returns>
        private CopyDelegate GetRuleCopyDelegate(string tablename)
        {
            // The table names are matched exactly and are case-sensitive, using the same keys that
            // GetRuleSetAllCount writes. Any other name returns null.
            switch (tablename)
            {
                case "constraints":
                    return SaveCopyConstraints;
                case "palletized_rule":
                    return SaveCopyPalletizedRule;
                case "qc_rule":
                    return SaveCopyQcRule;
                case "validation_in_rule":
                    return SaveCopyValidationInRule;
                case "putaway_strategy":
                    return SaveCopyPutawayStrategy;
                case "putaway_rule":
                    return SaveCopyPutawayRule;
                case "rotation_rule":
                    return SaveCopyRotationRule;
                case "preallocate_rule":
                    return SaveCopyPreallocateRule;
                case "allocate_rule":
                    return SaveCopyAllocateRule;
                case "validation_ot_rule":
                    return SaveCopyValidationOtRule;
                case "merge_rule":
                    return SaveCopyMergeRule;
                case "serial_rule":
                    return SaveCopySerialRule;
                case "inv_count_rule":
                    return SaveCopyInvCountRule;
                case "inv_count_difference_rule":
                    return SaveCopyInvCountDiffRule;
                case "next_number_gen":
                    return SaveCopyNextNumberGen;
                default:
                    return null;
            }
        }
        /// <summary>
        /// 执行复制规则
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private List<CopyResult> CopyRuleSetAll(object obj)
        {
            // listdele, idxList and pageIdxList are filled in step, one entry per page across all
            // tables. Entry i of each list describes the same task.
            List<CopyDelegate> listdele = new List<CopyDelegate>();

            List<int> idxList = new List<int>();
            List<int> pageIdxList = new List<int>();

            List<object> objList = obj as List<object>;
            WHConfigQueryDTO fromwh = objList[0] as WHConfigQueryDTO;
            WHConfigQueryDTO towh = objList[1] as WHConfigQueryDTO;
            // The fourth entry is read and discarded, so a list shorter than four throws here.
            // Unlike the other copy methods, slot 2 holds the count dictionary rather than a
            // single number.
            _ = objList[3];
            // The dictionary is expected in the shape built by GetRuleSetAllCount. If slot 2 holds
            // something else, maxcountdic is null and the foreach throws.
            var maxcountdic = objList[2] as Dictionary<string, int>;
            int obtainCount = 0;
            foreach (var item in maxcountdic)
            {
                // Each table is paged on its own with the same formula as CopyImport. For example,
                // merge_rule with 7 rows and 4 threads gives minCell = 1 and 7 pages, while one
                // with 9 rows gives minCell = 2 and 5 pages.
                obtainCount = item.Value;

                #region --多线程[提取要导入的数据源]--
                //无锁加速器---分配最小数量单元
                int minCell = 1;
                if (obtainCount > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
                {
                    minCell = obtainCount / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
                }

                int mod = obtainCount / minCell;
                int mod1 = obtainCount - mod * minCell;

                for (int x = 1; x <= mod + (mod1 > 0 ? 1 : 0); x++)
                {
                    // Page numbers restart at 1 for every table, so the same page number can
                    // appear many times in pageIdxList. The delegate stored next to it tells the
                    // tasks apart.
                    pageIdxList.Add(x);
                    idxList.Add(minCell);
                    // The delegate is looked up once per page rather than once per table, and it
                    // may be null if the key is not one of the known table names.
                    CopyDelegate dele = GetRuleCopyDelegate(item.Key);
                    listdele.Add(dele);
                }
                #endregion
            }

            List<CopyResult> result = new List<CopyResult>();
            result.AddRange(MultiTaskFactory.GetResult(idxList, (pageSize, index) =>
            {
                // The null-conditional Invoke makes a page whose table had no delegate produce
                // null in the result list instead of throwing. All pages of all tables run in one
                // MultiTaskFactory batch.
                return listdele[index]?.Invoke(fromwh, towh, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            return result;
        }
        #endregion
    }
}
