/*
 * Copies four kinds of warehouse rule configuration (validation OT rules, merge rules, serial
 * rules and inventory count rules) from a source warehouse to a target warehouse, one page of
 * header rows per call. Each method sets the logical login user, opens a child container for the
 * source and, nested inside it, one for the target, then resolves repositories from each. It reads
 * one page of headers from the source, sorted by ID, and inserts a new copy of each into the
 * target, stamped with the target's WH_GID. For rule types with child tables, it then loads every
 * child row belonging to that page's headers and copies them the same way. A single commit on the
 * target unit of work ends the call. The result is a one-entry list holding the table name, the
 * header count, a Y/N flag and any error message.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.AttributeEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.Utils.IoC;
using SCM.Contract.RoleManage.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
	public partial class BaseInfoService
	{
        /// <summary>
        /// Copies one page of validation_ot_rule headers and all their validation_ot_rule_detail
        /// rows into the target warehouse. The caller walks through the source by raising
        /// PageIndex. For example, PageSize 100 with PageIndex 3 copies the 201st to 300th headers
        /// in ID order, plus those headers' details. Any exception thrown inside the try block
        /// becomes an "N" result and does not propagate. Failures while opening the containers or
        /// resolving services happen outside the try, so they escape to the caller.
        /// </summary>
        private List<CopyResult> SaveCopyValidationOtRule(WHConfigQueryDTO fromwh,WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Runs before either container is opened, so the login user and ssid passed in are
            // applied before anything is resolved or inserted.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List <CopyResult> list = new List<CopyResult>();
            // fromwh is passed by ref, so the call may update the DTO. The source container is
            // disposed only after the nested target container, so both stay alive for the whole
            // copy.
            using (var fromContainer = UnityTool.GetCreateChildContainer(ref fromwh))
            {
                var facadehelper1 = fromContainer.WorkContext as IWmsWorkContext;
                var ValidationOtRuleFromRepository = facadehelper1.Resolve<CrudRepository<validation_ot_rule>>();
                var ValidationOtRuleDetailFromRepository = facadehelper1.Resolve<CrudRepository<validation_ot_rule_detail>>();
                // Resolved from the source container but never committed here; reads go through
                // the source repositories only.
                var uowFrom= facadehelper1.Resolve<UnitOfWork<scmwmsContext>>();
                // towh is also passed by ref, so the WH_GID read later for each inserted row is
                // the value after this call.
                using (var childContainer = UnityTool.GetCreateChildContainer(ref towh))
                {
                    var facadehelper = childContainer.WorkContext as IWmsWorkContext;
                    var ValidationOtRuleToRepository = facadehelper.Resolve<CrudRepository<validation_ot_rule>>();
                    var ValidationOtRuleDetailToRepository = facadehelper.Resolve<CrudRepository<validation_ot_rule_detail>>();
                    // Only this target unit of work is committed, so every insert made below is
                    // written in a single commit at the end of the try.
                    var uow = facadehelper.Resolve<UnitOfWork<scmwmsContext>>();
                    // Declared outside the try so the catch block can still report how many
                    // headers were read before the failure.
                    var copyCount = 0;
                    try
                    {
                        SearchParameters searchParameters = new SearchParameters();
                        // Sorting by the primary key gives each page a fixed position. Consecutive
                        // PageIndex calls therefore neither overlap nor skip headers, as long as
                        // the source data does not change between calls.
                        searchParameters.PageInfo.SortField = nameof(validation_ot_rule.VALIDATION_OT_RULE_ID);
                        searchParameters.PageInfo.PageSize = PageSize;
                        searchParameters.PageInfo.CurrentPage = PageIndex;

                        var validationOtRuleList = ValidationOtRuleFromRepository.GetByPage(searchParameters).ToList();
                        // These IDs are captured before any insert. They later limit the detail
                        // query to children of this page's headers only.
                        var validationOtRuleIds= validationOtRuleList.Select(s=>s.VALIDATION_OT_RULE_ID).ToArray();

                        // Counts header rows only; details are not included. It is set as soon as
                        // the page is read, so a failure during insert or commit still reports
                        // this number alongside IS_OK "N".
                        copyCount = validationOtRuleList.Count;
                        foreach (var validationOtRule in validationOtRuleList)
                        {
                            // A fresh validation_ot_rule is passed as the mapping target, so the
                            // object handed to the target repository is not the one loaded through
                            // the source repository.
                            var Validation_ot_rule = validationOtRule.MapData<validation_ot_rule, validation_ot_rule>(
new validation_ot_rule());
                            AutoFillModelData(Validation_ot_rule);
                            // Assigned after AutoFillModelData, so the row ends up with the target
                            // warehouse ID whatever that call sets.
                            Validation_ot_rule.WH_ID = towh.WH_GID;
                            ValidationOtRuleToRepository.Insert(Validation_ot_rule);
                        }


                        // Page size int.MaxValue on page 1 fetches every matching detail in one
                        // query instead of paging the children separately.
                        var validationOtRuleDetailParameters = new SearchParameters()
                        { PageInfo = { PageSize = int.MaxValue, CurrentPage = 1 } };
                        var validationOtRuleItems = validationOtRuleDetailParameters.QueryModel.Items;
                        // InList against the current page's header IDs, so details follow their
                        // headers page by page and are never copied for headers outside this page.
                        validationOtRuleItems.Add(new ConditionItem()
                        { Field = nameof(validation_ot_rule.VALIDATION_OT_RULE_ID), Method = QueryMethod.InList, Value = validationOtRuleIds });

                        var validationOtRuleDetailFromList=ValidationOtRuleDetailFromRepository.GetByPage(validationOtRuleDetailParameters).ToList();
                        foreach (var item in validationOtRuleDetailFromList)
                        {
                            var ValidationOtRuleDetail = item.MapData<validation_ot_rule_detail, validation_ot_rule_detail>(
                                 new validation_ot_rule_detail());
                            AutoFillModelData(ValidationOtRuleDetail);
                            ValidationOtRuleDetail.WH_ID = towh.WH_GID;
                            ValidationOtRuleDetailToRepository.Insert(ValidationOtRuleDetail);
                        }

                        // Reached only if every read and insert above succeeded. Any exception
                        // skips it and goes straight to the "N" result.
                        uow.Commit(true);
                        list.Add(new CopyResult { TO_TABLE_NAME = "VALIDATION_OT_RULE", COPY_COUNT = copyCount, IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        // The message is a localized format string from C.R, filled with the
                        // exception's message.
                        list.Add(new CopyResult { TO_TABLE_NAME = "VALIDATION_OT_RULE", COPY_COUNT = copyCount, IS_OK = "N", ERROR_MSG = string.Format(Quantum.FrameWorkCore.WebUI.C.R("BaseInfoService_000184"), ex.Message) });
                    }
                }
            }
            // Holds exactly one entry when control reaches here, either the success row or the
            // failure row.
            return list;
        }
        /// <summary>
        /// Same page-wise copy as the validation rule method, but merge_rule has two child tables,
        /// merge_rule_detail and merge_rule_filter_detail. Both are copied for the current page's
        /// headers before the single commit. COPY_COUNT still counts only merge_rule headers.
        /// </summary>
        private List<CopyResult> SaveCopyMergeRule(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<CopyResult> list = new List<CopyResult>();
            using (var fromContainer = UnityTool.GetCreateChildContainer(ref fromwh))
            {
                var facadehelper1 = fromContainer.WorkContext as IWmsWorkContext;
                var MergeRuleFromRepository = facadehelper1.Resolve<CrudRepository<merge_rule>>();
                var MergeRuleDetailFromRepository = facadehelper1.Resolve<CrudRepository<merge_rule_detail>>();
                var MergeRuleFilterDetailFromRepository = facadehelper1.Resolve<CrudRepository<merge_rule_filter_detail>>();
                var uowFrom = facadehelper1.Resolve<UnitOfWork<scmwmsContext>>();
                using (var childContainer = UnityTool.GetCreateChildContainer(ref towh))
                {
                    var facadehelper = childContainer.WorkContext as IWmsWorkContext;
                    var MergeRuleToRepository = facadehelper.Resolve<CrudRepository<merge_rule>>();
                    var MergeRuleDetailToRepository = facadehelper.Resolve<CrudRepository<merge_rule_detail>>();
                    var MergeRuleFilterDetailToRepository = facadehelper.Resolve<CrudRepository<merge_rule_filter_detail>>();
                    var uow = facadehelper.Resolve<UnitOfWork<scmwmsContext>>();
                    var copyCount = 0;
                    try
                    {
                        SearchParameters searchParameters = new SearchParameters();
                        searchParameters.PageInfo.SortField = nameof(merge_rule.MERGE_RULE_ID);
                        searchParameters.PageInfo.PageSize = PageSize;
                        searchParameters.PageInfo.CurrentPage = PageIndex;

                        var MergeRuleList = MergeRuleFromRepository.GetByPage(searchParameters).ToList();
                        // Reused by both child queries below, so details and filter details are
                        // selected from the same set of parent IDs.
                        var MergeRuleIds=MergeRuleList.Select(s=>s.MERGE_RULE_ID).ToArray();

                        copyCount = MergeRuleList.Count;
                        foreach (var Merge_rule in MergeRuleList)
                        {
                            var mergeRule = Merge_rule.MapData<merge_rule, merge_rule>(
new merge_rule());
                            AutoFillModelData(mergeRule);
                            // Set after AutoFillModelData, so the target warehouse ID is the final
                            // value on each copied header.
                            mergeRule.WH_ID = towh.WH_GID;
                            MergeRuleToRepository.Insert(mergeRule);
                        }

                        // Loads all details for this page's headers in one query; int.MaxValue
                        // means no second page is ever requested.
                        var MergeRuleDetailParameters = new SearchParameters()
                        { PageInfo = { PageSize = int.MaxValue, CurrentPage = 1 } };
                        var MergeRuleItems = MergeRuleDetailParameters.QueryModel.Items;
                        MergeRuleItems.Add(new ConditionItem()
                        { Field = nameof(merge_rule.MERGE_RULE_ID), Method = QueryMethod.InList, Value = MergeRuleIds });


                        var MergeRuleDetailFromList=MergeRuleDetailFromRepository.GetByPage(MergeRuleDetailParameters).ToList();
                        foreach (var item in MergeRuleDetailFromList)
                        {
                            var MergeRuleDetail = item.MapData<merge_rule_detail, merge_rule_detail>(
                                 new merge_rule_detail());
                            AutoFillModelData(MergeRuleDetail);
                            // Each detail is stamped with the target warehouse, the same as its
                            // header.
                            MergeRuleDetail.WH_ID = towh.WH_GID;
                            MergeRuleDetailToRepository.Insert(MergeRuleDetail);
                        }

                        // A separate query object with the same MERGE_RULE_ID InList condition, so
                        // the filter details match the same parent headers as the details above.
                        var MergeRuleFilterDetailParameters = new SearchParameters()
                        { PageInfo = { PageSize = int.MaxValue, CurrentPage = 1 } };
                        var MergeRuleFilterDetailItems = MergeRuleFilterDetailParameters.QueryModel.Items;
                        MergeRuleFilterDetailItems.Add(new ConditionItem()
                        { Field = nameof(merge_rule.MERGE_RULE_ID), Method = QueryMethod.InList, Value = MergeRuleIds });
                        var MergeRuleFilterDetailFromList=MergeRuleFilterDetailFromRepository.GetByPage(MergeRuleFilterDetailParameters).ToList();
                        foreach (var item in MergeRuleFilterDetailFromList)
                        {
                            var MergeRuleFilterDetail = item.MapData<merge_rule_filter_detail, merge_rule_filter_detail>(
                                 new merge_rule_filter_detail());
                            AutoFillModelData(MergeRuleFilterDetail);
                            // Filter details are given the target warehouse the same way as
                            // headers and details.
                            MergeRuleFilterDetail.WH_ID = towh.WH_GID;
                            MergeRuleFilterDetailToRepository.Insert(MergeRuleFilterDetail);
                        }

                        // The headers and both child tables are written in one commit. A failure
                        // anywhere above leaves this line unreached.
                        uow.Commit(true);
                        list.Add(new CopyResult { TO_TABLE_NAME = "MERGE_RULE", COPY_COUNT = copyCount, IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        // Uses a different localized resource key from the other copy methods,
                        // filled with the exception's message.
                        list.Add(new CopyResult { TO_TABLE_NAME = "MERGE_RULE", COPY_COUNT = copyCount, IS_OK = "N", ERROR_MSG = string.Format(Quantum.FrameWorkCore.WebUI.C.R("BaseInfoService_000185"), ex.Message) });
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Copies one page of serial_rule rows, sorted by SERIAL_RULE_ID, into the target
        /// warehouse. There is no child table, so no ID array is built and no second query runs.
        /// </summary>
        private List<CopyResult> SaveCopySerialRule(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<CopyResult> list = new List<CopyResult>();
            using (var fromContainer = UnityTool.GetCreateChildContainer(ref fromwh))
            {
                var facadehelper1 = fromContainer.WorkContext as IWmsWorkContext;
                var SerialRuleFromRepository = facadehelper1.Resolve<CrudRepository<serial_rule>>();
                var uowFrom = facadehelper1.Resolve<UnitOfWork<scmwmsContext>>();
                using (var childContainer = UnityTool.GetCreateChildContainer(ref towh))
                {
                    var facadehelper = childContainer.WorkContext as IWmsWorkContext;
                    var SerialRuleToRepository = facadehelper.Resolve<CrudRepository<serial_rule>>();
                    var uow = facadehelper.Resolve<UnitOfWork<scmwmsContext>>();
                    var copyCount = 0;
                    try
                    {
                        SearchParameters searchParameters = new SearchParameters();
                        searchParameters.PageInfo.SortField = nameof(serial_rule.SERIAL_RULE_ID);
                        searchParameters.PageInfo.PageSize = PageSize;
                        searchParameters.PageInfo.CurrentPage = PageIndex;

                        var SerialRuleList = SerialRuleFromRepository.GetByPage(searchParameters).ToList();

                        // Equals the number of serial rules read for this page. On success it also
                        // equals the number of rows inserted.
                        copyCount = SerialRuleList.Count;
                        foreach (var Serial_rule in SerialRuleList)
                        {
                            var serialRule = Serial_rule.MapData<serial_rule, serial_rule>(
new serial_rule());
                            AutoFillModelData(serialRule);
                            // Applied after AutoFillModelData so the target warehouse ID is what
                            // gets inserted.
                            serialRule.WH_ID = towh.WH_GID;
                            SerialRuleToRepository.Insert(serialRule);
                        }
                        // The only commit. A failure before this point reports IS_OK "N" with the
                        // count of rows read.
                        uow.Commit(true);
                        list.Add(new CopyResult { TO_TABLE_NAME = "SERIAL_RULE", COPY_COUNT = copyCount, IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        list.Add(new CopyResult { TO_TABLE_NAME = "SERIAL_RULE", COPY_COUNT = copyCount, IS_OK = "N", ERROR_MSG = string.Format(Quantum.FrameWorkCore.WebUI.C.R("BaseInfoService_000186"), ex.Message) });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Copies one page of inv_count_rule headers and all their inv_count_rule_detail rows into
        /// the target warehouse. It follows the same source and target container layout, single
        /// commit and one-entry result as the other copy methods.
        /// </summary>
        private List<CopyResult> SaveCopyInvCountRule(WHConfigQueryDTO fromwh, WHConfigQueryDTO towh, int PageSize, int PageIndex, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<CopyResult> list = new List<CopyResult>();
            using (var fromContainer = UnityTool.GetCreateChildContainer(ref fromwh))
            {
                var facadehelper1 = fromContainer.WorkContext as IWmsWorkContext;
                var InvCountRuleFromRepository = facadehelper1.Resolve<CrudRepository<inv_count_rule>>();
                var InvCountRuleDetailFromRepository = facadehelper1.Resolve<CrudRepository<inv_count_rule_detail>>();
                var uowFrom = facadehelper1.Resolve<UnitOfWork<scmwmsContext>>();
                using (var childContainer = UnityTool.GetCreateChildContainer(ref towh))
                {
                    var facadehelper = childContainer.WorkContext as IWmsWorkContext;
                    var InvCountRuleToRepository = facadehelper.Resolve<CrudRepository<inv_count_rule>>();
                    var InvCountRuleDetailToRepository = facadehelper.Resolve<CrudRepository<inv_count_rule_detail>>();
                    var uow = facadehelper.Resolve<UnitOfWork<scmwmsContext>>();
                    var copyCount = 0;
                    try
                    {
                        SearchParameters searchParameters = new SearchParameters();
                        // Paging is stable because the sort uses INVCOUNT_RULE_ID; the detail
                        // filter below uses the same field.
                        searchParameters.PageInfo.SortField = nameof(inv_count_rule.INVCOUNT_RULE_ID);
                        searchParameters.PageInfo.PageSize = PageSize;
                        searchParameters.PageInfo.CurrentPage = PageIndex;

                        var invCountRuleList = InvCountRuleFromRepository.GetByPage(searchParameters).ToList();
                        // Captured before the insert loop and used only to select this page's
                        // details.
                        var invCountRuleIds = invCountRuleList.Select(s => s.INVCOUNT_RULE_ID).ToArray();

                        copyCount = invCountRuleList.Count;
                        foreach (var Inv_count_rule in invCountRuleList)
                        {
                            var invCountRule = Inv_count_rule.MapData<inv_count_rule, inv_count_rule>(new inv_count_rule());
                            AutoFillModelData(invCountRule);
                            invCountRule.WH_ID = towh.WH_GID;
                            InvCountRuleToRepository.Insert(invCountRule);
                        }

                        // Fetches every detail of the page's headers in a single page, since the
                        // page size is int.MaxValue.
                        var invCountRuleDetailParameters = new SearchParameters()
                        { PageInfo = { PageSize = int.MaxValue, CurrentPage = 1 } };
                        var invCountRuleItems = invCountRuleDetailParameters.QueryModel.Items;
                        invCountRuleItems.Add(new ConditionItem()
                        { Field = nameof(inv_count_rule.INVCOUNT_RULE_ID), Method = QueryMethod.InList, Value = invCountRuleIds });

                        var invCountRuleDetailFromList = InvCountRuleDetailFromRepository.GetByPage(invCountRuleDetailParameters).ToList();
                        foreach (var item in invCountRuleDetailFromList)
                        {
                            var invCountRuleDetail = item.MapData<inv_count_rule_detail, inv_count_rule_detail>(new inv_count_rule_detail());
                            AutoFillModelData(invCountRuleDetail);
                            // Each copied detail is given the target warehouse ID after
                            // AutoFillModelData has run.
                            invCountRuleDetail.WH_ID = towh.WH_GID;
                            InvCountRuleDetailToRepository.Insert(invCountRuleDetail);
                        }
                        // Commits headers and details together through the target unit of work.
                        uow.Commit(true);
                        list.Add(new CopyResult { TO_TABLE_NAME = "INV_COUNT_RULE", COPY_COUNT = copyCount, IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        // Reports the failure with the header count read so far and the localized,
                        // formatted exception message.
                        list.Add(new CopyResult { TO_TABLE_NAME = "INV_COUNT_RULE", COPY_COUNT = copyCount, IS_OK = "N", ERROR_MSG = string.Format(Quantum.FrameWorkCore.WebUI.C.R("BaseInfoService_000187"), ex.Message) });
                    }
                }
            }
            return list;
        }
    }
}
