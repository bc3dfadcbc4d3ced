/*
 * Validates, deletes, previews and runs wave templates. Template edits are checked for
 * non-negative customer and order limits, and for a converge mode when location converge is on.
 * Deleting templates or rotation lines happens inside one database transaction, and each call
 * reports a single SyncResult instead of throwing. The preview resolves the template through
 * WaveTemplateService, finds the matching shipping orders, loads one page of v_shipping_list rows
 * and maps them to WavePreViewDTO with each order's line count. Running waves first checks the
 * configured detail filter fields on every template, then locks each template, delegates to
 * InternalExecWave and passes the new waves' orders to StampWaveOnPicks.
 */
using Microsoft.EntityFrameworkCore;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Quantum.Applications.Tasks;
using Quantum.Framework;
using Quantum.FrameWork.MapperEx;
using Quantum.FrameWork.WebApiEx.Plugs;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Entity.Query;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models.Procedures;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework.Scheduling.Quartz;

using System;

using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;

using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Quantum.FrameWork.WebApiEx.Plugs.Model.Wave;
using NVOCC.ServicesAssembly;
using Quantum.Applications.SendMessage;
using Quantum.Framework.Message.Notity;
using Quantum.FrameWorkCore.BPM;
using MsTransactionScope = System.Transactions.TransactionScope;
using MsTransactionScopeOption = System.Transactions.TransactionScopeOption;
using MsTransactionOption = System.Transactions.TransactionOptions;
using SCM.WMS7.Model.Models.Edit;
using Quantum.FrameWorkCore.BaseClass.Service.Rule.Model;
using SCM.WMS7.Service.Outbound.ExportModels;
using SCM.WMS7.Service.Outbound.ExportModels.Containers.YH;
using SCM.WMS7.Service.Outbound.ExportModels.Container;
using Newtonsoft.Json;
using static SCM.WMS7.Service.FunctionStatusProxyService;
using Quantum.Framework.Scheduling;
using SCM.WMS7.Service.ControlCenter;
using System.ServiceModel.Channels;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 服务：OutboundInfoService
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 检查生成方式
        /// </summary>
        /// <param name="waveDto"></param>
        private void CheckWaveTemplateGenMode(WaveTemplateEditDTO waveDto)
        {
            // Each limit is checked only when it is supplied, and a null value skips the check.
            // Zero passes, so only a negative value such as -1 is rejected. The message is
            // formatted with the template id and the field's name.
            if (waveDto.WAVE_MAX_CUSTOMER_COUNT.HasValue)
            {
                if (waveDto.WAVE_MAX_CUSTOMER_COUNT.Value < (decimal)0)
                {
                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000225"), waveDto.WAVE_TEMPLATE_ID, C.R(nameof(waveDto.WAVE_MAX_CUSTOMER_COUNT))));
                }
            }
            // The order count limit follows the same rule: null skips the check, zero passes and
            // any negative value throws.
            if (waveDto.WAVE_ORDER_MAX_COUNT.HasValue)
            {
                if (waveDto.WAVE_ORDER_MAX_COUNT.Value < (decimal)0)
                {
                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000225"), waveDto.WAVE_TEMPLATE_ID, C.R(nameof(waveDto.WAVE_ORDER_MAX_COUNT))));
                }
            }
        }

        /// <summary>
        /// The converge mode is required only when IS_ASSIGN_LOC_CONVERGE is exactly "Y". Any other
        /// value, including null or a lowercase "y", skips the check.
        /// </summary>
        private void CheckLocConverge(WaveTemplateEditDTO waveDto)
        {
            if (waveDto.IS_ASSIGN_LOC_CONVERGE == "Y" && string.IsNullOrEmpty(waveDto.ASSIGN_LOC_CONVERGE_MODE))
            {
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000226"), C.R(nameof(waveDto.ASSIGN_LOC_CONVERGE_MODE))));
            }
        }

        /// <summary>
        ///  删除波次模板
        /// </summary>
        /// <param name="wavetemplateids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteWaveTemplate(List<string> wavetemplateids)
        {
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            var returnmsg = new List<SyncResult>();
            var unitOk = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            // The status of the wave template sorting function is read once, before the loop.
            // While it is locked, any id in its DataIDList makes the throw below abort the whole
            // batch, ids already processed included.
            var scService = unity.Resolve<IFunctionStatusProxyService>().GetFunctionStatus(FunctionStatusId.WaveTemplateSotting);
            // Rollback runs on any exception raised in the loop or in either commit, and the catch
            // turns it into a result instead of rethrowing.
            using (var transaction = unitOk.DataContext.Database.BeginTransaction())
            {
                try
                {

                    for (int i = 0; i < wavetemplateids.Count; i++)
                    {
                        var id = wavetemplateids[i].ToString();
                        if (scService.IsLocked && scService.DataIDList.Contains(id))
                        {
                            throw new BusinessException(string.Format(C.R("OutboundInfoService_000227"), id, scService.LockedDateTime));
                        }
                        string column = "WAVE_TEMPLATE_ID"; ;
                        // For each id the order filters, SKU filters and rotation rows are deleted
                        // first, and the WAVE_TEMPLATE row goes last. All of them are keyed on
                        // WAVE_TEMPLATE_ID.
                        Common.CommonMethod.ExecuteDeleteSqlCommand(unitOk, "WAVE_TEMPLATE_ORDER_FILTER", column, id);
                        Common.CommonMethod.ExecuteDeleteSqlCommand(unitOk, "WAVE_TEMPLATE_SKU_FILTER", column, id);
                        Common.CommonMethod.ExecuteDeleteSqlCommand(unitOk, "WAVE_TEMPLATE_ROTATION", column, id);
                        Common.CommonMethod.ExecuteDeleteSqlCommand(unitOk, "WAVE_TEMPLATE", column, id);
                    }
                    // The unit of work is committed first, then the database transaction.
                    unitOk.Commit(true);
                    transaction.Commit();
                    // Success yields one result whose DATA_ID joins all ids with ";". For example,
                    // ["T1","T2"] gives "T1;T2", and WH_ID and DATA_LINE_ID stay empty.
                    returnmsg.Add(new SyncResult() { WH_ID = "", DATA_ID = string.Join(";", wavetemplateids), DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = "" });

                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    // Failure also yields exactly one result for the whole batch, with the
                    // exception message after a colon. Callers must check IS_OK because nothing is
                    // thrown.
                    returnmsg.Add(new SyncResult() { WH_ID = "", DATA_ID = string.Join(";", wavetemplateids), DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000081") + ":" + ex.Message });
                }
            }
            return returnmsg;
        }

        /// <summary>
        ///  删除波次模板排序
        /// </summary>
        /// <param name="wavetemplateid"></param>
        /// <param name="lineids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteWaveSort(string wavetemplateid, string lineids)
        {
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            var returnmsg = new List<SyncResult>();
            var unitOk = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            var linelist = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            using (var transaction = unitOk.DataContext.Database.BeginTransaction())
            {
                try
                {
                    for (int i = 0; i < linelist.Count; i++)
                    {
                        List<string> column = new List<string> { "WAVE_TEMPLATE_ID", "LINE_ID" }; ;
                        List<string> value = new List<string> { wavetemplateid, linelist[i].ToString() };
                        // Each rotation row is matched on both WAVE_TEMPLATE_ID and LINE_ID, so
                        // only lines of this template are removed.
                        Common.CommonMethod.ExecuteDeleteSqlCommand(unitOk, "WAVE_TEMPLATE_ROTATION", column, value);
                    }
                    unitOk.Commit(true);
                    transaction.Commit();
                    // The result carries only the template id, not the deleted line ids.
                    returnmsg.Add(new SyncResult() { WH_ID = "", DATA_ID = wavetemplateid, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = "" });

                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    returnmsg.Add(new SyncResult() { WH_ID = "", DATA_ID = wavetemplateid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000081") + ":" + ex.Message });
                }
            }
            return returnmsg;
        }

        /// <summary>
        /// 波次预览
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <param name="wavetemplateid"></param>
        /// <returns></returns>
        public List<WavePreViewDTO> PreViewWave(SearchParameters seachParameters, string wavetemplateid)
        {
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            var returnmsg = new List<SyncResult>();
            var repository = unity.Resolve<CrudRepository<v_shipping_list>>();
            var unitOk = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            var outFunc = unity.Resolve<OutboundFunction>();
            try
            {
                //校验波次筛选条件中的字段是否合法
                this.CheckOrderDetailFilterFields(unity, wavetemplateid);
                var preViewResult = new List<WavePreViewDTO>();
                WaveTemplateService template = new WaveTemplateService(unity);
                // Init loads the template by id, and the activity check runs before any search or
                // any read of template.Order.
                template.Init(wavetemplateid);
                template.CheckWaveTemplateIsActive();
                // Two search paths follow. If the template's Order part has a non-empty
                // ROW_VERSION, the template searches itself and paging happens in memory here.
                // Otherwise GetWaveSerachRes returns the matches, and paging and sorting are left
                // to the repository query.
                if (template.Order != null && (!string.IsNullOrEmpty(template.Order.ROW_VERSION)))
                {
                    List<SCM.WMS7.DTO.Other.WaveRenturn> renResult = template.SearchWaveRenturn(wavetemplateid, seachParameters.QueryModel.Items);
                    if (renResult.Count == 0)
                    {
                        return preViewResult;
                    }
                    // Paging is done by hand over the full match list. With CurrentPage 3 and
                    // PageSize 20, Skip(40).Take(20) takes entries 40 to 59, and only those order
                    // ids are loaded from v_shipping_list.
                    var orderIds = renResult.Skip((seachParameters.PageInfo.CurrentPage - 1) * seachParameters.PageInfo.PageSize).Take(seachParameters.PageInfo.PageSize).Select(n => n.SHIPPING_ORDER_ID).ToArray();
                    var renModelList = repository.GetByQuery(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);;
                   
                    // The New builder walks renResult, so the page keeps the template's search
                    // order rather than the database's order.
                    BuildWavePreviewResultNew(preViewResult, renResult, renModelList);
                    // The total is taken from the full match list because the repository only
                    // loaded one page.
                    seachParameters.PageInfo.IsGetTotalCount = true;
                    seachParameters.PageInfo.TotalCount = renResult.Count;
                }
                else
                {
                    string orderByField = string.Empty;
                    var renResult = outFunc.GetWaveSerachRes(unity, wavetemplateid, null, ref orderByField);
                    if (renResult.Count == 0)
                    {
                        return preViewResult;
                    }
                    // This restricts the caller's query to the matched order ids with an IN
                    // condition, and it changes the caller's SearchParameters object.
                    seachParameters.QueryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.In, Value = renResult.Select(s => s.SHIPPING_ORDER_ID).ToArray() });
                    if (!string.IsNullOrEmpty(orderByField))
                    {
                        // The regex strips table or alias prefixes, so "a.PRIORITY,
                        // b.x.CREATE_DATE" becomes "PRIORITY, CREATE_DATE".
                        string addSorterField = Regex.Replace(orderByField, "(?:[a-zA-Z_]+\\.)+", "");
                        if (string.IsNullOrEmpty(seachParameters.PageInfo.SortField))
                        {
                            // With no sort from the caller, the template order alone is used and
                            // the separate direction is cleared.
                            seachParameters.PageInfo.SortField = addSorterField;
                            seachParameters.PageInfo.SortDirection = "";
                        }
                        else
                        {
                            // The template order comes first and the caller's field and direction
                            // follow. For example, template "PRIORITY" with caller "CREATE_DATE"
                            // and "desc" gives "PRIORITY,CREATE_DATE desc".
                            seachParameters.PageInfo.SortField = $"{addSorterField},{seachParameters.PageInfo.SortField} {seachParameters.PageInfo.SortDirection}";
                        }
                    }

                    // GetByPage applies the added IN condition, the combined sort and the caller's
                    // page info.
                    var renModelList = repository.GetByPage(seachParameters, "", false).ToList();
                    BuildWavePreviewResult(preViewResult, renResult, renModelList);
                }

                return preViewResult;
            }
            catch (Exception e)
            {
                // Every failure, including a BusinessException from the checks, is rethrown as a
                // new BusinessException whose text is the prefix followed by the original message.
                throw new BusinessException(string.Format(C.R("VAS_000274") + "：{0}", e.Message));
            }
        }

        /// <summary>
        /// This walks the loaded page rows, so the output follows the repository sort. LINE_COUNT
        /// is copied from the matching search result, or keeps its mapped value when no result
        /// matches.
        /// </summary>
        private static void BuildWavePreviewResult(List<WavePreViewDTO> renList, List<WaveRenturn> waveResult, List<v_shipping_list> renModelList)
        {
            foreach (var temp in renModelList)
            {
                WavePreViewDTO waveModel = Common.CommonMethod.MapData<v_shipping_list, WavePreViewDTO>(temp, new WavePreViewDTO());
                var lineCount = waveResult.FirstOrDefault(f => f.SHIPPING_ORDER_ID == waveModel.SHIPPING_ORDER_ID);
                if (lineCount != null)
                {
                    waveModel.LINE_COUNT = lineCount.LINE_COUNT;
                }
                renList.Add(waveModel);
            }
        }

        /// <summary>
        /// This walks the search results instead, so the output keeps their order. A result with no
        /// loaded row is skipped.
        /// </summary>
        private static void BuildWavePreviewResultNew(List<WavePreViewDTO> renList, List<WaveRenturn> waveResult, List<v_shipping_list> renModelList)
        {
            
            foreach (var item in waveResult)
            {
                var temp = renModelList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID); 
                if (temp != null)
                {
                    WavePreViewDTO waveModel = Common.CommonMethod.MapData<v_shipping_list, WavePreViewDTO>(temp, new WavePreViewDTO());
                    waveModel.LINE_COUNT = item.LINE_COUNT;
                    renList.Add(waveModel);
                }
            }
        }

        public void UpdateShippingOrderScanDate(List<string> orderIds)
        {
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();

            var unitOk = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var shippingUdfRepository = unity.Resolve<CrudRepository<Model.Models.shipping_udf>>();
            // An empty order list is rejected before any query. Ids with no shipping_udf row are
            // ignored without error.
            if (orderIds.IsEmpty())
            {
                throw new BusinessException(C.R("订单参数不能为空空"));
            }
            var dataItem = shippingUdfRepository.GetByIDs(s => s.SHIPPING_ORDER_ID,orderIds,false).ToList();
            if (!dataItem.IsEmpty())
            {
                foreach (var model in dataItem)
                {
                    // SO_UDF33 stores the current local time as text from DateTime.ToString(), so
                    // its format follows the current culture.
                    model.SO_UDF33 = DateTime.Now.ToString();
                    shippingUdfRepository.Update(model);
                }
                // The commit runs only when at least one row was found.
                unitOk.Commit(true);
            }

        }

        /// <summary>
        /// 检查订单波次设置中的字段是否合法
        /// </summary>
        /// <param name="orderFilters"></param>
        private void CheckOrderFilterFields(List<wave_template_order_filter> orderFilters)
        {
            // Column metadata comes from the properties of ShippingOrderEditDTO. Filters using
            // sdiff, ediff, plus, reduce or infewminute must target a DateTime or DateTime?
            // property.
            List<PropertyInfo> columns = DDLHelper.GetDtoColumns("ShippingOrderEditDTO");
            var dateOperators = orderFilters.Where(w => new string[] { "sdiff", "ediff", "plus", "reduce", "infewminute" }.Contains(w.OPERATOR)).Select(s => s.WAVE_FILTER_FIELD).ToList();
            if (dateOperators.Any())
            {
                // Only properties whose names appear in the filter list are tested, so a field
                // with no matching property passes. All on an empty set is true.
                if (!columns.Where(w => dateOperators.Contains(w.Name)).All(a => a.PropertyType == typeof(DateTime) || a.PropertyType == typeof(DateTime?)))
                {
                    throw new BusinessException(C.R("几天前，几天后，日期+，日期-，几分钟内对应的字段类型必须是日期类型"));
                }
            }
        }

        /// <summary>
        /// 检查波次明细筛选条件中的字段是否合法
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="wavetemplateid"></param>
        /// <param name="skuFilter"></param>
        private void CheckOrderDetailFilterFields(IWmsWorkContext unity,string wavetemplateid, List<wave_template_sku_filter> skuFilter = null)
        {
            // The setting holds a comma-separated list of field names that a template's SKU
            // filters must all include. A null, empty or whitespace value turns the check off.
            string filterFieldString = Common.Cache.CacheSysSetting.GetSettingValue(unity, "SYS-Garbetro-10010");
            if (!string.IsNullOrWhiteSpace(filterFieldString))
            {
                // Entries are neither trimmed nor filtered, so "A, B" lists " B" with its leading
                // space.
                var filterFields = filterFieldString.Split(',').ToList();
                CrudRepositoryBase repository = unity.Resolve<CrudRepositoryBase>();
                // With no filters passed in, the template's saved SKU filter rows are queried,
                // already limited to the listed fields. Filters that are passed in are narrowed
                // the same way in memory.
                if (skuFilter == null)
                {
                    skuFilter =repository.GetByQuery<wave_template_sku_filter>(n=>n.WAVE_TEMPLATE_ID == wavetemplateid && filterFields.Contains(n.WAVE_FILTER_FIELD));
                }
                else
                {
                    skuFilter = skuFilter.Where(n=>filterFields.Contains(n.WAVE_FILTER_FIELD)).ToList();
                }
                // A listed field with no matching filter row fails the check. The message names
                // the missing fields.
                if (filterFields.Except(skuFilter.Select(n => n.WAVE_FILTER_FIELD)).Any())
                {
                    var selectFieldes = skuFilter.Select(n => n.WAVE_FILTER_FIELD).ToList();
                    var except = filterFields.Except(selectFieldes).ToList();
                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000228"), string.Join(", ", except.Select(n=>C.R(n)))));
                }

            }
        }
        /// <summary>
        /// 执行预览的波次
        /// </summary>
        /// <param name="waveTemplateIds"></param>
        public List<SyncResult> ExecWave(string waveTemplateIds, WHConfigQueryDTO wh = null, List<string> shippingorderids = null)
        {
            var results = new List<SyncResult>();
            // wh is passed by ref, so the value the container call leaves in it is the one
            // InternalExecWave receives.
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);

            //校验波次筛选条件中的字段是否合法
            var wavetemplateids = waveTemplateIds.Split(',');
            // Every template is validated before any lock is taken, so one failing template throws
            // and no template runs.
            foreach (var wavetemplateid in wavetemplateids)
            {
                CheckOrderDetailFilterFields(unity, wavetemplateid, null);
            }

            // The warehouse GID read here scopes the lock.
            var wh1 = CommonMethod.GetWh(unity);
            // The using block disposes the lock manager whether the method returns or throws.
            using (var lock_ = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateWaveByTemplate"))
            {
                lock_.SetWhId(wh1.WH_GID);
                lock_.SetExpireTime(600000);
                foreach (var wavetemplateid in wavetemplateids)
                {
                    // Init and Lock are called once per template id on the same manager, so all
                    // templates are locked before InternalExecWave runs.
                    lock_.Init(wavetemplateid, otherInfoStr: $"WaveTemplate:{wavetemplateid}");
                    lock_.Lock();
                }
                // InternalExecWave receives the original comma-separated string, not the split
                // array.
                results.AddRange(InternalExecWave(waveTemplateIds,wh, shippingorderids));
                // The picks the run's allocation made belong to the new waves' orders: they carry the wave.
                var newWaveIds = results.Where(n => n.IS_OK == "Y" && !string.IsNullOrEmpty(n.NEW_ID)).Select(n => n.NEW_ID).Distinct().ToList();
                // The wave_detail rows of the new waves supply the deduplicated shipping order
                // ids. When no result succeeded, the list is empty.
                StampWaveOnPicks(unity, unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<wave_detail>(n => newWaveIds.Contains(n.WAVE_ID))
                    .Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList());
                return results;
            }
        }
    }
}
