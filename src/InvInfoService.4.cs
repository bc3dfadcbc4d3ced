/*
 * Saves a replenishment template and its four sets of filter rows (shipping order, SKU, location
 * and lot attribute) in one unit of work, either updating an existing template or inserting a new
 * one. SaveReplenishmentTemplate first fills default flags, clears the settings that do not apply
 * to the chosen replenishment mode, and then runs the private Check helpers, each of which throws
 * BusinessException on invalid input. Each filter set arrives as a JSON array of
 * ConstraintSetValue and becomes rows numbered from 1 under the template id. All staged changes
 * are written by one Commit at the end, and any failure is rethrown as a BusinessException with a
 * localized prefix.
 */
using Autofac;
using Autofac.Core;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.LangPack;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using System.Linq;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Criteria;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryDto;
using SCM.WMS7.DTO.Show;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using SCM.WMS7.Service.WapiController.PDA.SupportMethod;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.ConstantEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Distributed.Appliction.Integration.Services;
using Quantum.FrameWorkConfiguration.QuantumConfigManage.FrameworkConfig;
using SCM.WMS7.UIDTO.Show;
using SCM.WMS7.Service.WapiController.PDA.Inventory;
using SCM.WMS7.Service.SupportMethod;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {



        /// <summary>
        /// Returns the template id taken from RepDto on both the insert and the update path, so the
        /// caller must set REPLENISHMENT_TEMPLATE_ID before calling; it is both the lookup key and
        /// the foreign key of every filter row. Each filter string is optional: null or empty
        /// leaves that filter set untouched on update and writes none on insert.
        /// </summary>
        public string SaveReplenishmentTemplate(ReplenishmentTemplateEditDTO RepDto, string skufilterstr, string locfilterstr, string orderfilterstr,string lotfilterstr)
        {
            var user = UserContext.GetLoginUser();
            CacheManager Cache = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();

            // Each row written below gets WH_ID from this warehouse's WH_GID, or an empty string
            // when the session has no warehouse.
            var warehouse = CommonHelper.GetWarehouseFromSession();//获得仓库信息
            List<SyncResult> list = new List<SyncResult>();

            // Repositories and the unit of work are resolved from the container on each call
            // rather than injected.
            var workContext = UnityTool.GetUnityContainer(); //获取 IOC容器

            #region 仓储
            var replenishment_templateRepository = workContext.Resolve<CrudRepository<replenishment_template>>();//补货模板表
            var replenishment_sku_filterRepository = workContext.Resolve<CrudRepository<replenishment_sku_filter>>();
            var replenishment_location_filterRepository = workContext.Resolve<CrudRepository<replenishment_location_filter>>();
            var replenishment_order_filterRepository = workContext.Resolve<CrudRepository<replenishment_order_filter>>();
            // The lot filter repository is the non-generic base type, which is why its delete
            // below goes through the generic BatchDelete instead of Delete.
            var replenishment_lot_filterRepository = workContext.Resolve<CrudRepositoryBase>();
            // The filter rows are staged straight on this unit of work's DataContext, and the
            // final Commit on it writes them.
            var _uw = workContext.Resolve<UnitOfWork<scmwmsContext>>();//事务

            var _nextNumService = workContext.Resolve<NextNumGenService>();
            #endregion
            // Automatic change detection is turned off for this context. Entities passed to
            // AddRange are still marked Added directly, so the staged filter rows are saved
            // without a scan for each call.
            _uw.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
                // Missing yes/no flags default to "N", so a template saved with IS_ACTIVE left
                // empty is stored as inactive.
                RepDto.IS_ACTIVE = string.IsNullOrEmpty(RepDto.IS_ACTIVE) ? "N" : RepDto.IS_ACTIVE;
                RepDto.IS_DELETE_HISTORY_TASK = string.IsNullOrEmpty(RepDto.IS_DELETE_HISTORY_TASK) ? "N" : RepDto.IS_DELETE_HISTORY_TASK;
                RepDto.IS_ORDER_REP_DEFAULT = string.IsNullOrEmpty(RepDto.IS_ORDER_REP_DEFAULT) ? "N" : RepDto.IS_ORDER_REP_DEFAULT;
                // The mix flags default to an empty string rather than "N", and in manual mode
                // they are forced to empty just below.
                RepDto.IS_MIXLOT = string.IsNullOrEmpty(RepDto.IS_MIXLOT) ? "" : RepDto.IS_MIXLOT;
                RepDto.IS_MIXSKU = string.IsNullOrEmpty(RepDto.IS_MIXSKU) ? "" : RepDto.IS_MIXSKU; 

                // Manual mode discards every location, zone and area selection setting. Any other
                // mode instead discards the FROM_INV source filters. This clearing must run before
                // the checks, because the checks read the cleared values.
                if (RepDto.REPLENISHMENT_MODE == ReplenishmentMode.Manual)
                {
                    RepDto.LOC = null;
                    RepDto.LOC_GROUP = null;
                    RepDto.LOC_USAGE_SC = null;
                    RepDto.LOC_ABC_SC = null;
                    RepDto.LPN_TYPE_SC = null;
                    RepDto.LOC_HANDLING_SC = null;
                    RepDto.IS_MIXSKU = "";
                    RepDto.IS_MIXLOT = "";
                    RepDto.ZONE_INCLUDES = null;
                    RepDto.ZONE_EXCLUDES = null;
                    RepDto.AREA_INCLUDES = null;
                    RepDto.AREA_EXCLUDES = null;
                }
                else
                {
                    // Because the load ratio is nulled here for non-manual modes, CheckFroceRep
                    // will always reject IS_FORCE_REP = "Y" outside manual mode.
                    RepDto.FROM_INV_VENDOR_ID_INCLUDES = null;
                    RepDto.FROM_INV_AREA_ID_INCLUDES = null;
                    RepDto.FROM_INV_ZONE_ID_INCLUDES = null;
                    RepDto.FROM_INV_LPN_FULL_LOADRATIO = null;
                }
                // The checks run in this order, and the first failure aborts the save. Because
                // they sit inside the try block, their BusinessException is caught below and
                // rethrown wrapped with the save error prefix.
                CheckRepType(RepDto);
                CheckToLocUsage(RepDto);
                CheckFroceRep(RepDto);
                CheckFromInvLpnFullLoadratio(RepDto);

                // A null result selects the insert path below. CheckEditSetting receives the
                // template as loaded, possibly null, before any DTO values are mapped onto it.
                replenishment_template template = replenishment_templateRepository.GetByID(RepDto.REPLENISHMENT_TEMPLATE_ID);
                //一些校验
                CheckEditSetting(RepDto, template, replenishment_lot_filterRepository);
                  
                // Update path: the DTO is mapped onto the tracked entity, so fields absent from
                // the DTO keep their stored values.
                if (null != template)
                {
                    WmsAutoMapper.Mapper.Map(RepDto, template);
                    // The template goes through AutoFillModelData and CommonMethod.ConvertNULL
                    // before it is saved, as every filter row in this method does.
                    AutoFillModelData(template);
                    CommonMethod.ConvertNULL(template);
                    replenishment_templateRepository.Update(template);

                    #region 回写策略
                    // A filter set is replaced only when its string is non-empty. For example,
                    // "[]" deletes the existing order filters and adds none, while an empty string
                    // keeps them unchanged.
                    if (!string.IsNullOrEmpty(orderfilterstr))
                    {
                        // Old rows are removed by template id before new rows with LINE_ID
                        // starting again at 1 are staged, so an update never mixes old and new
                        // line numbers.
                        replenishment_order_filterRepository.Delete(d => d.REPLENISHMENT_TEMPLATE_ID == RepDto.REPLENISHMENT_TEMPLATE_ID);
                        // Each ConstraintSetValue maps op to OPERATOR, filedValue to the filter
                        // field, group, logic and val to the matching columns. Malformed JSON
                        // throws here and ends in the wrapped BusinessException.
                        var applytask = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderfilterstr);
                        if (applytask != null && applytask.Count > 0)
                        {
                            List<replenishment_order_filter> list2 = new List<replenishment_order_filter>();
                            var CurrentLine_Default = 1m;
                            foreach (var item in applytask)
                            {
                                replenishment_order_filter model = new replenishment_order_filter()
                                {
                                    WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                                    REPLENISHMENT_TEMPLATE_ID = RepDto.REPLENISHMENT_TEMPLATE_ID,
                                    LINE_ID = CurrentLine_Default,
                                    OPERATOR = item.op,
                                    REPLENISHMENT_FILTER_TABLE = "SHIPPING_ORDER",
                                    REPLENISHMENT_FILTER_FIELD = item.filedValue,
                                    REPLENISHMENT_GROUP = item.group,
                                    REPLENISHMENT_LOGIC = item.logic,
                                    REPLENISHMENT_FILTER_VALUE = item.val,
                                };
                                AutoFillModelData(model);
                                CommonMethod.ConvertNULL(model);
                                list2.Add(model);
                                CurrentLine_Default++;//行号加1
                            }
                            // AddRange only stages the rows on the context. Nothing is written
                            // until Commit.
                            _uw.DataContext.replenishment_order_filter.AddRange(list2);
                        }
                    }
                    #endregion 
                    #region 回写SKU策略
                    // The SKU filter set follows the same replace rule as the order filters, but
                    // its table name is looked up for each field rather than fixed.
                    if (!string.IsNullOrEmpty(skufilterstr))
                    {
                        replenishment_sku_filterRepository.Delete(d => d.REPLENISHMENT_TEMPLATE_ID == RepDto.REPLENISHMENT_TEMPLATE_ID);
                        var applytask = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(skufilterstr);
                        if (applytask != null && applytask.Count > 0)
                        {
                            List<replenishment_sku_filter> list2 = new List<replenishment_sku_filter>();
                            var CurrentLine_Default = 1m;
                            foreach (var item in applytask)
                            {
                                // REPLENISHMENT_FILTER_TABLE comes from
                                // CommonMethod.GetDBTableName for each item's field against the
                                // list from DDLHelper.GetFromSkuTable, so constraints in one set
                                // may point at different tables.
                                replenishment_sku_filter model = new replenishment_sku_filter()
                                {
                                    WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                                    REPLENISHMENT_TEMPLATE_ID = RepDto.REPLENISHMENT_TEMPLATE_ID,
                                    LINE_ID = CurrentLine_Default,
                                    OPERATOR = item.op,
                                    REPLENISHMENT_FILTER_TABLE = CommonMethod.GetDBTableName(item.filedValue, DDLHelper.GetFromSkuTable()),
                                    REPLENISHMENT_FILTER_FIELD = item.filedValue,
                                    REPLENISHMENT_GROUP = item.group,
                                    REPLENISHMENT_LOGIC = item.logic,
                                    REPLENISHMENT_FILTER_VALUE = item.val,
                                };
                                AutoFillModelData(model);
                                CommonMethod.ConvertNULL(model);
                                list2.Add(model);
                                CurrentLine_Default++;//行号加1
                            }
                            _uw.DataContext.replenishment_sku_filter.AddRange(list2);
                        }
                    }
                    #endregion 
                    #region 回写库位策略
                    // The location filter set is replaced the same way and always stores the table
                    // name "LOCATION".
                    if (!string.IsNullOrEmpty(locfilterstr))
                    {
                        replenishment_location_filterRepository.Delete(d => d.REPLENISHMENT_TEMPLATE_ID == RepDto.REPLENISHMENT_TEMPLATE_ID);
                        var applytask = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(locfilterstr);
                        if (applytask != null && applytask.Count > 0)
                        {
                            List<replenishment_location_filter> list2 = new List<replenishment_location_filter>();
                            var CurrentLine_Default = 1m;
                            foreach (var item in applytask)
                            {
                                replenishment_location_filter model = new replenishment_location_filter()
                                {
                                    WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                                    REPLENISHMENT_TEMPLATE_ID = RepDto.REPLENISHMENT_TEMPLATE_ID,
                                    LINE_ID = CurrentLine_Default,
                                    OPERATOR = item.op,
                                    REPLENISHMENT_FILTER_TABLE = "LOCATION",
                                    REPLENISHMENT_FILTER_FIELD = item.filedValue,
                                    REPLENISHMENT_GROUP = item.group,
                                    REPLENISHMENT_LOGIC = item.logic,
                                    REPLENISHMENT_FILTER_VALUE = item.val,
                                };
                                AutoFillModelData(model);
                                CommonMethod.ConvertNULL(model);
                                list2.Add(model);
                                CurrentLine_Default++;//行号加1
                            }
                            _uw.DataContext.replenishment_location_filter.AddRange(list2);
                        }
                    }
                    #endregion
                    #region 回写批次属性策略
                    // The lot attribute filter set is replaced the same way and always stores the
                    // table name "LOT_ATTRIBUTE".
                    if (!string.IsNullOrEmpty(lotfilterstr))
                    {
                        // Deletion goes through BatchDelete with an explicit entity type, because
                        // this repository is not typed to replenishment_lot_filter.
                        replenishment_lot_filterRepository.BatchDelete<replenishment_lot_filter>(d => d.REPLENISHMENT_TEMPLATE_ID == RepDto.REPLENISHMENT_TEMPLATE_ID);
                        var applytask = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(lotfilterstr);
                        if (applytask != null && applytask.Count > 0)
                        {
                            List<replenishment_lot_filter> list2 = new List<replenishment_lot_filter>();
                            var CurrentLine_Default = 1m;
                            foreach (var item in applytask)
                            {
                                replenishment_lot_filter model = new replenishment_lot_filter()
                                {
                                    WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                                    REPLENISHMENT_TEMPLATE_ID = RepDto.REPLENISHMENT_TEMPLATE_ID,
                                    LINE_ID = CurrentLine_Default,
                                    OPERATOR = item.op,
                                    REPLENISHMENT_FILTER_TABLE = "LOT_ATTRIBUTE",
                                    REPLENISHMENT_FILTER_FIELD = item.filedValue,
                                    REPLENISHMENT_GROUP = item.group,
                                    REPLENISHMENT_LOGIC = item.logic,
                                    REPLENISHMENT_FILTER_VALUE = item.val,
                                };
                                AutoFillModelData(model);
                                CommonMethod.ConvertNULL(model);
                                list2.Add(model);
                                CurrentLine_Default++;//行号加1
                            }
                            // All four filter blocks stage their rows independently. One set can
                            // be replaced while the others keep their stored rows.
                            _uw.DataContext.replenishment_lot_filter.AddRange(list2);
                        }
                    }
                    #endregion
                }
                else
                {
                    // Insert path: a new entity is built from the DTO, so its key is the DTO's
                    // REPLENISHMENT_TEMPLATE_ID, the same value the filter rows below reference.
                    replenishment_template InvRep = WmsAutoMapper.Mapper.Map<ReplenishmentTemplateEditDTO, replenishment_template>(RepDto);
                    AutoFillModelData(InvRep);
                    CommonMethod.ConvertNULL(InvRep);
                    // WH_ID is set after AutoFillModelData and ConvertNULL, so the session
                    // warehouse value is the one stored.
                    InvRep.WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty;
                    // On this path no existing filter rows are deleted. Each non-empty filter
                    // string only adds new rows.
                    replenishment_templateRepository.Insert(InvRep);

                    #region 插入策略数据
                    // Order filters for a new template: same mapping and numbering as on the
                    // update path, with the fixed table "SHIPPING_ORDER".
                    if (!string.IsNullOrEmpty(orderfilterstr))
                    {
                        var applytask = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderfilterstr);
                        if (applytask != null && applytask.Count > 0)
                        {
                            List<replenishment_order_filter> list2 = new List<replenishment_order_filter>();
                            var CurrentLine_Default = 1m;
                            foreach (var item in applytask)
                            {
                                replenishment_order_filter model = new replenishment_order_filter()
                                {
                                    WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                                    REPLENISHMENT_TEMPLATE_ID = RepDto.REPLENISHMENT_TEMPLATE_ID,
                                    LINE_ID = CurrentLine_Default,
                                    OPERATOR = item.op,
                                    REPLENISHMENT_FILTER_TABLE = "SHIPPING_ORDER",
                                    REPLENISHMENT_FILTER_FIELD = item.filedValue,
                                    REPLENISHMENT_GROUP = item.group,
                                    REPLENISHMENT_LOGIC = item.logic,
                                    REPLENISHMENT_FILTER_VALUE = item.val,
                                };
                                AutoFillModelData(model);
                                CommonMethod.ConvertNULL(model);
                                list2.Add(model);
                                CurrentLine_Default++;//行号加1
                            }
                            _uw.DataContext.replenishment_order_filter.AddRange(list2);
                        }
                    }
                    // SKU filters for a new template, with the table resolved per field as on the
                    // update path.
                    if (!string.IsNullOrEmpty(skufilterstr))
                    {
                        var applytask = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(skufilterstr);
                        if (applytask != null && applytask.Count > 0)
                        {
                            List<replenishment_sku_filter> list2 = new List<replenishment_sku_filter>();
                            var CurrentLine_Default = 1m;
                            foreach (var item in applytask)
                            {
                                replenishment_sku_filter model = new replenishment_sku_filter()
                                {
                                    WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                                    REPLENISHMENT_TEMPLATE_ID = RepDto.REPLENISHMENT_TEMPLATE_ID,
                                    LINE_ID = CurrentLine_Default,
                                    OPERATOR = item.op,
                                    REPLENISHMENT_FILTER_TABLE = CommonMethod.GetDBTableName(item.filedValue, DDLHelper.GetFromSkuTable()),
                                    REPLENISHMENT_FILTER_FIELD = item.filedValue,
                                    REPLENISHMENT_GROUP = item.group,
                                    REPLENISHMENT_LOGIC = item.logic,
                                    REPLENISHMENT_FILTER_VALUE = item.val,
                                };
                                AutoFillModelData(model);
                                CommonMethod.ConvertNULL(model);
                                list2.Add(model);
                                CurrentLine_Default++;//行号加1
                            }
                            _uw.DataContext.replenishment_sku_filter.AddRange(list2);
                        }
                    }

                    // Location filters for a new template, with the fixed table "LOCATION".
                    if (!string.IsNullOrEmpty(locfilterstr))
                    {
                        var applytask = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(locfilterstr);
                        if (applytask != null && applytask.Count > 0)
                        {
                            List<replenishment_location_filter> list2 = new List<replenishment_location_filter>();
                            var CurrentLine_Default = 1m;
                            foreach (var item in applytask)
                            {
                                replenishment_location_filter model = new replenishment_location_filter()
                                {
                                    WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                                    REPLENISHMENT_TEMPLATE_ID = RepDto.REPLENISHMENT_TEMPLATE_ID,
                                    LINE_ID = CurrentLine_Default,
                                    OPERATOR = item.op,
                                    REPLENISHMENT_FILTER_TABLE = "LOCATION",
                                    REPLENISHMENT_FILTER_FIELD = item.filedValue,
                                    REPLENISHMENT_GROUP = item.group,
                                    REPLENISHMENT_LOGIC = item.logic,
                                    REPLENISHMENT_FILTER_VALUE = item.val,
                                };
                                AutoFillModelData(model);
                                CommonMethod.ConvertNULL(model);
                                list2.Add(model);
                                CurrentLine_Default++;//行号加1
                            }
                            _uw.DataContext.replenishment_location_filter.AddRange(list2);
                        }
                    }
                    // Lot attribute filters for a new template. A JSON "null" or "[]" yields no
                    // rows.
                    if (!string.IsNullOrEmpty(lotfilterstr))
                    {
                        var lotfilter = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(lotfilterstr);
                        if (lotfilter != null && lotfilter.Count > 0)
                        {
                            List<replenishment_lot_filter> list2 = new List<replenishment_lot_filter>();
                            var CurrentLine_Default = 1m;
                            foreach (var item in lotfilter)
                            {
                                replenishment_lot_filter model = new replenishment_lot_filter()
                                {
                                    WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                                    REPLENISHMENT_TEMPLATE_ID = RepDto.REPLENISHMENT_TEMPLATE_ID,
                                    LINE_ID = CurrentLine_Default,
                                    OPERATOR = item.op,
                                    REPLENISHMENT_FILTER_TABLE = "LOT_ATTRIBUTE",
                                    REPLENISHMENT_FILTER_FIELD = item.filedValue,
                                    REPLENISHMENT_GROUP = item.group,
                                    REPLENISHMENT_LOGIC = item.logic,
                                    REPLENISHMENT_FILTER_VALUE = item.val,
                                };
                                AutoFillModelData(model);
                                CommonMethod.ConvertNULL(model);
                                list2.Add(model);
                                CurrentLine_Default++;//行号加1
                            }
                            _uw.DataContext.replenishment_lot_filter.AddRange(list2);
                        }
                    }
                    #endregion 
                }

                // The single write point for the template and every staged filter row. It is
                // reached only if all checks, mapping and JSON parsing have succeeded.
                _uw.Commit();

                // Records a success entry keyed by the template id, with empty warehouse and line
                // fields.
                list.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = RepDto.REPLENISHMENT_TEMPLATE_ID,
                    DATA_LINE_ID = "",
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });


            }
            catch (Exception ep)
            {
                // Records a failure entry carrying the localized save error prefix and the
                // original exception message.
                list.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = RepDto.REPLENISHMENT_TEMPLATE_ID,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InvInfoService_000359") + ":" + ep.Message//"保存库存补货模板错误"
                });

                // Every exception, including a BusinessException from the Check helpers, is
                // rethrown as a new BusinessException. The message becomes the localized prefix, a
                // colon and the inner message, and the original exception is not attached.
                throw new BusinessException(C.R("InvInfoService_000359") + ":" + ep.Message);//"保存库存补货模板错误"
            }
            // The returned id is the caller's own input value. It is not generated here.
            return RepDto.REPLENISHMENT_TEMPLATE_ID;
        }


        /// <summary>
        /// 强制补货需要填入From批次满载率
        /// </summary>
        /// <param name="repDto"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckFroceRep(ReplenishmentTemplateEditDTO repDto)
        {
            // The flag is compared case-sensitively with "Y", so "y" or any other value skips the
            // requirement.
            if (repDto.IS_FORCE_REP == "Y")
            {
                // With forced replenishment, a missing FROM_INV_LPN_FULL_LOADRATIO throws. In a
                // non-manual mode the save path has already nulled it, so forced replenishment
                // always fails there.
                if (!repDto.FROM_INV_LPN_FULL_LOADRATIO.HasValue)
                {
                    throw new BusinessException(string.Format(C.R("InvInfoService_000581"), C.R("FROM_INV_LPN_FULL_LOADRATIO")));//强制补货要求{0}必填
                }
            }
        }

        /// <summary>
        /// 检查from批次满载率
        /// </summary>
        /// <param name="repDto"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckFromInvLpnFullLoadratio(ReplenishmentTemplateEditDTO repDto)
        {
            // An absent ratio is allowed here. Whether it is required is decided separately by
            // CheckFroceRep.
            if (!repDto.FROM_INV_LPN_FULL_LOADRATIO.HasValue)
            {
                return;
            }
            // The accepted range is strictly between 0 and 100. For example, 50 passes, while 0,
            // 100 and 120 all fall through to the throw.
            if (repDto.FROM_INV_LPN_FULL_LOADRATIO.Value > 0 && repDto.FROM_INV_LPN_FULL_LOADRATIO.Value < 100)
            {
                return;
            }
            // The message includes the rejected value, so a ratio of 100 is reported back as 100.
            throw new BusinessException(string.Format(C.R("InvInfoService_000582"),C.R("FROM_INV_LPN_FULL_LOADRATIO"), repDto.FROM_INV_LPN_FULL_LOADRATIO));//From批次满载率{0}填:{1}不合法,请重新输入

        }

        /// <summary>
        /// Applies only in manual mode, which requires exactly one target location usage value.
        /// </summary>
        private void CheckToLocUsage(ReplenishmentTemplateEditDTO repDto)
        {
            if (repDto.REPLENISHMENT_MODE == ReplenishmentMode.Manual)
            {
                if (string.IsNullOrEmpty(repDto.TO_LOC_USAGE))
                {
                    throw new BusinessException(string.Format(C.R("InvInfoService_000583"),C.R("TO_LOC_USAGE")));//To库位属性{0}必填
                }
                // Any comma marks the value as a list. "A,B" is rejected, and so is "A," with a
                // trailing comma.
                if (repDto.TO_LOC_USAGE.IndexOf(",")>=0)
                {
                    throw new BusinessException(string.Format(C.R("InvInfoService_000584"),C.R("TO_LOC_USAGE")));//To库位属性{0}不能输入多个属性
                }
            }
        }

        /// <summary>
        /// Only manual mode is checked. REPLENISHMENT_TYPE must equal "PACK" exactly,
        /// case-sensitive, and null or "pack" are rejected.
        /// </summary>
        private void CheckRepType(ReplenishmentTemplateEditDTO repDto)
        {
            //人员手工补货，补货单类型只能为整托补货
            if (repDto.REPLENISHMENT_MODE == ReplenishmentMode.Manual && repDto.REPLENISHMENT_TYPE!= "PACK")
            {
                // The message names the REPLENISHMENT_TYPE field through its localized label.
                throw new BusinessException(string.Format(C.R("InvInfoService_000585"),C.R("REPLENISHMENT_TYPE")));//补货人员手工补货,补货类型只能选择整托补货
            }
        }
    }
}
