/*
 * Copies base data from one warehouse database to another in pages that run in parallel.
 * SaveCopyOwner handles one page of owner accounts. It reads that page from the source warehouse's
 * child container, then reads every settings row tied to those owners. It inserts all of them into
 * the target warehouse's repositories and commits the target unit of work once. The Copy*
 * dispatchers turn a total row count into page sizes and page indexes, then hand each page to a
 * per-page save method through MultiTaskFactory. The Clear* helpers delete a whole table in the
 * target warehouse with raw SQL and report failure as a message string.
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
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 客户账户同步
        /// <summary>
        /// Copies one page of owner rows, plus their alert, type, rp, op and work settings and the
        /// rp/op child lists, into the target warehouse. It returns a single CopyResult for table
        /// OWNER, marked Y after a successful commit and N with a localized message on any
        /// exception.
        /// </summary>
        private List<CopyResult> SaveCopyOwner(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // The login user and session ID are passed in explicitly and installed before any
            // container is created, so the repositories resolved below see that user even when
            // this runs as a parallel task.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            List<CopyResult> copyResult = new List<CopyResult>();

            //获取接收源container
            var fromscoop = UnityTool.GetCreateChildContainer(ref fromwh);
            // The source side is only read; its unit of work is resolved but never committed.
            var fromworkContext = (IWmsWorkContext)fromscoop.WorkContext;
            var fromcrudOwnerRepository = fromworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner>>();
            var fromcrudOwnerAlrRepository = fromworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_alr_setting>>();
            var fromcrudOwnerTypeRepository = fromworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_type_setting>>();
            var fromcrudOwnerRpRepository = fromworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_rp_setting>>();
            var fromcrudOwnerRpListRepository = fromworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_rp_setting_list>>();
            var fromcrudOwnerOpRepository = fromworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_op_setting>>();
            var fromcrudOwnerOpListRepository = fromworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_op_setting_list>>();
            var fromcrudOwnerWorkRepository = fromworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_work_setting>>();
            var fromuntiOfWork = fromworkContext.Resolve<UnitOfWork<scmwmsContext>>();

            //获取接收目标container
            var toscoop = UnityTool.GetCreateChildContainer(ref towh);
            // The target repositories all come from one work context, so the single Commit at the
            // end saves the inserts from every table together.
            var toworkContext = (IWmsWorkContext)toscoop.WorkContext;
            var tocrudOwnerRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner>>();
            var tocrudOwnerAlrRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_alr_setting>>();
            var tocrudOwnerTypeRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_type_setting>>();
            var tocrudOwnerRpRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_rp_setting>>();
            var tocrudOwnerRpListRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_rp_setting_list>>();
            var tocrudOwnerOpRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_op_setting>>();
            var tocrudOwnerOpListRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_op_setting_list>>();
            var tocrudOwnerWorkRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_work_setting>>();
            var tountiOfWork = toworkContext.Resolve<UnitOfWork<scmwmsContext>>();

            // Declared outside the try so the catch can still report how many owner rows were
            // loaded; it stays 0 if the failure happens before the page is read.
            var totalNumber = 0;
            try
            {
                //复制客户账户表头
                var p = new SearchParameters();
                // Sorting by OWNER_ID keeps page boundaries stable, so parallel calls with
                // different PageIndex values read disjoint sets of owners.
                p.PageInfo.SortField = "OWNER_ID";
                p.PageInfo.PageSize = PageSize;
                p.PageInfo.CurrentPage = PageIndex;
                var skulist = fromcrudOwnerRepository.GetByPage(p).ToList();
                // COPY_COUNT reports only the owner header rows on this page, not the settings
                // rows copied with them.
                totalNumber = skulist.Count;
                // These owner IDs scope every settings query below to just this page's owners, so
                // the parallel pages do not copy the same settings twice.
                var owner_list = skulist.Select(s => s.OWNER_ID).ToArray();
                foreach (var item in skulist)
                {
                    // An empty SKU_OWNER_ID is filled from OWNER_ID on the loaded source item
                    // before mapping, so the copied owner carries the defaulted value.
                    if ( string.IsNullOrEmpty(item.SKU_OWNER_ID) )
                    {
                        item.SKU_OWNER_ID = item.OWNER_ID;
                    }
                    // Each row is mapped onto a fresh entity instead of inserting the source
                    // instance, because that instance belongs to the source context.
                    var ea = CommonMethod.MapData(item, new owner());
                    AutoFillModelData(ea);
                    // WH_ID is set after AutoFillModelData and after mapping, so the target
                    // warehouse ID overrides whatever either of them left in the field.
                    ea.WH_ID = towh.WH_GID;
                    tocrudOwnerRepository.Insert(ea);
                }

                //复制客户账户库内效期
                var p1 = new SearchParameters();
                // Settings for this page's accounts are read in one page with no practical row limit.
                p1.PageInfo.PageSize = int.MaxValue;
                // The In condition takes the whole owner_list array; for example, a page of owners
                // A and B loads only the alert settings whose OWNER_ID is A or B.
                p1.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "OWNER_ID",
                    Method = QueryMethod.In,
                    Value = owner_list
                });
                var skualrlist = fromcrudOwnerAlrRepository.GetByPage(p1).ToList();
                foreach (var item in skualrlist)
                {
                    var ea = CommonMethod.MapData(item, new owner_alr_setting());
                    AutoFillModelData(ea);
                    ea.WH_ID = towh.WH_GID;
                    tocrudOwnerAlrRepository.Insert(ea);
                }

                //复制客户账户类型
                var p2 = new SearchParameters();
                p2.PageInfo.PageSize = int.MaxValue;
                p2.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "OWNER_ID",
                    Method = QueryMethod.In,
                    Value = owner_list
                });
                var skutypelist = fromcrudOwnerTypeRepository.GetByPage(p2).ToList();
                foreach (var item in skutypelist)
                {
                    var ea = CommonMethod.MapData(item, new owner_type_setting());
                    AutoFillModelData(ea);
                    ea.WH_ID = towh.WH_GID;
                    tocrudOwnerTypeRepository.Insert(ea);
                }

                //复制客户账户库存属性
                var p3 = new SearchParameters();
                p3.PageInfo.PageSize = int.MaxValue;
                p3.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "OWNER_ID",
                    Method = QueryMethod.In,
                    Value = owner_list
                });
                var skurplist = fromcrudOwnerRpRepository.GetByPage(p3).ToList();
                // The rp setting GUIDs are collected here because the child list rows are matched
                // by ORPS_GUID, not by owner. The parent query must therefore run before the child
                // query.
                var owner_rp_setting_list = skurplist.Select(s => s.ORPS_GUID).ToArray();
                foreach (var item in skurplist)
                {
                    var ea = CommonMethod.MapData(item, new owner_rp_setting());
                    AutoFillModelData(ea);
                    ea.WH_ID = towh.WH_GID;
                    tocrudOwnerRpRepository.Insert(ea);
                }

                //复制客户账户库存属性子表
                var p4 = new SearchParameters();
                p4.PageInfo.PageSize = int.MaxValue;
                // The child rows are selected through their parent GUIDs, so only children of
                // settings belonging to this page's owners are copied.
                p4.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "ORPS_GUID",
                    Method = QueryMethod.In,
                    Value = owner_rp_setting_list
                });
                var skurpslist = fromcrudOwnerRpListRepository.GetByPage(p4).ToList();
                foreach (var item in skurpslist)
                {
                    var ea = CommonMethod.MapData(item, new owner_rp_setting_list());
                    AutoFillModelData(ea);
                    ea.WH_ID = towh.WH_GID;
                    tocrudOwnerRpListRepository.Insert(ea);
                }

                //复制客户账户库存异动
                var p5 = new SearchParameters();
                p5.PageInfo.PageSize = int.MaxValue;
                p5.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "OWNER_ID",
                    Method = QueryMethod.In,
                    Value = owner_list
                });
                var skuoplist = fromcrudOwnerOpRepository.GetByPage(p5).ToList();
                // Same parent-then-child pattern as the rp settings: the OOPS_GUID values from
                // this query drive the op child list lookup below.
                var owner_op_setting_list = skuoplist.Select(s => s.OOPS_GUID).ToArray();
                foreach (var item in skuoplist)
                {
                    var ea = CommonMethod.MapData(item, new owner_op_setting());
                    AutoFillModelData(ea);
                    ea.WH_ID = towh.WH_GID;
                    tocrudOwnerOpRepository.Insert(ea);
                }

                //复制客户账户库存异动子表
                var p6 = new SearchParameters();
                p6.PageInfo.PageSize = int.MaxValue;
                p6.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "OOPS_GUID",
                    Method = QueryMethod.In,
                    Value = owner_op_setting_list
                });
                var skuoplists = fromcrudOwnerOpListRepository.GetByPage(p6).ToList();
                foreach (var item in skuoplists)
                {
                    var ea = CommonMethod.MapData(item, new owner_op_setting_list());
                    AutoFillModelData(ea);
                    ea.WH_ID = towh.WH_GID;
                    tocrudOwnerOpListRepository.Insert(ea);
                }

                //复制专业服务费
                var p7 = new SearchParameters();
                p7.PageInfo.PageSize = int.MaxValue;
                p7.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "OWNER_ID",
                    Method = QueryMethod.In,
                    Value = owner_list
                });
                var skuworklist = fromcrudOwnerWorkRepository.GetByPage(p7).ToList();
                foreach (var item in skuworklist)
                {
                    var ea = CommonMethod.MapData(item, new owner_work_setting());
                    AutoFillModelData(ea);
                    ea.WH_ID = towh.WH_GID;
                    tocrudOwnerWorkRepository.Insert(ea);
                }

                // This is reached only after the inserts for all eight tables have been issued. An
                // exception at any earlier step jumps to the catch, skips this commit, and yields
                // an N result.
                tountiOfWork.Commit(true);
                copyResult.Add(new CopyResult()
                {
                    COPY_COUNT = totalNumber,
                    IS_OK = "Y",
                    ERROR_MSG = "",
                    TO_TABLE_NAME = "OWNER"
                });
            }
            catch (Exception ex)
            {

                // The exception is converted into a result row rather than rethrown. The
                // dispatcher therefore collects one result per page whether that page succeeded or
                // failed.
                copyResult.Add(new CopyResult()
                {
                    COPY_COUNT = totalNumber,
                    IS_OK = "N",
                    TO_TABLE_NAME = "OWNER",
                    ERROR_MSG = string.Format(C.R("BaseInfoService_000147"), ex.Message)
                });
            }
            finally
            {
                // Both child containers are disposed whether the copy succeeded or not.
                fromscoop.Dispose();
                toscoop.Dispose();
            }

            return copyResult;
        }
        #endregion

        #region 客户商品信息同步
        /// <summary>
        /// Splits the customer total into pages and runs SaveCopyCustomer once per page in
        /// parallel, concatenating every page's CopyResult list.
        /// </summary>
        private List<CopyResult> CopyCustomer( object obj)
        {

            List<int> pageSizeList = new List<int>();
            List<int> pageIdxList = new List<int>();

            // The argument is a List<object>: [0] source warehouse, [1] target warehouse, [2]
            // total row count, [3] an extra item.
            var filter = obj as List<object>;
            var fromwh = filter[0] as WHConfigQueryDTO;
            var towh = filter[1] as WHConfigQueryDTO;
            var totalNumber = Convert.ToInt32(filter[2]);
            var ss = filter[3];

            int pageSize = 1;
            // The source warehouse's configured thread count caps the number of pages. Below that
            // count, each row becomes its own page of size 1.
            if (totalNumber > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                pageSize = totalNumber / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }
            // Worked example with 4 threads: 11 rows give pageSize 11/4 = 2, wholePage 5 and
            // residue 1, so 6 pages are queued. With 3 rows, pageSize stays 1 and 3 pages are
            // queued. With 0 rows, no pages are queued.
            int wholePage = totalNumber / pageSize;
            int redidue = totalNumber - wholePage * pageSize;
            // Page indexes start at 1. One extra page is added when rows are left over, and it is
            // requested with the same pageSize and simply returns the remainder.
            for (int i = 1; i <= wholePage + (redidue > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                pageSizeList.Add(pageSize);
            }

            List<CopyResult> copyResult = new List<CopyResult>();
            // pageSizeList is the work list handed to MultiTaskFactory. Its index is used to look
            // up the matching 1-based page number in pageIdxList, so the two lists must stay the
            // same length and order.
            copyResult.AddRange(MultiTaskFactory.GetResult(pageSizeList, (pageSize, index) =>
            {
                return SaveCopyCustomer( fromwh, towh, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));

            return copyResult;
        }
        #endregion

        #region 供应商信息同步
        /// <summary>
        /// Same paging split as CopyCustomer: the source warehouse's thread count caps the number
        /// of pages, and each page goes to SaveCopyVendor.
        /// </summary>
        private List<CopyResult> CopyVendor(object obj)
        {

            List<int> pageSizeList = new List<int>();
            List<int> pageIdxList = new List<int>();

            var filter = obj as List<object>;
            var fromwh = filter[0] as WHConfigQueryDTO;
            var towh = filter[1] as WHConfigQueryDTO;
            var totalNumber = Convert.ToInt32(filter[2]);
            var ss = filter[3];

            int pageSize = 1;
            if (totalNumber > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                pageSize = totalNumber / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }
            int wholePage = totalNumber / pageSize;
            int redidue = totalNumber - wholePage * pageSize;
            for (int i = 1; i <= wholePage + (redidue > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                pageSizeList.Add(pageSize);
            }

            List<CopyResult> copyResult = new List<CopyResult>();
            copyResult.AddRange(MultiTaskFactory.GetResult(pageSizeList, (pageSize, index) =>
            {
                return SaveCopyVendor(fromwh, towh, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            return copyResult;
        }

        /// <summary>
        /// Deletes every row of the target warehouse's VENDOR table. It returns an empty string on
        /// success or a localized error message on failure, so callers test for an empty result
        /// rather than catching.
        /// </summary>
        private string ClearVendorData(WHConfigQueryDTO towh)
        {
            var result = string.Empty;
            // The statement has no WHERE clause, so it empties the whole table in whichever
            // database the target child container connects to.
            string sql = @" DELETE FROM VENDOR; ";
            using (var towh_xcop = UnityTool.GetCreateChildContainer(ref towh))
            {
                UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> untiOfWork = towh_xcop.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>(); ;
                try
                {
                    untiOfWork.DataContext.Database.ExecuteSqlRaw(sql);
                    // The delete is committed right away through the target unit of work; the
                    // using block then disposes the child container whether the delete succeeded
                    // or failed.
                    untiOfWork.Commit(true);
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown; its message is embedded in the returned text.
                    result = string.Format(C.R("BaseInfoService_000152"), ex.Message);
                }
            }
            return result;
        }
        #endregion

        #region 承运商信息同步
        /// <summary>
        /// Same paging split as CopyCustomer: the source warehouse's thread count caps the number
        /// of pages, and each page goes to SaveCopyCarrier.
        /// </summary>
        private List<CopyResult> CopyCarrier(object obj)
        {

            List<int> pageSizeList = new List<int>();
            List<int> pageIdxList = new List<int>();

            var filter = obj as List<object>;
            var fromwh = filter[0] as WHConfigQueryDTO;
            var towh = filter[1] as WHConfigQueryDTO;
            var totalNumber = Convert.ToInt32(filter[2]);
            var ss = filter[3];

            int pageSize = 1;
            if (totalNumber > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                pageSize = totalNumber / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }
            int wholePage = totalNumber / pageSize;
            int redidue = totalNumber - wholePage * pageSize;
            for (int i = 1; i <= wholePage + (redidue > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                pageSizeList.Add(pageSize);
            }

            List<CopyResult> copyResult = new List<CopyResult>();
            copyResult.AddRange(MultiTaskFactory.GetResult(pageSizeList, (pageSize, index) =>
            {
                return SaveCopyCarrier(fromwh, towh, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            return copyResult;
        }

        /// <summary>
        /// Empties the target warehouse's CARRIER table using the same pattern as ClearVendorData:
        /// an empty string means success, otherwise a localized error message is returned.
        /// </summary>
        private string ClearCarrierData(WHConfigQueryDTO towh)
        {
            var result = string.Empty;
            string sql = @" DELETE FROM CARRIER; ";
            using (var towh_xcop = UnityTool.GetCreateChildContainer(ref towh))
            {
                UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> untiOfWork = towh_xcop.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>(); ;
                try
                {
                    untiOfWork.DataContext.Database.ExecuteSqlRaw(sql);
                    untiOfWork.Commit(true);
                }
                catch (Exception ex)
                {
                    result = string.Format(C.R("BaseInfoService_000154"), ex.Message);
                }
            }

            return result;
        }
        #endregion


        #region 商品类别同步
        /// <summary>
        /// Same paging split as CopyCustomer: the source warehouse's thread count caps the number
        /// of pages, and each page goes to SaveCopySkuClass.
        /// </summary>
        private List<CopyResult> CopySkuClass(object obj)
        {
            List<int> pageSizeList = new List<int>();
            List<int> pageIdxList = new List<int>();

            var filter = obj as List<object>;
            var fromwh = filter[0] as WHConfigQueryDTO;
            var towh = filter[1] as WHConfigQueryDTO;
            var totalNumber = Convert.ToInt32(filter[2]);
            var ss = filter[3];

            int pageSize = 1;
            if (totalNumber > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                pageSize = totalNumber / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }
            int wholePage = totalNumber / pageSize;
            int redidue = totalNumber - wholePage * pageSize;
            for (int i = 1; i <= wholePage + (redidue > 0 ? 1 : 0); i++)
            {
                pageIdxList.Add(i);
                pageSizeList.Add(pageSize);
            }

            List<CopyResult> copyResult = new List<CopyResult>();
            copyResult.AddRange(MultiTaskFactory.GetResult(pageSizeList, (pageSize, index) =>
            {
                return SaveCopySkuClass(fromwh, towh, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));
            return copyResult;
        }
        #endregion
    }
}
