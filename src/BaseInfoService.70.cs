/*
 * Copies base data from one warehouse database into another. Each Copy method reads the source
 * warehouse, the target warehouse and the source row count from a List<object>. It splits that
 * count into pages sized from the warehouse thread-count setting, then hands each page to a
 * matching SaveCopy method through MultiTaskFactory.GetResult and gathers their CopyResult rows. A
 * SaveCopy method opens scopes on both warehouses, reads one sorted page from the source, inserts
 * copies stamped with the target WH_ID and commits once. ClearLotAttributeCodeData empties the
 * target's lot attribute code table.
 */
using System;
using System.Collections.Generic;
using Quantum.Applications;
using SCM.WMS7.Model.Models;
using SCM.Contract.WMS7;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Dapper.Repository.Base;
using Quantum.FrameWorkCore.EFEx.Repository.Base;
using Quantum.Framework;
using Quantum.Framework.Core;
using EFRepository = Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.BaseInfo.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.BaseInfo;
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.RoleManage.DTO;
using Quantum.Framework.WebApp;
using SCM.Contract.RoleManage.IServices;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.DataPackets;
using SCM.Common.Core;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework.Thread;
using SCM.WMS7.DTO.SDRole;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息维护
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 分库复制包装
        #region 仓库包装复制
        /// <summary>
        /// 复制包装
        /// </summary>
        /// <param name="obj">List<object> 
        /// obj[0]：fromWH  源仓库库信息
        /// obj[1]：ToWH  目标仓库信息
        /// obj[2] : totalCount(源库商品总数量)
        /// obj[3] : 是否覆盖数据
        /// </param>
        /// <returns></returns> 
        private List<CopyResult> CopyPack(object obj)
        {
            List<int> lsPageSize = new List<int>(); 
            List<int> pageIdxList = new List<int>(); ;
            // The caller must pass a List<object> laid out as in the summary; the two warehouses
            // are read with 'as', so a wrong type yields null rather than an exception.
            List<object> items = obj as List<object>;
            WHConfigQueryDTO fromWH = items[0] as WHConfigQueryDTO;
            WHConfigQueryDTO toWH = items[1] as WHConfigQueryDTO; 
            int totalCount = Convert.ToInt32(items[2]);
            _ = items[3];
            // Page size stays 1 when the total does not exceed the configured thread count, so
            // every row gets its own page: total 5 with 8 threads gives five pages of one row.
            int t_count = 1;
            if (totalCount > CacheMethod.GetWhThreadCount(fromWH.WH_GID)) //总数大于设置线程数时
            {
                // Integer division gives the page size, and the threads setting roughly becomes
                // the page count: total 1003 with 8 threads gives t_count 125.
                t_count = totalCount / CacheMethod.GetWhThreadCount(fromWH.WH_GID); //计算单次页面数
            }
            // result is the number of full pages and resultMod the rows left over; with 1003 and
            // 125 that is 8 full pages and 3 extra rows.
            int result = totalCount / t_count;
            int resultMod = totalCount - result * t_count; //剩余非整数硕
            // Page numbers start at 1, and one more page is added for any remainder, so 1003 rows
            // become pages 1 to 9, each asking for 125 rows. A total of 0 produces no pages and an
            // empty result.
            for (int i = 1; i <= result + (resultMod > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                lsPageSize.Add(t_count);
            }
            List<CopyResult> returnResult = new List<CopyResult>();
            // Both lists are filled in step, so the index passed alongside each page size finds
            // that page's number in pageIdxList.
            returnResult.AddRange(MultiTaskFactory.GetResult<int, CopyResult>(lsPageSize, (pageSize, index) =>
            {
                // The login user and session ID are passed into the save call so it can set them
                // as the logical user before touching either database.
                return SaveCopyPack(fromWH, toWH, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            return returnResult;
        }

        #region 商品单位
        /// <summary>
        /// 复制商品单位
        /// </summary>
        /// <param name="obj">List<object> 
        /// obj[0]：fromWH  源仓库库信息
        /// obj[1]：ToWH  目标仓库信息
        /// obj[2] : totalCount(源库商品总数量)
        /// obj[3] : 是否覆盖数据
        /// </param>
        /// <returns></returns> 
        private List<CopyResult> CopyUom(object obj)
        {
            // Same paging as CopyPack (the threads setting sets the page size, plus one extra page
            // for any remainder); only the save method that receives each page differs.
            List<int> lsPageSize = new List<int>();
            List<int> pageIdxList = new List<int>(); ;
            List<object> items = obj as List<object>;
            WHConfigQueryDTO fromWH = items[0] as WHConfigQueryDTO;
            WHConfigQueryDTO toWH = items[1] as WHConfigQueryDTO;
            int totalCount = Convert.ToInt32(items[2]);
            _ = items[3];
            int t_count = 1;
            if (totalCount > CacheMethod.GetWhThreadCount(fromWH.WH_GID)) //总数大于设置线程数时
            {
                t_count = totalCount / CacheMethod.GetWhThreadCount(fromWH.WH_GID); //计算单次页面数
            }
            int result = totalCount / t_count;
            int resultMod = totalCount - result * t_count; //剩余非整数硕
            for (int i = 1; i <= result + (resultMod > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                lsPageSize.Add(t_count);
            }
            List<CopyResult> returnResult = new List<CopyResult>();
            // Each page goes to SaveCopyUom, and every CopyResult it returns is added in the order
            // GetResult yields them.
            returnResult.AddRange(MultiTaskFactory.GetResult<int, CopyResult>(lsPageSize, (pageSize, index) =>
            {
                return SaveCopyUom(fromWH, toWH, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            return returnResult;
        }

        #endregion
        #region  商品批属性

        /// <summary>
        /// Lot templates are paged the same way as packs and units, with SaveCopyLotTemplate saving
        /// each page.
        /// </summary>
        private List<CopyResult> CopyLotTemplate(object obj)
        {
            List<int> lsPageSize = new List<int>();
            List<int> pageIdxList = new List<int>(); ;
            List<object> items = obj as List<object>;
            WHConfigQueryDTO fromWH = items[0] as WHConfigQueryDTO;
            WHConfigQueryDTO toWH = items[1] as WHConfigQueryDTO;
            int totalCount = Convert.ToInt32(items[2]);
            _ = items[3];
            int t_count = 1;
            if (totalCount > CacheMethod.GetWhThreadCount(fromWH.WH_GID)) //总数大于设置线程数时
            {
                t_count = totalCount / CacheMethod.GetWhThreadCount(fromWH.WH_GID); //计算单次页面数
            }
            int result = totalCount / t_count;
            int resultMod = totalCount - result * t_count; //剩余非整数硕
            for (int i = 1; i <= result + (resultMod > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                lsPageSize.Add(t_count);
            }
            List<CopyResult> returnResult = new List<CopyResult>();
            returnResult.AddRange(MultiTaskFactory.GetResult<int, CopyResult>(lsPageSize, (pageSize, index) =>
            {
                return SaveCopyLotTemplate(fromWH, toWH, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            return returnResult;
        }

        /// <summary>
        /// Splits the lot attribute code count into 1-based pages and sends each to
        /// SaveCopyLotAttributeCode, whose single-row result per page is added to the returned
        /// list.
        /// </summary>
        private List<CopyResult> CopyLotAttributeCode(object obj)
        {
            List<int> lsPageSize = new List<int>();
            List<int> pageIdxList = new List<int>(); ;
            List<object> items = obj as List<object>;
            WHConfigQueryDTO fromWH = items[0] as WHConfigQueryDTO;
            WHConfigQueryDTO toWH = items[1] as WHConfigQueryDTO;
            int totalCount = Convert.ToInt32(items[2]);
            _ = items[3];
            int t_count = 1;
            if (totalCount > CacheMethod.GetWhThreadCount(fromWH.WH_GID)) //总数大于设置线程数时
            {
                t_count = totalCount / CacheMethod.GetWhThreadCount(fromWH.WH_GID); //计算单次页面数
            }
            int result = totalCount / t_count;
            int resultMod = totalCount - result * t_count; //剩余非整数硕
            for (int i = 1; i <= result + (resultMod > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                lsPageSize.Add(t_count);
            }
            List<CopyResult> returnResult = new List<CopyResult>();
            returnResult.AddRange(MultiTaskFactory.GetResult<int, CopyResult>(lsPageSize, (pageSize, index) =>
            {
                return SaveCopyLotAttributeCode(fromWH, toWH, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            return returnResult;
        }

        /// <summary>
        /// Copies one page of lot attribute codes from the source warehouse to the target; one
        /// commit per page.
        /// </summary>
        private List<CopyResult> SaveCopyLotAttributeCode(WHConfigQueryDTO fromWH, WHConfigQueryDTO toWH, int pageSize, int pageIndex, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Sets the caller's user and session before any repository is resolved, so the scopes
            // below see that user.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // A separate scope is opened for each warehouse; both are passed by ref, so the helper
            // can update the DTOs that later code reads, including toWH.WH_GID.
            using (IWorkContextScope fromScope = UnityTool.GetCreateChildContainer(ref fromWH))
            using (IWorkContextScope toScope = UnityTool.GetCreateChildContainer(ref toWH))
            {
                var toContext = toScope.WorkContext as IWmsWorkContext;
                var toRepo = toContext.Resolve<CrudRepository<lot_attribute_code>>();
                try
                {
                    // A fixed sort keeps the pages read in parallel from overlapping.
                    var sc = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
                    sc.PageInfo.SortField = "GROUP_ID,CODE_ID";
                    sc.PageInfo.PageSize = pageSize;
                    sc.PageInfo.CurrentPage = pageIndex;
                    // GetByPage uses the page size and 1-based page number set above, so page 9 of
                    // size 125 reads rows 1001 to 1125 in GROUP_ID, CODE_ID order.
                    var codes = (fromScope.WorkContext as IWmsWorkContext).Resolve<CrudRepository<lot_attribute_code>>().GetByPage(sc).ToList();
                    foreach (var code in codes)
                    {
                        // Each source row is mapped onto a new entity, which is then inserted into
                        // the target through toRepo.
                        var p = CommonMethod.MapData<lot_attribute_code, lot_attribute_code>(code, new lot_attribute_code());
                        // AutoFillModelData runs before WH_ID is set, so the target warehouse ID
                        // is what the inserted row keeps.
                        AutoFillModelData(p);
                        p.WH_ID = toWH.WH_GID;
                        toRepo.Insert(p);
                    }
                    // A single commit covers the whole page, so the page's inserts are saved
                    // together.
                    toContext.Resolve<EFRepository>().Commit();
                    // COPY_COUNT is the number of rows read for this page, reported only after the
                    // commit has returned.
                    return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "LOT_ATTRIBUTE_CODE", COPY_COUNT = codes.Count, IS_OK = "Y", ERROR_MSG = "" } };
                }
                catch (Exception ex)
                {
                    // Any failure, whether while reading, mapping, inserting or committing, is
                    // turned into one 'N' result with a count of 0 and the exception message, so
                    // the other pages still report on their own.
                    return new List<CopyResult> { new CopyResult { TO_TABLE_NAME = "LOT_ATTRIBUTE_CODE", COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = ex.Message } };
                }
            }
        }

        /// <summary>
        /// Returns an empty string on success, or a localized message with the database error; the
        /// caller checks this string rather than catching an exception.
        /// </summary>
        private string ClearLotAttributeCodeData(WHConfigQueryDTO toWH)
        {
            string returnstr = string.Empty;
            using (IWorkContextScope childContainer = UnityTool.GetCreateChildContainer(ref toWH))
            {

                var repository = childContainer.Resolve<EFRepository>();
                try
                {
                    // Deletes every row in the target's LOT_ATTRIBUTE_CODE table, with no
                    // warehouse filter, through raw SQL on the target scope's context.
                    repository.DataContext.Database.ExecuteSqlRaw(" DELETE FROM LOT_ATTRIBUTE_CODE; ");
                    repository.Commit();
                }
                catch (Exception e)
                {
                    // Resource BaseInfoService_000164 is a format string whose first placeholder
                    // takes the exception message.
                    returnstr = string.Format(C.R("BaseInfoService_000164"), e.Message);
                }
            }
            return returnstr;
        }


        #endregion
        #region 商品档案复制

        /// <summary>
        /// Product records are paged the same way as the other tables, from the source row count
        /// and the source warehouse's thread setting.
        /// </summary>
        private List<CopyResult> CopySku(object obj)
        {
            List<int> lsPageSize = new List<int>();
            List<int> pageIdxList = new List<int>(); ;
            List<object> items = obj as List<object>;
            WHConfigQueryDTO fromWH = items[0] as WHConfigQueryDTO;
            WHConfigQueryDTO toWH = items[1] as WHConfigQueryDTO;
            int totalCount = Convert.ToInt32(items[2]);
            _ = items[3];
            int t_count = 1;
            if (totalCount > CacheMethod.GetWhThreadCount(fromWH.WH_GID)) //总数大于设置线程数时
            {
                t_count = totalCount / CacheMethod.GetWhThreadCount(fromWH.WH_GID); //计算单次页面数
            }
            int result = totalCount / t_count;
            int resultMod = totalCount - result * t_count; //剩余非整数硕
            for (int i = 1; i <= result + (resultMod > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                lsPageSize.Add(t_count);
            }
            List<CopyResult> returnResult = new List<CopyResult>();
            returnResult.AddRange(MultiTaskFactory.GetResult<int, CopyResult>(lsPageSize, (pageSize, index) =>
            {
                // Each page goes to SaveCopySku together with the current user and session ID, and
                // the per-page results are combined into the list that is returned.
                return SaveCopySku(fromWH, toWH, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            return returnResult;
        }

        #endregion
        #endregion
        #endregion
    }
}
