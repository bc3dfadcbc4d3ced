/*
 * Copies master data (customers, vendors, carriers, SKU classes, and owner accounts with their
 * settings) from a source warehouse database into a target warehouse database. It can also clear
 * those tables in the target. Each Copy method unpacks a List<object> holding source, target and
 * total row count, and splits the total into pages sized from the source warehouse's thread count.
 * It then hands the page list to MultiTaskFactory.GetResult, which calls the matching SaveCopy
 * method once per page. Each SaveCopy call sets the logical login user, opens its own child scopes
 * for both warehouses, reads one page ordered by the table's ID column, inserts mapped copies
 * stamped with the target WH_GID, commits once and reports a CopyResult. The Clear methods run a
 * raw DELETE on a whole target table and return an empty string on success or a message on
 * failure.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.WebApp;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Autofac.Core;
using AutoMapper;
using Newtonsoft.Json;
using SCM.Contract.Infrastructure.AfterSalesBilling.Interface;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;

using Quantum.FrameWorkCore.Extension;
using System.Linq.Expressions;
using SCM.Contract.WebWork.IService;
using Quantum.Framework.Infrastructure;
using SCM.Contract.ConvertValue.Textile;
using System.Collections.Concurrent;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.IService;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.Resolver.Aop.Attributes;
using SCM.WMS7.Model.Entity.LocalizationEntity;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Extension;
using Quantum.FrameWorkCore.CommonModels;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using SCM.Contract.WMS7.IService.Interface;
using System.Reflection.Metadata;
using Quantum.FrameWorkCore.ServiceHelper;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        #region 客户档案

        /// <summary>
        /// 清除仓库客户档案
        /// </summary>
        /// <param name="towh"></param>
        /// <returns></returns>
        private string ClearCustomerData(WHConfigQueryDTO towh)
        {
            // An empty string means success. Only the catch replaces it, with the formatted error
            // text, so callers must test the return value for emptiness because exceptions do not
            // escape.
            string result = string.Empty;
            // GetCreateChildContainer takes the warehouse config by ref and returns a scope from
            // which the work context and unit of work are resolved. The using declaration disposes
            // the scope when the method returns, after the catch has run.
            using var toScope = UnityTool.GetCreateChildContainer(ref towh);
            var toContentContext = toScope.WorkContext as IWmsWorkContext;
            var toUnitOfWork = toContentContext.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                // The statement has no WHERE clause, so every CUSTOMER row in the target database
                // is removed whatever its WH_ID. It runs through ExecuteSqlRaw rather than through
                // a repository.
                toUnitOfWork.DataContext.Database.ExecuteSqlRaw(" DELETE FROM CUSTOMER; ");
                // Commit(true) is inside the same try as the delete, so a failure in either step
                // ends up as the same returned message.
                toUnitOfWork.Commit(true);
            }
            catch (Exception ex)
            {
                result = string.Format(C.R("BaseInfoService_000150"), ex.Message);
            }
            return result;
        }

        /// <summary>
        /// 保存客户: copies one page of customers from the source warehouse to the target, as
        /// SaveCopyVendor does for vendors.
        /// </summary>
        private List<CopyResult> SaveCopyCustomer(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // This method is invoked once per page from CopyCustomer's MultiTaskFactory call. The
            // caller's user and session are set here as the logical login user before any
            // repository is resolved or AutoFillModelData runs.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var result = new List<CopyResult>();
            // Two separate scopes are opened, one per warehouse. In this method the source scope
            // is only read from, while every insert and the commit go through the target scope.
            using var fromScope = UnityTool.GetCreateChildContainer(ref fromwh);
            var fromCustomerRepository = (fromScope.WorkContext as IWmsWorkContext).Resolve<CrudRepository<customer>>();
            using var toScope = UnityTool.GetCreateChildContainer(ref towh);
            var toContentContext = toScope.WorkContext as IWmsWorkContext;
            var toCustomerRepository = toContentContext.Resolve<CrudRepository<customer>>();
            var toUnitOfWork = toContentContext.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                // A fixed sort key keeps the pages read in parallel from overlapping.
                var searchParameters_CUST = new SearchParameters();
                searchParameters_CUST.PageInfo.SortField = "CUSTOMER_ID";
                searchParameters_CUST.PageInfo.PageSize = PageSize;
                searchParameters_CUST.PageInfo.CurrentPage = PageIndex;
                // Pages are numbered from 1 by the callers. For example, PageSize 2 and PageIndex
                // 3 read the fifth and sixth customers by CUSTOMER_ID. A page past the end yields
                // an empty list, which still commits and reports IS_OK Y with COPY_COUNT 0.
                var customerData = fromCustomerRepository.GetByPage(searchParameters_CUST).ToList();
                foreach (var item in customerData)
                {
                    // MapData fills a new customer instead of reinserting the source object. WH_ID
                    // is assigned after AutoFillModelData, so the target warehouse's WH_GID is the
                    // value that is kept.
                    var entity_Insert = CommonMethod.MapData(item, new customer(), null, null, false, false, true, false);
                    AutoFillModelData(entity_Insert);
                    entity_Insert.WH_ID = towh.WH_GID;
                    toCustomerRepository.Insert(entity_Insert);
                }
                // One commit per page, made only after every row of the page has been passed to
                // Insert.
                toUnitOfWork.Commit(true);
                result.Add(new CopyResult { TO_TABLE_NAME = nameof(customer), COPY_COUNT = customerData.Count, IS_OK = "Y", ERROR_MSG = "" });
            }
            catch (Exception ex)
            {
                // Any failure reports COPY_COUNT 0 for the page, whatever was inserted before the
                // exception. The message is C.R("BaseInfoService_000151") formatted with
                // ex.Message.
                result.Add(new CopyResult { TO_TABLE_NAME = nameof(customer), COPY_COUNT = 0, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000151"), ex.Message) });
            }
            return result;
        }
        #endregion

        #region 供应商档案

        /// <summary>
        /// 供应商拷贝
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private List<CopyResult> CopyVendor(object obj)
        {
            // These are parallel lists. PageSize holds one equal size per page, and pageIdxList
            // holds the page number at the same position.
            List<int> PageSize = new List<int>();
            List<int> pageIdxList = new List<int>();
            // obj must be a List<object> laid out as source WHConfigQueryDTO, target
            // WHConfigQueryDTO, total row count, then a fourth value. The fourth value is read and
            // discarded.
            List<object> vals = obj as List<object>;
            WHConfigQueryDTO fromwh = vals[0] as WHConfigQueryDTO;
            WHConfigQueryDTO towh = vals[1] as WHConfigQueryDTO;

            int total = Convert.ToInt32(vals[2]);

            _ = vals[3];

            // With no more rows than the source warehouse's thread count, each page holds one row;
            // otherwise rows are divided by that count, rounding down. For example, total 10 with
            // 4 threads gives pageSize 2, pageCount 5, mod 0, so 5 pages. Total 11 gives pageSize
            // 2, pageCount 5, mod 1, so 6 pages. Total 3 gives 3 one-row pages. Total 0 gives no
            // pages and an empty result.
            int pageSize = 1;
            if (total > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                pageSize = total / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }
            //页数
            int pageCount = total / pageSize;
            //余数条数
            int mod = total - pageCount * pageSize;
            
            // The extra page is added only when mod is positive, so leftover rows are still read.
            // The page count can therefore exceed the thread count, as in the 11-row case.
            for (int i = 1; i <= (pageCount + (mod > 0 ? 1 : 0)); i++)
            {
                pageIdxList.Add(i);
                PageSize.Add(pageSize);
            }
            var result = new List<CopyResult>();
            // GetResult invokes the lambda for each PageSize entry with its value and position,
            // and the position picks the page number from pageIdxList. The login user and session
            // ID are read inside the lambda and passed on. Every page's CopyResult entries are
            // appended to the returned list.
            result.AddRange(MultiTaskFactory.GetResult<int, CopyResult>(PageSize, (int pz, int index) => { return SaveCopyVendor(fromwh, towh, pz, pageIdxList[index],UserContext.GetLoginUser(),UserContext.GetUserSessionID()); }, null));
            return result;
        }
        /// <summary>
        /// 保存供应商
        /// </summary>
        /// <param name="fromwh"></param>
        /// <param name="towh"></param>
        /// <returns></returns>
        private List<CopyResult> SaveCopyVendor(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize,int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Restores the caller's user on this page worker before any data access.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var result = new List<CopyResult>();
            using var fromScope = UnityTool.GetCreateChildContainer(ref fromwh);
            var fromContentContext = fromScope.WorkContext as IWmsWorkContext;
            // Despite its name, this repository is CrudRepository<vendor> resolved from the source
            // warehouse scope.
            var fromCustomerRepository = fromContentContext.Resolve<CrudRepository<vendor>>();
            var fromUnitOfWork = fromContentContext.Resolve<UnitOfWork<scmwmsContext>>();

            using var toScope = UnityTool.GetCreateChildContainer(ref towh);
            var toContentContext = toScope.WorkContext as IWmsWorkContext;
            var toVendorRepository = toContentContext.Resolve<CrudRepository<vendor>>();
            var toUnitOfWork = toContentContext.Resolve<UnitOfWork<scmwmsContext>>();
            int copyCount = 0;
            try
            {
                //拷贝供应商
                var searchParameters_CUST = new SearchParameters();
                // PageSize and PageIndex come from CopyVendor. For example, with 11 vendors, size
                // 2 and index 6 read only the eleventh vendor by VENDOR_ID.
                searchParameters_CUST.PageInfo.SortField = "VENDOR_ID";
                searchParameters_CUST.PageInfo.PageSize = PageSize;
                searchParameters_CUST.PageInfo.CurrentPage = PageIndex;
                var vendorData = fromCustomerRepository.GetByPage(searchParameters_CUST).ToList();
                // copyCount is taken from the page read, but it is reported only after the commit
                // succeeds; the catch reports 0 instead.
                copyCount = vendorData.Count;
                foreach (var item in vendorData)
                {
                    // MapData builds a fresh vendor, AutoFillModelData completes it, and WH_ID is
                    // overwritten last with the target warehouse's WH_GID.
                    var entity_Insert = CommonMethod.MapData(item, new vendor(), null, null, false, false, true, false);
                    AutoFillModelData(entity_Insert);
                    entity_Insert.WH_ID = towh.WH_GID;
                    toVendorRepository.Insert(entity_Insert);
                }
                // All vendors of this page are committed together in the target warehouse.
                toUnitOfWork.Commit(true);

                result.Add(new CopyResult
                {
                    TO_TABLE_NAME=nameof(vendor),
                    COPY_COUNT = copyCount,
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });
            }
            catch (Exception ex)
            {
                // One failed entry is returned per failing page, so other pages in the same run
                // can still succeed.
                result.Add(new CopyResult
                {
                    TO_TABLE_NAME = nameof(vendor),
                    COPY_COUNT = 0,
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("BaseInfoService_000151"), ex.Message)
                });
            }
            return result;
        }
        /// <summary>
        /// 清除仓库供应商档案
        /// </summary>
        /// <param name="towh"></param>
        /// <returns></returns>
        private string ClearVendorData(WHConfigQueryDTO towh)
        {
            // An empty string signals success; only the catch sets text.
            string result = string.Empty;
            using var toScope = UnityTool.GetCreateChildContainer(ref towh);
            // The unit of work is resolved from the scope itself here, not through its WorkContext
            // as in ClearCustomerData.
            var toUnitOfWork = toScope.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                // Every VENDOR row in the target database is deleted, with no filter on WH_ID.
                toUnitOfWork.DataContext.Database.ExecuteSqlRaw(" DELETE FROM VENDOR; ");
                toUnitOfWork.Commit(true);
            }
            catch (Exception ex)
            {
                result = string.Format(C.R("BaseInfoService_000152"), ex.Message);
            }
            return result;
        }
        #endregion

        #region 承运商

        /// <summary>
        /// 承运商拷贝
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private List<CopyResult> CopyCarrier(object obj)
        {
            // Same layout as CopyVendor: one page size and one page number per page, kept at
            // matching positions.
            List<int> PageSize = new List<int>();
            List<int> pageIdxList = new List<int>();
            List<object> vals = obj as List<object>;
            WHConfigQueryDTO fromwh = vals[0] as WHConfigQueryDTO;
            WHConfigQueryDTO towh = vals[1] as WHConfigQueryDTO;

            // The third entry of obj is the total carrier count; the fourth is read and discarded.
            int total = Convert.ToInt32(vals[2]);

            _ = vals[3];

            // Sizing follows CopyVendor. For example, 7 rows with 8 threads gives 7 one-row pages,
            // and 20 rows with 8 threads gives pageSize 2 and 10 pages.
            int pageSize = 1;
            if (total > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                pageSize = total / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }
            //页数
            int pageCount = total / pageSize;
            //余数条数
            int mod = total - pageCount * pageSize;

            for (int i = 1; i <= (pageCount + (mod > 0 ? 1 : 0)); i++)
            {
                pageIdxList.Add(i);
                PageSize.Add(pageSize);
            }
            var result = new List<CopyResult>();
            // Each page runs SaveCopyCarrier with its size and page number, and their results are
            // collected into one list.
            result.AddRange(MultiTaskFactory.GetResult<int, CopyResult>(PageSize, (int pz, int index) => { return SaveCopyCarrier(fromwh, towh, pz, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID()); }, null));
            return result;
        }
        /// <summary>
        /// 保存承运商
        /// </summary>
        /// <param name="fromwh"></param>
        /// <param name="towh"></param>
        /// <returns></returns>
        private List<CopyResult> SaveCopyCarrier(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Sets the caller's user and session for this worker before any repository is
            // resolved.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var result = new List<CopyResult>();
            using var fromScope = UnityTool.GetCreateChildContainer(ref fromwh);
            var fromContentContext = fromScope.WorkContext as IWmsWorkContext;
            var fromCarrierRepository = fromContentContext.Resolve<CrudRepository<carrier>>();
            var fromUnitOfWork = fromContentContext.Resolve<UnitOfWork<scmwmsContext>>();

            using var toScope = UnityTool.GetCreateChildContainer(ref towh);
            var toContentContext = toScope.WorkContext as IWmsWorkContext;
            var toCarrierRepository = toContentContext.Resolve<CrudRepository<carrier>>();
            var toUnitOfWork = toContentContext.Resolve<UnitOfWork<scmwmsContext>>();
            int copyCount = 0;
            try
            {
                //拷贝承运商
                var searchParameters_CUST = new SearchParameters();
                // CARRIER_ID is the sort key, so each page number maps to a fixed slice of
                // carriers.
                searchParameters_CUST.PageInfo.SortField = "CARRIER_ID";
                searchParameters_CUST.PageInfo.PageSize = PageSize;
                searchParameters_CUST.PageInfo.CurrentPage = PageIndex;
                // The page is fully loaded with ToList before any insert into the target begins.
                var carrierData = fromCarrierRepository.GetByPage(searchParameters_CUST).ToList();
                copyCount = carrierData.Count;
                foreach (var item in carrierData)
                {
                    var entity_Insert = CommonMethod.MapData(item, new carrier(), null, null, false, false, true, false);
                    AutoFillModelData(entity_Insert);
                    entity_Insert.WH_ID = towh.WH_GID;
                    toCarrierRepository.Insert(entity_Insert);
                }
                // A single commit covers every carrier inserted for this page.
                toUnitOfWork.Commit(true);

                result.Add(new CopyResult
                {
                    TO_TABLE_NAME = nameof(carrier),
                    COPY_COUNT = copyCount,
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });
            }
            catch (Exception ex)
            {
                // On failure the page reports COPY_COUNT 0 and the message from key
                // BaseInfoService_000153 with ex.Message.
                result.Add(new CopyResult
                {
                    TO_TABLE_NAME = nameof(carrier),
                    COPY_COUNT = 0,
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("BaseInfoService_000153"), ex.Message)
                });
            }
            return result;
        }

        /// <summary>
        /// 清除仓库承运商档案
        /// </summary>
        /// <param name="towh"></param>
        /// <returns></returns>
        private string ClearCarrierData(WHConfigQueryDTO towh)
        {
            string result = string.Empty;
            using var toScope = UnityTool.GetCreateChildContainer(ref towh);
            var toUnitOfWork = toScope.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                // Removes all CARRIER rows in the target database, regardless of warehouse.
                toUnitOfWork.DataContext.Database.ExecuteSqlRaw(" DELETE FROM CARRIER; ");
                toUnitOfWork.Commit(true);
            }
            catch (Exception ex)
            {
                // The returned text is the only sign of failure; no exception reaches the caller.
                result = string.Format(C.R("BaseInfoService_000154"), ex.Message);
            }
            return result;
        }
        #endregion


        #region 商品分类

        /// <summary>
        /// 商品分类拷贝
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private List<CopyResult> CopySkuClass(object obj)
        {
            // Same parallel-list layout as the other Copy methods.
            List<int> PageSize = new List<int>();
            List<int> pageIdxList = new List<int>();
            List<object> vals = obj as List<object>;
            WHConfigQueryDTO fromwh = vals[0] as WHConfigQueryDTO;
            WHConfigQueryDTO towh = vals[1] as WHConfigQueryDTO;

            // The third entry of obj is the total SKU class count; the fourth is discarded.
            int total = Convert.ToInt32(vals[2]);

            _ = vals[3];

            // For example, 9 rows with 4 threads gives pageSize 2, pageCount 4, mod 1, so 5 pages.
            int pageSize = 1;
            if (total > CacheMethod.GetWhThreadCount(fromwh.WH_GID))
            {
                pageSize = total / CacheMethod.GetWhThreadCount(fromwh.WH_GID);
            }
            //页数
            int pageCount = total / pageSize;
            //余数条数
            int mod = total - pageCount * pageSize;

            for (int i = 1; i <= (pageCount + (mod > 0 ? 1 : 0)); i++)
            {
                pageIdxList.Add(i);
                PageSize.Add(pageSize);
            }
            var result = new List<CopyResult>();
            // Each page is handed to SaveCopySkuClass with its size and 1-based page number.
            result.AddRange(MultiTaskFactory.GetResult<int, CopyResult>(PageSize, (int pz, int index) => { return SaveCopySkuClass(fromwh, towh, pz, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID()); }, null));
            return result;
        }
        /// <summary>
        /// 保存商品分类
        /// </summary>
        /// <param name="fromwh"></param>
        /// <param name="towh"></param>
        /// <returns></returns>
        private List<CopyResult> SaveCopySkuClass(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Sets the logical login user on this worker before the scopes are opened.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var result = new List<CopyResult>();
            using var fromScope = UnityTool.GetCreateChildContainer(ref fromwh);
            var fromContentContext = fromScope.WorkContext as IWmsWorkContext;
            var fromSkuClassRepository = fromContentContext.Resolve<CrudRepository<sku_class>>();
            var fromUnitOfWork = fromContentContext.Resolve<UnitOfWork<scmwmsContext>>();

            using var toScope = UnityTool.GetCreateChildContainer(ref towh);
            var toContentContext = toScope.WorkContext as IWmsWorkContext;
            var toSkuClassRepository = toContentContext.Resolve<CrudRepository<sku_class>>();
            var toUnitOfWork = toContentContext.Resolve<UnitOfWork<scmwmsContext>>();
            int copyCount = 0;
            try
            {
                //拷贝商品分类
                var searchParameters_CUST = new SearchParameters();
                // Pages are ordered by SKU_CLASS_ID.
                searchParameters_CUST.PageInfo.SortField = "SKU_CLASS_ID";
                searchParameters_CUST.PageInfo.PageSize = PageSize;
                searchParameters_CUST.PageInfo.CurrentPage = PageIndex;
                // carrierData holds sku_class rows read from the source warehouse.
                var carrierData = fromSkuClassRepository.GetByPage(searchParameters_CUST).ToList();
                copyCount = carrierData.Count;
                foreach (var item in carrierData)
                {
                    // Each row is mapped into a new sku_class, auto-filled, and given the target
                    // WH_GID before insert.
                    var entity_Insert = CommonMethod.MapData(item, new sku_class(), null, null, false, false, true, false);
                    AutoFillModelData(entity_Insert);
                    entity_Insert.WH_ID = towh.WH_GID;
                    toSkuClassRepository.Insert(entity_Insert);
                }
                // The whole page of SKU classes is committed at once.
                toUnitOfWork.Commit(true);

                result.Add(new CopyResult
                {
                    TO_TABLE_NAME = nameof(sku_class),
                    COPY_COUNT = copyCount,
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });
            }
            catch (Exception ex)
            {
                // The failure entry uses key BaseInfoService_000155 and counts 0 rows for the
                // page.
                result.Add(new CopyResult
                {
                    TO_TABLE_NAME = nameof(sku_class),
                    COPY_COUNT = 0,
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("BaseInfoService_000155"), ex.Message)
                });
            }
            return result;
        }

        /// <summary>
        /// 清除仓库商品分类
        /// </summary>
        /// <param name="towh"></param>
        /// <returns></returns>
        private string ClearSkuClassData(WHConfigQueryDTO towh)
        {
            // An empty result means the delete and commit both succeeded.
            string result = string.Empty;
            using var toScope = UnityTool.GetCreateChildContainer(ref towh);
            var toContentContext = toScope.WorkContext as IWmsWorkContext;
            var toUnitOfWork = toContentContext.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                // Deletes every SKU_CLASS row in the target database with no WH_ID condition.
                toUnitOfWork.DataContext.Database.ExecuteSqlRaw(" DELETE FROM SKU_CLASS; ");
                toUnitOfWork.Commit(true);
            }
            catch (Exception ex)
            {
                result = string.Format(C.R("BaseInfoService_000156"), ex.Message);
            }
            return result;
        }
        #endregion
        #region 作业单元
        #endregion

        /// <summary>
        /// Splits the customer copy into pages and runs SaveCopyCustomer for each page through
        /// MultiTaskFactory. obj is laid out as source config, target config, total count, then a
        /// fourth value. It returns one CopyResult per page.
        /// </summary>
        private List<CopyResult> CopyCustomer( object obj)
        {

            List<int> pageSizeList = new List<int>();
            List<int> pageIdxList = new List<int>();

            var filter = obj as List<object>;
            var fromwh = filter[0] as WHConfigQueryDTO;
            var towh = filter[1] as WHConfigQueryDTO;
            var totalNumber = Convert.ToInt32(filter[2]);
            // ss is read but not used; only the first three entries drive the copy.
            var ss = filter[3];

            // For example, total 5 with 2 threads gives pageSize 2, wholePage 2, redidue 1, so 3
            // pages of 2, 2 and 1 rows.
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
            // Here GetResult's type arguments are inferred and the trailing argument passed as
            // null elsewhere is left out. The lambda's pageSize parameter shadows the local
            // pageSize.
            copyResult.AddRange(MultiTaskFactory.GetResult(pageSizeList, (pageSize, index) =>
            {
                return SaveCopyCustomer( fromwh, towh, pageSize, pageIdxList[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            }));

            return copyResult;
        }
        /// <summary>
        /// Copies one page of owner accounts and, for just those owners, their alr, type, rp, op
        /// and work settings plus the rp and op child rows, into the target warehouse in one
        /// commit. Each copied row gets the target WH_GID, and one CopyResult for table OWNER is
        /// returned.
        /// </summary>
        private List<CopyResult> SaveCopyOwner(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Sets the caller's user and session before any data access on this worker.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            List<CopyResult> copyResult = new List<CopyResult>();

            //获取接收源container
            var fromscoop = UnityTool.GetCreateChildContainer(ref fromwh);
            var fromworkContext = (IWmsWorkContext)fromscoop.WorkContext;
            // Eight repositories are resolved from the source scope, one for each table read in
            // the try block.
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
            var toworkContext = (IWmsWorkContext)toscoop.WorkContext;
            // The matching eight repositories are resolved from the target scope, and every insert
            // below goes through them.
            var tocrudOwnerRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner>>();
            var tocrudOwnerAlrRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_alr_setting>>();
            var tocrudOwnerTypeRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_type_setting>>();
            var tocrudOwnerRpRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_rp_setting>>();
            var tocrudOwnerRpListRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_rp_setting_list>>();
            var tocrudOwnerOpRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_op_setting>>();
            var tocrudOwnerOpListRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_op_setting_list>>();
            var tocrudOwnerWorkRepository = toworkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.owner_work_setting>>();
            var tountiOfWork = toworkContext.Resolve<UnitOfWork<scmwmsContext>>();

            // totalNumber stays 0 unless the owner page is read. Unlike the other copy methods,
            // the failure result reports whatever value it holds.
            var totalNumber = 0;
            try
            {
                //复制客户账户表头
                var p = new SearchParameters();
                p.PageInfo.SortField = "OWNER_ID";
                p.PageInfo.PageSize = PageSize;
                p.PageInfo.CurrentPage = PageIndex;
                // One page of owners ordered by OWNER_ID, sized and numbered by the caller.
                var skulist = fromcrudOwnerRepository.GetByPage(p).ToList();
                totalNumber = skulist.Count;
                // The IDs of this page's owners scope every settings query below, so each page
                // copies only the settings of its own owners.
                var owner_list = skulist.Select(s => s.OWNER_ID).ToArray();
                foreach (var item in skulist)
                {
                    // An owner with a null or empty SKU_OWNER_ID gets its own OWNER_ID. This is
                    // set on the source object before mapping, so the copied owner carries the
                    // value.
                    if ( string.IsNullOrEmpty(item.SKU_OWNER_ID) )
                    {
                        item.SKU_OWNER_ID = item.OWNER_ID;
                    }
                    var ea = CommonMethod.MapData(item, new owner());
                    AutoFillModelData(ea);
                    ea.WH_ID = towh.WH_GID;
                    tocrudOwnerRepository.Insert(ea);
                }

                //复制客户账户库内效期
                var p1 = new SearchParameters();
                // Settings for this page's accounts are read in one page with no practical row limit.
                p1.PageInfo.PageSize = int.MaxValue;
                // An In condition on OWNER_ID limits the query to the owners of this page.
                p1.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "OWNER_ID",
                    Method = QueryMethod.In,
                    Value = owner_list
                });
                // These alr settings are mapped, auto-filled, and stamped with the target WH_GID
                // before insert.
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
                // Type settings for the same owners, copied the same way.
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
                // The rp settings' ORPS_GUIDs are kept so that their child rows can be selected
                // next.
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
                // The rp child rows are read by ORPS_GUID rather than OWNER_ID, so they depend on
                // the rp settings read just above.
                p4.PageInfo.PageSize = int.MaxValue;
                p4.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "ORPS_GUID",
                    Method = QueryMethod.In,
                    Value = owner_rp_setting_list
                });
                // Each rp child row is copied with the target WH_GID.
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
                // The op settings' OOPS_GUIDs are kept to select their child rows in the next
                // step.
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
                // The op child rows are filtered by the OOPS_GUIDs gathered above, in the same way
                // as the rp children.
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
                // Work settings for the page's owners, read with the same OWNER_ID In filter.
                var skuworklist = fromcrudOwnerWorkRepository.GetByPage(p7).ToList();
                foreach (var item in skuworklist)
                {
                    var ea = CommonMethod.MapData(item, new owner_work_setting());
                    AutoFillModelData(ea);
                    ea.WH_ID = towh.WH_GID;
                    tocrudOwnerWorkRepository.Insert(ea);
                }

                // One commit covers the owners and all seven kinds of settings rows inserted
                // above.
                tountiOfWork.Commit(true);
                // COPY_COUNT counts owner headers only, not settings rows. TO_TABLE_NAME is the
                // literal OWNER, not nameof(owner).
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

                // The failure result keeps totalNumber, which is the number of owners read for
                // this page, or 0 if reading them failed.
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
                // Both scopes are disposed whether or not the copy succeeded.
                fromscoop.Dispose();
                toscoop.Dispose();
            }

            return copyResult;
        }
    }
}
