/*
 * Copies warehouse rule setup (putaway, rotation, preallocate and allocate rules) one page at a
 * time from the database behind fromwh to the database behind towh. Each method sets the logical
 * login user, then opens a child container scope for each warehouse and resolves repositories from
 * both. It reads a page of header rows sorted by their rule id and inserts a mapped copy of each,
 * stamped with towh.WH_GID. It then loads every detail row linked to that page's ids, copies those
 * the same way, and commits the target unit of work once. Each method returns a one-element
 * CopyResult list, and both scopes are disposed in its finally block.
 */
using Quantum.Applications.Common;
using Quantum.Extensions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BasicModels;
using Quantum.FrameWorkCore.BaseClass.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Core;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.Logging;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.ConvertValue;
using SCM.Contract.HubCore;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WCSInterface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 复制数据

        /// <summary>
        /// Copies one page of putaway rules, their details and their parameter details. Any
        /// exception inside the try block is caught and reported as a CopyResult with IS_OK "N", so
        /// the caller always receives a list rather than an exception from that part.
        /// </summary>
        private List<CopyResult> SaveCopyPutawayRule(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            //造用户信息
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<CopyResult> res = new List<CopyResult>();
            //造旧库的WorkContext
            IWorkContextScope fromScope = UnityTool.GetCreateChildContainer(ref fromwh);
            IWmsWorkContext wmwWorkContext = fromScope.WorkContext as IWmsWorkContext;
            CrudRepository<putaway_rule> repooutaway_rule = wmwWorkContext.Resolve<CrudRepository<putaway_rule>>();
            CrudRepository<putaway_rule_detail> repoouawirule_detail = wmwWorkContext.Resolve<CrudRepository<putaway_rule_detail>>();
            CrudRepository<putaway_rule_paras_detail> repoputawayrule_paras_detail = wmwWorkContext.Resolve<CrudRepository<putaway_rule_paras_detail>>();
            UnitOfWork<scmwmsContext> unitOwWork = wmwWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
            //造新库的WorkContext
            IWorkContextScope toScope = UnityTool.GetCreateChildContainer(ref towh);
            IWmsWorkContext wmwWorkContext_NEW = toScope.WorkContext as IWmsWorkContext;
            CrudRepository<putaway_rule> repopuaway_rule_NEW = wmwWorkContext_NEW.Resolve<CrudRepository<putaway_rule>>();
            CrudRepository<putaway_rule_detail> repopuaway_rule_detail_NEW = wmwWorkContext_NEW.Resolve<CrudRepository<putaway_rule_detail>>();
            CrudRepository<putaway_rule_paras_detail> repoputawayrule_paras_detail_NEW = wmwWorkContext_NEW.Resolve<CrudRepository<putaway_rule_paras_detail>>();
            UnitOfWork<scmwmsContext> unitOwWork_NEW = wmwWorkContext_NEW.Resolve<UnitOfWork<scmwmsContext>>();
            // _count is declared outside the try so the catch can report how many header rows were
            // read. It stays 0 if the failure happens before the page is loaded.
            int _count = 0;
            try
            {
                var query = new SearchParameters();
                // Sorting on the rule id gives a fixed order, so a caller that steps PageIndex
                // with the same PageSize gets separate slices. For example, PageSize 100 with
                // PageIndex 3 takes rows 201 to 300 in id order.
                query.PageInfo.SortField = "PUTAWAY_RULE_ID";
                query.PageInfo.PageSize = PageSize;
                query.PageInfo.CurrentPage = PageIndex;
                var _source = repooutaway_rule.GetByPage(query).ToList();
                // The detail and parameter queries below use only the ids of this page. As a
                // result, only rows that belong to the copied headers are carried over.
                string[] _p_ids = _source.Select(s => s.PUTAWAY_RULE_ID).ToArray();
                _count = _source.Count;
                foreach (var _item in _source)
                {
                    // Each source row is mapped onto a new entity instead of being inserted
                    // itself. This keeps the source context's entities separate from the target
                    // repository.
                    var _tar_item = CommonMethod.MapData<putaway_rule, putaway_rule>(_item, new putaway_rule());
                    // AutoFillModelData runs on the fresh copy before WH_ID is set. The target
                    // warehouse id assigned next is therefore the value inserted, whatever the
                    // fill or the mapped source left there.
                    AutoFillModelData(_tar_item);
                    _tar_item.WH_ID = towh.WH_GID;
                    repopuaway_rule_NEW.Insert(_tar_item);
                }
                // Details are not paged. Page 1 with a page size of int.MaxValue fetches, in one
                // query, every detail row whose PUTAWAY_RULE_ID is in _p_ids. For example, 3
                // headers with 4 details each produce 12 detail copies.
                var _queryDetail = new SearchParameters { PageInfo = { SortField = "PUTAWAY_RULE_ID", PageSize = int.MaxValue, CurrentPage = 1 } };
                _queryDetail.QueryModel.Items.Add(new ConditionItem { Field = "PUTAWAY_RULE_ID", Method = QueryMethod.In, Value = _p_ids });
                var pudetails = repoouawirule_detail.GetByPage(_queryDetail).ToList();
                foreach (var pd in pudetails)
                {
                    var _tar_pd = CommonMethod.MapData<putaway_rule_detail, putaway_rule_detail>(pd, new putaway_rule_detail());
                    AutoFillModelData(_tar_pd);
                    _tar_pd.WH_ID = towh.WH_GID;
                    repopuaway_rule_detail_NEW.Insert(_tar_pd);
                }

                // Parameter details are also keyed by PUTAWAY_RULE_ID. They go through the same
                // map, fill and WH_ID re-stamp as the details.
                var _queryPara = new SearchParameters { PageInfo = { SortField = "PUTAWAY_RULE_ID", PageSize = int.MaxValue, CurrentPage = 1 } };
                _queryPara.QueryModel.Items.Add(new ConditionItem { Field = "PUTAWAY_RULE_ID", Method = QueryMethod.In, Value = _p_ids });
                var _sources = repoputawayrule_paras_detail.GetByPage(_queryPara).ToList();
                foreach (var _s in _sources)
                {
                    var _tar_item = CommonMethod.MapData<putaway_rule_paras_detail, putaway_rule_paras_detail>(_s, new putaway_rule_paras_detail());
                    AutoFillModelData(_tar_item);
                    _tar_item.WH_ID = towh.WH_GID;
                    repoputawayrule_paras_detail_NEW.Insert(_tar_item);
                }
                // A single commit on the target unit of work covers this page's headers, details
                // and parameter details. An exception in any earlier step jumps to the catch, so
                // this method never reaches the commit after a failed insert or query.
                unitOwWork_NEW.Commit(true);
                // COPY_COUNT counts header rows only. The detail and parameter rows copied with
                // them are not included.
                res.Add(new CopyResult { TO_TABLE_NAME = "PUTAWAY_RULE", COPY_COUNT = _count, IS_OK = "Y", ERROR_MSG = "" });
            }
            catch (Exception ex)
            {
                // On failure the error text combines a key specific to this table with ex.Message.
                // Each of the four methods uses its own key, numbered 000180 to 000183.
                res.Add(new CopyResult { TO_TABLE_NAME = "PUTAWAY_RULE", COPY_COUNT = _count, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000180"), ex.Message) });
            }
            finally
            {
                // Both scopes are disposed on success and on failure, after the commit or the
                // caught exception.
                fromScope.Dispose();
                toScope.Dispose();
            }

            return res;
        }

        /// <summary>
        /// Follows the putaway copy for rotation rules, but with two tables: a page of
        /// rotation_rule headers and the rotation_rule_detail rows that reference them.
        /// </summary>
        private List<CopyResult> SaveCopyRotationRule(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            //造用户信息
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<CopyResult> res = new List<CopyResult>();
            //造旧库的WorkContext
            IWorkContextScope fromScope = UnityTool.GetCreateChildContainer(ref fromwh);
            IWmsWorkContext wmwWorkContext = fromScope.WorkContext as IWmsWorkContext;
            CrudRepository<rotation_rule> reporotation_rule = wmwWorkContext.Resolve<CrudRepository<rotation_rule>>();
            CrudRepository<rotation_rule_detail> reporotationrule_detail = wmwWorkContext.Resolve<CrudRepository<rotation_rule_detail>>();

            UnitOfWork<scmwmsContext> unitOwWork = wmwWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
            //造新库的WorkContext
            IWorkContextScope toScope = UnityTool.GetCreateChildContainer(ref towh);
            IWmsWorkContext wmwWorkContext_NEW = toScope.WorkContext as IWmsWorkContext;
            CrudRepository<rotation_rule> reporotation_rule_NEW = wmwWorkContext_NEW.Resolve<CrudRepository<rotation_rule>>();
            CrudRepository<rotation_rule_detail> reporotationrule_detail_NEW = wmwWorkContext_NEW.Resolve<CrudRepository<rotation_rule_detail>>();

            UnitOfWork<scmwmsContext> unitOwWork_NEW = wmwWorkContext_NEW.Resolve<UnitOfWork<scmwmsContext>>();
            int _count = 0;
            try
            {
                var query = new SearchParameters();
                // PageSize and PageIndex page only the headers here as well. Callers move through
                // the source table by raising PageIndex.
                query.PageInfo.SortField = "ROTATION_RULE_ID";
                query.PageInfo.PageSize = PageSize;
                query.PageInfo.CurrentPage = PageIndex;
                var _source = reporotation_rule.GetByPage(query).ToList();
                // These ids restrict the detail query, so details of headers on other pages are
                // left for the calls that copy those pages.
                string[] _p_ids = _source.Select(s => s.ROTATION_RULE_ID).ToArray();
                _count = _source.Count;
                foreach (var _item in _source)
                {
                    var _tar_item = CommonMethod.MapData<rotation_rule, rotation_rule>(_item, new rotation_rule());
                    AutoFillModelData(_tar_item);
                    // WH_ID is overwritten after the fill, so the copied rule is assigned to the
                    // target warehouse.
                    _tar_item.WH_ID = towh.WH_GID;
                    reporotation_rule_NEW.Insert(_tar_item);
                }
                // The unbounded page size pulls all details for the page's ROTATION_RULE_ID values
                // in one read.
                var _queryDetail = new SearchParameters { PageInfo = { SortField = "ROTATION_RULE_ID", PageSize = int.MaxValue, CurrentPage = 1 } };
                _queryDetail.QueryModel.Items.Add(new ConditionItem { Field = "ROTATION_RULE_ID", Method = QueryMethod.In, Value = _p_ids });
                var pudetails = reporotationrule_detail.GetByPage(_queryDetail).ToList();
                foreach (var pd in pudetails)
                {
                    var _tar_pd = CommonMethod.MapData<rotation_rule_detail, rotation_rule_detail>(pd, new rotation_rule_detail());
                    AutoFillModelData(_tar_pd);
                    // Details are re-stamped with the target warehouse id in the same way as their
                    // headers.
                    _tar_pd.WH_ID = towh.WH_GID;
                    reporotationrule_detail_NEW.Insert(_tar_pd);
                }
                // Headers and details of this page are committed together in one call.
                unitOwWork_NEW.Commit(true);
                // The reported count is the number of rotation_rule headers on the page, not the
                // number of detail rows.
                res.Add(new CopyResult { TO_TABLE_NAME = "ROTATION_RULE", COPY_COUNT = _count, IS_OK = "Y", ERROR_MSG = "" });
            }
            catch (Exception ex)
            {
                // The failure row keeps _count, which shows how many headers had been read before
                // the error (0 if the read itself failed).
                res.Add(new CopyResult { TO_TABLE_NAME = "ROTATION_RULE", COPY_COUNT = _count, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000181"), ex.Message) });
            }
            finally
            {
                // Disposal happens in finally, so the child containers are released even when the
                // copy fails.
                fromScope.Dispose();
                toScope.Dispose();
            }

            return res;
        }

        /// <summary>
        /// Copies one page of preallocate rules and their preallocate_rule_detail rows from fromwh
        /// to towh. It uses the same scope, paging, mapping and single-commit steps as the rotation
        /// copy.
        /// </summary>
        private List<CopyResult> SaveCopyPreallocateRule(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            //造用户信息
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<CopyResult> res = new List<CopyResult>();
            //造旧库的WorkContext
            IWorkContextScope fromScope = UnityTool.GetCreateChildContainer(ref fromwh);
            IWmsWorkContext wmwWorkContext = fromScope.WorkContext as IWmsWorkContext;
            CrudRepository<preallocate_rule> reporeprepreallocate_rule = wmwWorkContext.Resolve<CrudRepository<preallocate_rule>>();
            CrudRepository<preallocate_rule_detail> repoallocate_rule_detail = wmwWorkContext.Resolve<CrudRepository<preallocate_rule_detail>>();
            UnitOfWork<scmwmsContext> unitOwWork = wmwWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
            //造新库的WorkContext
            IWorkContextScope toScope = UnityTool.GetCreateChildContainer(ref towh);
            IWmsWorkContext wmwWorkContext_NEW = toScope.WorkContext as IWmsWorkContext;
            CrudRepository<preallocate_rule> repreallocate_rule_NEW = wmwWorkContext_NEW.Resolve<CrudRepository<preallocate_rule>>();
            CrudRepository<preallocate_rule_detail> repopreallocate_rule_detail_NEW = wmwWorkContext_NEW.Resolve<CrudRepository<preallocate_rule_detail>>();
            UnitOfWork<scmwmsContext> unitOwWork_NEW = wmwWorkContext_NEW.Resolve<UnitOfWork<scmwmsContext>>();
            int _count = 0;
            try
            {
                var query = new SearchParameters();
                // The header page is ordered by PREALLOCATE_RULE_ID, so repeated calls with
                // increasing PageIndex walk the source table in id order.
                query.PageInfo.SortField = "PREALLOCATE_RULE_ID";
                query.PageInfo.PageSize = PageSize;
                query.PageInfo.CurrentPage = PageIndex;
                var _source = reporeprepreallocate_rule.GetByPage(query).ToList();
                // The page's ids feed the In filter on the detail table. With an empty page,
                // _count is 0.
                string[] _p_ids = _source.Select(s => s.PREALLOCATE_RULE_ID).ToArray();
                _count = _source.Count;
                foreach (var _item in _source)
                {
                    var _tar_item = CommonMethod.MapData<preallocate_rule, preallocate_rule>(_item, new preallocate_rule());
                    AutoFillModelData(_tar_item);
                    // The target warehouse id is applied after AutoFillModelData so the fill
                    // cannot leave a different WH_ID on the copy.
                    _tar_item.WH_ID = towh.WH_GID;
                    repreallocate_rule_NEW.Insert(_tar_item);
                }
                // Every detail of the page's headers is read at once; only the headers are paged.
                var _queryDetail = new SearchParameters { PageInfo = { SortField = "PREALLOCATE_RULE_ID", PageSize = int.MaxValue, CurrentPage = 1 } };
                _queryDetail.QueryModel.Items.Add(new ConditionItem { Field = "PREALLOCATE_RULE_ID", Method = QueryMethod.In, Value = _p_ids });
                var pudetails = repoallocate_rule_detail.GetByPage(_queryDetail).ToList();
                foreach (var pd in pudetails)
                {
                    var _tar_pd = CommonMethod.MapData<preallocate_rule_detail, preallocate_rule_detail>(pd, new preallocate_rule_detail());
                    AutoFillModelData(_tar_pd);
                    // Each detail copy gets the same target WH_ID as the header it belongs to.
                    _tar_pd.WH_ID = towh.WH_GID;
                    repopreallocate_rule_detail_NEW.Insert(_tar_pd);
                }

                // One commit makes the page's headers and details visible in the target warehouse
                // together.
                unitOwWork_NEW.Commit(true);
                res.Add(new CopyResult { TO_TABLE_NAME = "PREALLOCATE_RULE", COPY_COUNT = _count, IS_OK = "Y", ERROR_MSG = "" });
            }
            catch (Exception ex)
            {
                // The failure row names PREALLOCATE_RULE and carries the text built from this
                // method's key and the exception message.
                res.Add(new CopyResult { TO_TABLE_NAME = "PREALLOCATE_RULE", COPY_COUNT = _count, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000182"), ex.Message) });
            }
            finally
            {
                fromScope.Dispose();
                toScope.Dispose();
            }

            return res;
        }

        /// <summary>
        /// Copies one page of allocate rules and their allocate_rule_detail rows. Like the other
        /// methods, it returns one CopyResult for ALLOCATE_RULE and disposes both scopes before
        /// returning.
        /// </summary>
        private List<CopyResult> SaveCopyAllocateRule(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            //造用户信息
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<CopyResult> res = new List<CopyResult>();

            //造旧库的WorkContext
            IWorkContextScope fromScope = UnityTool.GetCreateChildContainer(ref fromwh);
            IWmsWorkContext wmwWorkContext = fromScope.WorkContext as IWmsWorkContext;
            CrudRepository<allocate_rule> repoallocate_rule = wmwWorkContext.Resolve<CrudRepository<allocate_rule>>();
            CrudRepository<allocate_rule_detail> repoallocate_rule_detail = wmwWorkContext.Resolve<CrudRepository<allocate_rule_detail>>();

            UnitOfWork<scmwmsContext> unitOwWork = wmwWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
            //造新库的WorkContext
            IWorkContextScope toScope = UnityTool.GetCreateChildContainer(ref towh);
            IWmsWorkContext wmwWorkContext_NEW = toScope.WorkContext as IWmsWorkContext;
            CrudRepository<allocate_rule> repoallocate_rule_NEW = wmwWorkContext_NEW.Resolve<CrudRepository<allocate_rule>>();
            CrudRepository<allocate_rule_detail> repoallocate_rule_detail_NEW = wmwWorkContext_NEW.Resolve<CrudRepository<allocate_rule_detail>>();

            UnitOfWork<scmwmsContext> unitOwWork_NEW = wmwWorkContext_NEW.Resolve<UnitOfWork<scmwmsContext>>();
            int _count = 0;
            try
            {
                var query = new SearchParameters();
                // Paging uses ALLOCATE_RULE_ID order, so equal PageSize values with consecutive
                // PageIndex values give adjacent slices of the source rules.
                query.PageInfo.SortField = "ALLOCATE_RULE_ID";
                query.PageInfo.PageSize = PageSize;
                query.PageInfo.CurrentPage = PageIndex;
                var _source = repoallocate_rule.GetByPage(query).ToList();
                // These ids decide which allocate_rule_detail rows are copied in this call.
                string[] _p_ids = _source.Select(s => s.ALLOCATE_RULE_ID).ToArray();
                _count = _source.Count;
                foreach (var _item in _source)
                {
                    var _tar_item = CommonMethod.MapData<allocate_rule, allocate_rule>(_item, new allocate_rule());
                    AutoFillModelData(_tar_item);
                    // The copy is assigned to towh.WH_GID after the fill, so it belongs to the
                    // target warehouse.
                    _tar_item.WH_ID = towh.WH_GID;
                    repoallocate_rule_NEW.Insert(_tar_item);
                }
                // The detail query is not paged: it returns every allocate_rule_detail row for the
                // listed ids.
                var _queryDetail = new SearchParameters { PageInfo = { SortField = "ALLOCATE_RULE_ID", PageSize = int.MaxValue, CurrentPage = 1 } };
                _queryDetail.QueryModel.Items.Add(new ConditionItem { Field = "ALLOCATE_RULE_ID", Method = QueryMethod.In, Value = _p_ids });
                var pudetails = repoallocate_rule_detail.GetByPage(_queryDetail).ToList();
                foreach (var pd in pudetails)
                {
                    var _tar_pd = CommonMethod.MapData<allocate_rule_detail, allocate_rule_detail>(pd, new allocate_rule_detail());
                    AutoFillModelData(_tar_pd);
                    // Detail copies are re-stamped with the target warehouse id, matching their
                    // headers.
                    _tar_pd.WH_ID = towh.WH_GID;
                    repoallocate_rule_detail_NEW.Insert(_tar_pd);
                }
                // Headers and details of the page are committed to the target in one call.
                unitOwWork_NEW.Commit(true);
                // COPY_COUNT is the header count for this page, for example 50 when a full page of
                // 50 allocate rules was read.
                res.Add(new CopyResult { TO_TABLE_NAME = "ALLOCATE_RULE", COPY_COUNT = _count, IS_OK = "Y", ERROR_MSG = "" });
            }
            catch (Exception ex)
            {
                // The failure text uses this method's own key together with the exception message.
                res.Add(new CopyResult { TO_TABLE_NAME = "ALLOCATE_RULE", COPY_COUNT = _count, IS_OK = "N", ERROR_MSG = string.Format(C.R("BaseInfoService_000183"), ex.Message) });
            }
            finally
            {
                // Both child scopes are released here whether or not the commit succeeded.
                fromScope.Dispose();
                toScope.Dispose();
            }

            return res;
        }
        #endregion
    }
}
