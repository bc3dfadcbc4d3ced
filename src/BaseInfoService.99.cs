/*
 * Copies warehouse master data (pack rules with their detail rows, units of measure, and lot
 * templates with their detail rows) from a source warehouse database into a target one, one page
 * at a time, and can empty those tables in the target beforehand. Each copy method opens a
 * work-context scope for the source and a nested scope for the target. It reads one sorted page
 * from the source, clones each row with WH_ID set to the target warehouse, inserts the clones, and
 * commits once on the target. It reports the outcome as a single CopyResult and does not throw.
 * The clear methods delete whole tables with raw SQL and return an empty string on success or a
 * formatted error message.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebAppFx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.Common.ExportTool;
using SCM.Common.ExcelTool.Render;
using SCM.Common.ExportTool.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Products;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models.Views;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Customs;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework;
using SCM.WMS7.Model.Models.Entity;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Views;
using SCM.WMS7.DTO.Products.Receiving;
using Microsoft.Extensions.Configuration;
using SCM.Common.ContextCache;
using AutoMapper;
using SCM.Common.ReportTool;
using Panda.DynamicWebApi.Attributes;
using static SCM.WMS7.Service.Tools.ActionTool;
using SCM.Contract.Configration;
using Microsoft.EntityFrameworkCore;
using EFEx = Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息Service
    /// </summary>
    public partial class BaseInfoService : BaseService, IService.IBaseInfoService, IService.IInternalBaseInfoService
    {
        #region 拷贝包规定

        /// <summary>
        /// Copies one page of pack headers, and every detail row belonging to those headers, into
        /// the target warehouse. The caller chooses PageSize and PageIndex, so a full copy takes
        /// repeated calls with increasing PageIndex. The returned list always holds exactly one
        /// entry, for success or for failure.
        /// </summary>
        private List<CopyResult> SaveCopyPack(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize,
            int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // The login user and session id come in as parameters and are set before any scope is
            // opened or any row is filled.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<CopyResult> result = new List<CopyResult>();
            // 打开 仓库 事务+容器
            using (IWorkContextScope workContextScopefrom = UnityTool.GetCreateChildContainer(ref fromwh))
            {
                // Each scope supplies its own context, so repositories resolved from fromContext
                // read the source warehouse and those from toContext write the target.
                var fromContext = workContextScopefrom.WorkContext as IWmsWorkContext;
                var fromRepo = fromContext.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<pack>>();
                var fromRepodetail = fromContext.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<pack_detail>>();
                var uof = fromContext.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();

                // The target scope is nested inside the source scope, so both stay open while rows
                // move from one to the other.
                using (IWorkContextScope workContextScopeto = UnityTool.GetCreateChildContainer(ref towh))
                {
                    var toContext = workContextScopeto.WorkContext as IWmsWorkContext;
                    var toRepo = toContext.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<pack>>();
                    var toRepodetail = toContext.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<pack_detail>>();
                    var touof = toContext.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();

                    // Declared outside the try so the catch can report how many headers had been
                    // read before the failure.
                    int copyCount = 0;
                    try
                    {
                        // Sorting on PACK_ID keeps page boundaries stable between calls, so
                        // consecutive PageIndex values do not overlap or skip headers.
                        SearchParameters sc = new SearchParameters();
                        sc.PageInfo.SortField = "PACK_ID";
                        sc.PageInfo.PageSize = PageSize;
                        sc.PageInfo.CurrentPage = PageIndex;
                        var remains = fromRepo.GetByPage(sc).ToList();
                        // These header ids limit the detail query below to rows of this page only.
                        // For example, a page with 100 headers gives 100 ids, and only the details
                        // of those 100 packs are read.
                        var rid = remains.Select(s => s.PACK_ID).ToArray();
                        // Counts headers only. Detail rows copied below are not included, so a
                        // page of 100 packs reports 100 however many detail rows they have.
                        copyCount = remains.Count;
                        foreach (var rs in remains)
                        {
                            // Each row is mapped into a fresh entity rather than reused, so the
                            // insert goes through the target context and not the source one.
                            var p = CommonMethod.MapData<pack, pack>(rs, new pack());
                            AutoFillModelData(p);
                            // The row is retargeted to the destination warehouse. Every other
                            // mapped field, including PACK_ID, keeps its source value, which is
                            // why the detail rows' PACK_ID still matches their copied headers.
                            p.WH_ID = towh.WH_GID;
                            toRepo.Insert(p);
                        }

                        SearchParameters sc2 = new SearchParameters();
                        // All detail rows for this page's headers are read as one page with no
                        // practical row limit.
                        sc2.PageInfo.PageSize = int.MaxValue;
                        sc2.QueryModel.Items.Add(new ConditionItem
                        { Field = "PACK_ID", Method = QueryMethod.In, Value = rid });
                        // An empty id array leaves the In condition with no values; on an empty
                        // page nothing is inserted and the count stays 0.
                        var remainsdetail = fromRepodetail.GetByPage(sc2).ToList();

                        foreach (var rs in remainsdetail)
                        {
                            // Details get the same treatment as headers: fresh entity, filled,
                            // WH_ID switched to the target.
                            var p = CommonMethod.MapData<pack_detail, pack_detail>(rs, new pack_detail());
                            AutoFillModelData(p);
                            p.WH_ID = towh.WH_GID;
                            toRepodetail.Insert(p);
                        }
                        // 事务提交
                        touof.Commit();
                        // Success is recorded only after Commit returns, so IS_OK "Y" means the
                        // header and detail inserts were committed together.
                        result.Add(new CopyResult { TO_TABLE_NAME = "PACK", COPY_COUNT = copyCount, IS_OK = "Y", ERROR_MSG = "" });

                    }
                    catch (Exception ex)
                    {
                        // Any failure in reading, mapping, inserting or committing lands here.
                        // Commit is then not reached, and the message comes from the resource
                        // string formatted with the exception text.
                        result.Add(new CopyResult
                        {
                            TO_TABLE_NAME = "PACK",
                            COPY_COUNT = copyCount,
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("BaseInfoService_000157"), ex.Message)
                        });
                    }
                }
            }

            // With both scopes disposed, the single result entry is returned to the caller.
            return result;
        }

        /// <summary>
        /// 删除包规定数据
        /// </summary>
        /// <param name="towh"></param>
        /// <returns></returns>
        string ClearPackData(WHConfigQueryDTO towh)
        {
            // An empty string means success. Otherwise it holds the formatted error, so callers
            // test for emptiness rather than catching an exception.
            string result = string.Empty;
            // Only the target warehouse's context is opened; the delete removes every pack row
            // there, not just rows of one WH_ID.
            using (IWorkContextScope workContextScopeto = UnityTool.GetCreateChildContainer(ref towh))
            {
                EFEx.UnitOfWork<scmwmsContext> uow = WorkContextExtensions.Resolve<EFEx.UnitOfWork<scmwmsContext>>(workContextScopeto);
                try
                {
                    // Detail rows are deleted before their headers, so no detail row is left
                    // pointing at a removed PACK header.
                    uow.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PACK_DETAIL; ");
                    uow.DataContext.Database.ExecuteSqlRaw(" DELETE FROM PACK; ");

                    // ExecuteSqlRaw runs each statement immediately; Commit follows both deletes.
                    uow.Commit();
                }
                catch (Exception ex)
                {
                    // A failure in either delete or in Commit is returned as text and not
                    // rethrown.
                    result = string.Format(C.R("BaseInfoService_000158"), ex.Message);
                }
            }

            return result;
        }
        #endregion
        #region 拷贝UOM
            #region 打开线程
            #endregion

        /// <summary>
        /// Copies one page of unit-of-measure rows into the target warehouse. It follows the same
        /// scope, clone and commit steps as the pack copy but has no detail table.
        /// </summary>
        private List<CopyResult> SaveCopyUom(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize,
            int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<CopyResult> result = new List<CopyResult>();
            // 打开 仓库 事务+容器
            using (IWorkContextScope workContextScopefrom = UnityTool.GetCreateChildContainer(ref fromwh))
            {
                var fromContext = workContextScopefrom.WorkContext as IWmsWorkContext;
                var fromRepo = fromContext.Resolve<CrudRepository<uom>>();
                var uof = fromContext.Resolve<EFEx.UnitOfWork<scmwmsContext>>();

                using (IWorkContextScope workContextScopeto = UnityTool.GetCreateChildContainer(ref towh))
                {
                    var toContext = workContextScopeto.WorkContext as IWmsWorkContext;
                    var toRepo = toContext.Resolve<CrudRepository<uom>>();
                    var touof = toContext.Resolve<EFEx.UnitOfWork<scmwmsContext>>();

                    // Kept outside the try so a failure after the read still reports how many UOM
                    // rows were fetched.
                    int copyCount = 0;
                    try
                    {
                        SearchParameters sc = new SearchParameters();
                        sc.PageInfo.SortField = "UOM_ID";
                        sc.PageInfo.PageSize = PageSize;
                        sc.PageInfo.CurrentPage = PageIndex;
                        // Sorted on UOM_ID so that successive PageIndex calls walk the table
                        // without overlap.
                        var remains = fromRepo.GetByPage(sc).ToList();
                        copyCount = remains.Count;
                        foreach (var rs in remains)
                        {
                            var p = CommonMethod.MapData<uom, uom>(rs, new uom());
                            AutoFillModelData(p);
                            // Only WH_ID changes; UOM_ID and the other mapped fields keep their
                            // source values.
                            p.WH_ID = towh.WH_GID;
                            toRepo.Insert(p);
                        }
                        // All inserts of this page are committed in one call; on an exception none
                        // of them reach this line.
                        touof.Commit();
                        result.Add(new CopyResult { TO_TABLE_NAME = "UOM", COPY_COUNT = copyCount, IS_OK = "Y", ERROR_MSG = "" });

                    }
                    catch (Exception ex)
                    {
                        // Failures are reported under table name UOM with the count read so far,
                        // using a separate resource message.
                        result.Add(new CopyResult
                        {
                            TO_TABLE_NAME = "UOM",
                            COPY_COUNT = copyCount,
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("BaseInfoService_000159"), ex.Message)
                        });
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// 删除uom数据
        /// </summary>
        /// <param name="towh"></param>
        /// <returns></returns>
        string ClearUomData(WHConfigQueryDTO towh)
        {
            // An empty string signals success; otherwise this holds the formatted error.
            string result = string.Empty;
            using (IWorkContextScope workContextScopeto = UnityTool.GetCreateChildContainer(ref towh))
            {
                EFEx.UnitOfWork<scmwmsContext> uow = WorkContextExtensions.Resolve<EFEx.UnitOfWork<scmwmsContext>>(workContextScopeto);
                try
                {
                    // Removes every UOM row in the target database in one statement.
                    uow.DataContext.Database.ExecuteSqlRaw(" DELETE FROM UOM; ");

                    uow.Commit();
                }
                catch (Exception ex)
                {
                    // Errors from the delete or the commit are turned into the returned message.
                    result = string.Format(C.R("BaseInfoService_000160"), ex.Message);
                }
            }

            return result;
        }
        #endregion
        #region 拷贝批次模板
            #region 打开线程
            #endregion

        /// <summary>
        /// Copies one page of lot templates and all their detail rows into the target warehouse,
        /// the same way SaveCopyPack handles pack headers and details.
        /// </summary>
        private List<CopyResult> SaveCopyLotTemplate(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize,
            int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<CopyResult> result = new List<CopyResult>();
            // 打开 仓库 事务+容器
            using (IWorkContextScope workContextScopefrom = UnityTool.GetCreateChildContainer(ref fromwh))
            {
                // 源
                var fromContext = workContextScopefrom.WorkContext as IWmsWorkContext;
                var fromRepo = fromContext.Resolve<CrudRepository<lot_template>>();
                var fromRepodetail = fromContext.Resolve<CrudRepository<lot_template_detail>>();
                var fromuof = fromContext.Resolve<EFEx.UnitOfWork<scmwmsContext>>();

                using (IWorkContextScope workContextScopeto = UnityTool.GetCreateChildContainer(ref towh))
                {
                    // 目标
                    var toContext = workContextScopeto.WorkContext as IWmsWorkContext;
                    var toRepo = toContext.Resolve<CrudRepository<lot_template>>();
                    var toRepoDetail = toContext.Resolve<CrudRepository<lot_template_detail>>();
                    var touof = toContext.Resolve<EFEx.UnitOfWork<scmwmsContext>>();

                    // Counts templates only, not their detail rows, and stays 0 if the page read
                    // itself fails.
                    int copyCount = 0;
                    try
                    {
                        SearchParameters sc = new SearchParameters();
                        sc.PageInfo.SortField = "LOT_TEMPLATE_ID";
                        sc.PageInfo.PageSize = PageSize;
                        sc.PageInfo.CurrentPage = PageIndex;
                        // Sorted on LOT_TEMPLATE_ID so each call gets a distinct, stable slice of
                        // templates.
                        var remains = fromRepo.GetByPage(sc).ToList();
                        // The ids of this page's templates filter the detail query below.
                        var rid = remains.Select(s => s.LOT_TEMPLATE_ID).ToArray();
                        copyCount = remains.Count;
                        foreach (var rs in remains)
                        {
                            var p = CommonMethod.MapData<lot_template, lot_template>(rs, new lot_template());
                            AutoFillModelData(p);
                            p.WH_ID = towh.WH_GID;
                            toRepo.Insert(p);
                        }

                        SearchParameters sc2 = new SearchParameters();
                        // Details for this page's templates are read as one page with no
                        // practical row limit.
                        sc2.PageInfo.PageSize = int.MaxValue;
                        sc2.QueryModel.Items.Add(new ConditionItem
                        { Field = "LOT_TEMPLATE_ID", Method = QueryMethod.In, Value = rid });
                        // Only details whose LOT_TEMPLATE_ID is among this page's templates are
                        // fetched.
                        var remainsdetail = fromRepodetail.GetByPage(sc2).ToList();

                        foreach (var rs in remainsdetail)
                        {
                            var p = CommonMethod.MapData<lot_template_detail, lot_template_detail>(rs, new lot_template_detail());
                            AutoFillModelData(p);
                            // Details are moved to the target warehouse as well, keeping their
                            // LOT_TEMPLATE_ID link to the copied templates.
                            p.WH_ID = towh.WH_GID;
                            toRepoDetail.Insert(p);
                        }
                        // 事务提交
                        touof.Commit();
                        // Reported as LOT_TEMPLATE only after templates and details are committed
                        // together.
                        result.Add(new CopyResult { TO_TABLE_NAME = "LOT_TEMPLATE", COPY_COUNT = copyCount, IS_OK = "Y", ERROR_MSG = "" });

                    }
                    catch (Exception ex)
                    {
                        // On any failure a single "N" entry is returned with the resource message
                        // and the exception text.
                        result.Add(new CopyResult
                        {
                            TO_TABLE_NAME = "LOT_TEMPLATE",
                            COPY_COUNT = copyCount,
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("BaseInfoService_000161"), ex.Message)
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 删除批次模板数据
        /// </summary>
        /// <param name="towh"></param>
        /// <returns></returns>
        string ClearLotTemplateData(WHConfigQueryDTO towh)
        {
            // An empty string means both deletes and the commit succeeded.
            string result = string.Empty;
            using (IWorkContextScope workContextScopeto = UnityTool.GetCreateChildContainer(ref towh))
            {
                var toContext = workContextScopeto.WorkContext as IWmsWorkContext;
                // Here the unit of work is resolved through the work context rather than straight
                // from the scope, but it comes from the same target scope.
                EFEx.UnitOfWork<scmwmsContext> uow = toContext.Resolve<EFEx.UnitOfWork<scmwmsContext>>();
                try
                {
                    // Template details are removed first, then the templates themselves, so no
                    // detail row is left without its template.
                    uow.DataContext.Database.ExecuteSqlRaw(" DELETE FROM LOT_TEMPLATE_DETAIL; ");
                    uow.DataContext.Database.ExecuteSqlRaw(" DELETE FROM LOT_TEMPLATE; ");

                    uow.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception is converted into the returned message instead of propagating.
                    result = string.Format(C.R("BaseInfoService_000162"), ex.Message);
                }
            }

            return result;
        }
        #endregion
        #region 拷贝批次属性代码
            #region 打开线程
            #endregion
        #endregion
    }
}
