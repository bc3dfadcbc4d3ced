using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Filed;
using SCM.WMS7.DTO.GlobalConfiguration;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SearchEntity;
using SCM.WMS7.DTO.Share;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BussnessLockSys.BaseModule;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Configuration;
using SCM.WMS7.Service.Common.DebugJobCommon;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.InvCount;
using SCM.WMS7.Service.Common.InvCount.GenerateDetail;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Component.SpiderExecutor;
using SCM.WMS7.Service.ConstraintTrigger;
using SCM.WMS7.Service.ExportCenter;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Transactions;
using static SCM.WMS7.Service.Common.Cache.CacheSysSetting;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 库存信息服务
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 方法

        /// <summary>
        /// 生成盘点计划物料清单
        /// </summary>
        /// <param name="invCountId">盘点计划id</param>
        /// <param name="ownerId">货主</param>
        /// <param name="scanInfo">盘点扫描信息对象</param>
        /// <param name="loc">货位</param>
        /// <param name="inventorylist">库存，LIST对象集合</param>
        /// <param name="IsRandomCount">是否随机盘点 随机盘点会启动直接变为已复核操作</param>
        /// <param name="filter">过滤器</param>
        /// <param name="mergeDetailList">固定导入的物料明细</param>
        public void GenFirstCountDetail(string invCountId, string ownerId, InvCountScanPara scanInfo = null, string loc = null, List<InventoryDTO> inventorylist = null, bool IsRandomCount = false, List<inv_count_detail> mergeDetailList = null, IDataFilter<inv_count_detail> filter = null)
        {
            decimal lineId = decimal.One;
            decimal egePackQty = 1;

            var invCountRepo = pubunity.Resolve<CrudRepository<inv_count>>();
            var invCountRuleRepo = pubunity.Resolve<CrudRepository<inv_count_rule>>();
            var invCountRuleDetailRepo = pubunity.Resolve<CrudRepository<inv_count_rule_detail>>();
            var invCountFirstDetailRepo = pubunity.Resolve<CrudRepository<inv_count_detail>>();
            var invCountStatusRepo = pubunity.Resolve<CrudRepository<inv_count_status>>();
            var skuBarcodeRepo = pubunity.Resolve<CrudRepository<sku_barcode>>();
            var packDetailRepo = pubunity.Resolve<CrudRepository<pack_detail>>();
            var crudRepositoryBase = pubunity.Resolve<CrudRepositoryBase>();
            var dbContext = new scmwmsContext();
            var invHoldService = pubunity.Resolve<InvHoldService>();
            var UnitWrap = pubunity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            var invCountModel = invCountRepo.GetByID(invCountId);
            if (invCountModel == null && EnableNewUnitWork)
            {
                invCountModel = UnitWrap.Get<inv_count>(x => x.INVCOUNT_ID == invCountId);
            }
            if (invCountModel == null)
            {
                throw new BusinessException(C.R("InvInfoService_000487"));
            }

            //未提供ownerId时，取单据的ownerId
            if (invCountModel.INVCOUNT_PATTERN_SC == "10" && string.IsNullOrEmpty(ownerId))
            {
                ownerId = invCountModel.OWNER_ID;
            }

            var invCountRuleModel = invCountRuleRepo.GetByID(invCountModel.INVCOUNT_RULE_ID);
            if (invCountRuleModel == null)
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00004"));
            }
            
            List<inv_count_rule_detail> invCountRuleDetailModels = invCountRuleDetailRepo.GetByQuery(q => q.INVCOUNT_RULE_ID == invCountModel.INVCOUNT_RULE_ID);

            DateTime dateTime = DateTime.Now;
            LogEx.LogInfo("生成初盘明细获取库存数据开始");
            List<InventoryDTO> inventories = inventorylist ?? GetInventoryByInvcount(invCountId, ownerId, scanInfo, loc);
            LogEx.LogInfo($"生成初盘明细取库存数结束,耗时{(DateTime.Now - dateTime).TotalSeconds}");
            if ((inventories != null && inventories.Count > 0) || (mergeDetailList != null && mergeDetailList.Any()))
            {
                dateTime = DateTime.Now;
                LogEx.LogInfo("生成初盘明细获取组织数据开始");
                // When inventorylist is supplied empty and only imported lines exist, inventories
                // is non-null; if GetInventoryByInvcount returns null while mergeDetailList has
                // rows, this Select is reached with a null source.
                List<string> packids = inventories.Select(s => s.PACK_ID).Distinct().ToList();
                if (mergeDetailList != null && mergeDetailList.Any())
                {
                    packids.AddRange(mergeDetailList.Select(p => p.PACK_ID).Distinct().ToList());
                }

                crudRepositoryBase.GetByQuery<pack_detail>(q => packids.Contains(q.PACK_ID));

                var skuPackService = pubunity.Resolve<ISkuPackService>();
                skuPackService.Register2(packids);


                // Existing detail rows are only looked up when this call adds to a plan (scan,
                // supplied stock or imported lines); otherwise numbering starts at 1 and assumes
                // the plan has no first-round lines yet.
                if (scanInfo != null
                    || (inventorylist != null && inventorylist.Count > 0)
                    || (mergeDetailList != null && mergeDetailList.Any()))
                {
                    var invCountFirstModels = invCountFirstDetailRepo.GetByQuery(n => n.INVCOUNT_ID == invCountId);
                    if (invCountFirstModels.Any())
                    {
                        // New lines continue after the highest existing LINE_ID, e.g. existing
                        // 1..7 gives the first new line 8.
                        lineId = invCountFirstModels.Max(n => n.LINE_ID) + decimal.One;
                    }
                }

                var owner = pubunity.Resolve<CacheOwnerInfo>();
                // Barcodes are cached per SKU owner, falling back to the stock owner when the SKU
                // owner is empty, so the cache is filled before the per-row lookup below.
                foreach (var item in inventories.GroupBy(g => string.IsNullOrEmpty(g.SKU_OWNER_ID) ? g.OWNER_ID : g.SKU_OWNER_ID))
                {
                    owner.AddSkuBarcodes(item.Key, item.Select(s => s.SKU_ID).Distinct().ToArray());
                }

                List<inv_count_detail> invCountDetails = new List<inv_count_detail>();
                inv_count_detail invCountDetailModel = null;
                foreach (InventoryDTO invInfo in inventories)
                {
                    invCountDetailModel = new inv_count_detail();
                    WmsAutoMapper.Mapper.Map(invInfo, invCountDetailModel);
                    decimal PackQty = decimal.Zero;
                    skuPackService.Init(invCountDetailModel.PACK_ID);

                    var CasePack = skuPackService.CasePack;
                    if (CasePack != null)
                    {
                        PackQty = CasePack.PACK_QTY.GetDecValue();
                    }
                    // The lookup uses OWNER_ID, not the SKU owner key used to fill the cache
                    // above, so a row whose SKU owner differs may find no barcode and keeps B_UDF1
                    // from the mapping.
                    sku_barcode barcodeModel = owner.GetSkuBarcode(invInfo.OWNER_ID, invInfo.SKU_ID);
                    if (barcodeModel != null)
                    {
                        invCountDetailModel.B_UDF1 = barcodeModel.B_UDF1;
                    }

                    invCountDetailModel.INVCOUNT_ID = invCountId;
                    invCountDetailModel.LINE_ID = lineId;
                    invCountDetailModel.AVAILABLE_QTY = invInfo.AVAILABLE_QTY;
                    invCountDetailModel.INVCOUNT_STATUS_SC = CommonStatus.New;
                    invCountDetailModel.INVCOUNT_DETAIL_TYPE = "FST";
                    var EAPack = skuPackService.EAPack;
                    if (EAPack != null && !string.IsNullOrEmpty(EAPack.UOM_ID))
                    {
                        invCountDetailModel.UOM_ID = EAPack.UOM_ID;
                        invCountDetailModel.EA_UOM_ID = EAPack.UOM_ID;

                        // A non-positive EA pack quantity falls back to 1, so PACK_QTY is always
                        // at least 1 on this branch.
                        invCountDetailModel.PACK_QTY = EAPack.PACK_QTY > 0 ? EAPack.PACK_QTY.GetValueOrDefault() : egePackQty;
                    }
                    else
                    {
                        invCountDetailModel.UOM_ID = "EA";
                        invCountDetailModel.EA_UOM_ID = "EA";
                        invCountDetailModel.PACK_QTY = egePackQty;
                    }

                    invCountDetailModel.SKU_PROPERTY = string.IsNullOrEmpty(invCountDetailModel.SKU_PROPERTY) ? skuPropertyDefaultValue : invCountDetailModel.SKU_PROPERTY;
                    invCountDetailModel.ASSIGN_BY = invCountModel.ASSIGN_BY;
                    invCountDetailModel.ASSIGN_DATE = invCountModel.ASSIGN_DATE;
                    invCountDetailModel.IS_ADD = "N";
                    invCountDetailModel.IS_DIFF = "N";
                    invCountDetailModel.IS_WITHOUT_OVERAGE = "N";
                    invCountDetailModel.CASE_LEVEL_QTY = PackQty;
                    // Whole cases are the stock quantity divided by the case pack quantity,
                    // truncated: 25 on hand with 12 per case gives 2. PackQty stays 0 when there
                    // is no case pack, and GetDecDivide decides what that yields.
                    invCountDetailModel.INV_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(invCountDetailModel.INV_QTY, PackQty));
                    invCountDetailModel.ORIGINAL_INV_QTY = invCountDetailModel.INV_QTY;
                    CommonMethod.AutoFillModelData(invCountDetailModel, pubunity);

                    SetDeviceTaskRelated(invCountDetailModel, invCountRuleModel);
                    // lineId is advanced for every stocked row even if a later filter drops it, so
                    // kept lines may have gaps in LINE_ID.
                    lineId += decimal.One;
                    invCountDetails.Add(invCountDetailModel);
                }
                // 追加导入的物料明细
                if (mergeDetailList != null && mergeDetailList.Any())
                {
                    foreach(var mergeDetail in mergeDetailList)
                    {
                        // Imported lines are numbered after the stock lines and keep their other
                        // fields as given; they skip the pack, case and default settings applied
                        // above.
                        mergeDetail.LINE_ID = lineId;
                        invCountDetails.Add(mergeDetail);
                        lineId += decimal.One;
                    }
                }
                LogEx.LogInfo($"生成初盘明细组织结束,耗时{(DateTime.Now - dateTime).TotalSeconds}");

                dateTime = DateTime.Now;
                LogEx.LogInfo("生成初盘明细过滤数据开始");
                // The count rule filter runs first and changes the list in place; the custom
                // filter and the random rule then each return a new list, so the order decides
                // which rows the random sample is drawn from.
                FilterSkusByRule(owner, invCountRuleModel, invCountDetails);
                LogEx.LogInfo($"生成初盘明细过滤结束,耗时{(DateTime.Now - dateTime).TotalSeconds}");

                if (filter != null)
                {
                    invCountDetails = filter.Exceute(invCountDetails);
                }
                if (!string.IsNullOrEmpty(invCountModel.INV_RANDOM_COUNT_RULE_ID))
                {
                    invCountDetails = FilterByRandomRule(invCountModel.INV_RANDOM_COUNT_RULE_ID, invCountDetails);
                }
                dateTime = DateTime.Now;
                LogEx.LogInfo("生成初盘明细过滤后再次数据开始");
                // The builder works on the list after all filters, so only the rows that will be
                // saved are changed.
                GenerateInvCountDetailBuilder.CreateInstance(pubunity, invCountModel, invCountDetails).Generate();
                LogEx.LogInfo($"生成初盘明细过滤后再次结束,耗时{(DateTime.Now - dateTime).TotalSeconds}");

                dateTime = DateTime.Now;
                LogEx.LogInfo("生成初盘明细数据处理开始");
                CreateInvCountDetail(invCountDetails);
                LogEx.LogInfo($"生成初盘明细数据处理结束,耗时{(DateTime.Now - dateTime).TotalSeconds}");

                // Holds are placed only for the lines that were actually created, using the rule
                // details read before the loop.
                HoldFirInvs(
                    dbContext,
                    invHoldService,
                    invCountRuleModel,
                    invCountRuleDetailModels,
                    invCountDetails
                    );
            }
            // The plan is released when at least one line was numbered, or, for a random count
            // with no lines, when the rule allows counting without overage and the pack level is
            // neither whole case nor whole LPN. lineId above 1 counts numbered rows, not rows left
            // after filtering.
            if (lineId > decimal.One || ((IsRandomCount && (invCountRuleModel.IS_WITHOUT_OVERAGE == "Y" || invCountRuleModel.IS_WITHOUT_OVERAGE_NO_INV == "Y")) &&
                (invCountRuleModel.INV_COUNT_PACK_LEVEL != InvCountPackLevel.WholeCase && invCountRuleModel.INV_COUNT_PACK_LEVEL != InvCountPackLevel.WholeLpn)))
            {
                invCountModel.INVCOUNT_STATUS_SC = InvCountStatus.CReleased;
                AutoFillModelData(invCountModel, true);
                UpdateInvCount(invCountModel);
                var statusModel = invCountStatusRepo.Get(q => q.ORDER_ID == invCountId && q.STATUS == InvCountStatus.CReleased, false);
                // The status row may exist only in the new unit of work, so it is looked up there
                // when the repository misses it.
                if (statusModel == null && EnableNewUnitWork)
                {
                    statusModel = UnitWrap.Get<inv_count_status>(x => x.ORDER_ID == invCountId && x.STATUS == InvCountStatus.CReleased);
                }
                // Begin and end times are set to the same moment because the release happens at
                // once, with no execution window.
                statusModel.EXECUTE_B_DATE = DateTime.Now;
                statusModel.EXECUTE_E_DATE = DateTime.Now;
                AutoFillModelData(statusModel, true);

            }
            _operationLogProcessor.Log(new OperationInfo()
            {
                BussnessId = invCountId,
                OperationModule = OperationModule.COUNT,
                Operation = Operation.NewFSTCountDetail
            });
            SaveGenFirstMessage(invCountId);

            //结束工作单元
            if (EnableNewUnitWork)
            {
                UnitWrap.Commit();
                return;
            }
            else
            {
                UnitWrap.OnlyCommitToUnitOfWork();
            }
            _punitOfWork.Commit();
        }
        #endregion
        #region 临时方法
        void CheckRequired(List<ImportInvCountDetailDTO> datas, ref bool isDefault)
        {
            // The setting lists the required import column names, separated by commas; it must not
            // be empty.
            string setdatas = CacheSysSetting.GetSettingValue(pubunity, "SYS-10245").Trim();
            if (setdatas.IsNullOrEmpty())
            {
                throw new BusinessException(C.R("系统设置[SYS-10245]不能为空，请检查！"));
            }
            string[] setdataslist = setdatas.Split(',', StringSplitOptions.RemoveEmptyEntries);
            // isDefault is true only when both LOC and SKU_ID are among the required columns.
            isDefault = setdataslist.Contains("LOC") && setdataslist.Contains("SKU_ID");
            foreach (string s in setdataslist)
            {
                // Each configured name must match an ImportInvCountDetailDTO property, or the
                // setting is rejected before any row is checked.
                var prop = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfoFromCache(typeof(ImportInvCountDetailDTO), s);
                if (prop == null)
                {
                    throw new BusinessException(C.R("系统设置[SYS-10245]值维护有误，请检查！"));
                }
                // A value that converts to an empty string counts as missing, so null and "" are
                // both rejected.
                if (datas.Any(n => Convert.ToString(prop.GetValue(n)).IsNullOrEmpty()))
                {
                    throw new BusinessException(C.R($"导入数据列[{C.R(s)}]对应值不能为空"));
                }
            }

        }
        void CheckInvCount(inv_count invCount)
        {
            // 检查主档信息
            if (invCount == null)
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00005"));
            }

            // 检查Status 
            if (invCount.INVCOUNT_STATUS_SC != InvCountStatus.New)
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00006"));
            }

            if (invCount.INVCOUNT_RULE_ID.IsNullOrEmpty())
            {
                throw new BusinessException(C.R("盘点规则不能为空"));
            }
        }



        string GenerateSqlWhere(List<ImportInvCountDetailDTO> datas)
        {
            List<string> whereList = new List<string>();

            // One condition is built per location: with SKUs it matches the location and those
            // SKUs, with no SKUs the whole location, and rows with an empty location only match
            // their SKUs. Groups with neither add nothing. The conditions are joined with OR.
            foreach (var group in datas.GroupBy(n => n.LOC))
            {
                var loc = EscapeSqlValue(group.Key);
                var skus = group.Where(n => !string.IsNullOrEmpty(n.SKU_ID)).Select(n => EscapeSqlValue(n.SKU_ID)).ToList();
                if (string.IsNullOrEmpty(loc))
                {
                    if (skus.Any())
                    {
                        whereList.Add($"INV_LOT_LOC_LPN_CASE.SKU_ID IN ('{string.Join("','", skus)}')");
                    }
                }
                else
                {
                    if (skus.Any())
                    {
                        whereList.Add($"(INV_LOT_LOC_LPN_CASE.LOC = '{loc}' AND INV_LOT_LOC_LPN_CASE.SKU_ID IN ('{string.Join("','", skus)}'))");
                    }
                    else
                    {
                        whereList.Add($"INV_LOT_LOC_LPN_CASE.LOC = '{loc}'");
                    }
                }
            }
            if (!whereList.IsEmpty())
            {
                return whereList.Plain(" OR ");
            }
            // An empty string means no condition could be built; callers must decide whether that
            // means no filter.
            return string.Empty;
        }


#if CANNOT_COMPILE // nothing calls it; its log fields (CacheViewAccessor.GetSingleViewCache, MODEL.BaseModule, IWmsWorkContext.CurrentWarehouse/FacilityId/DeviceNo) exist nowhere
        void SendEventLog()
        {
            // The event log is written in a background task, so failures are only logged and never
            // reach the caller.
            new TaskContextWithWh(pubunity).RunAsync(async (unity) =>
            {
                int logCout;
                List<Cm_operationEventlog_org_viewModel> insertmodel = new List<Cm_operationEventlog_org_viewModel>();
                // Only inv_count entries tracked by the current context are logged, with the
                // original and current status names.
                if (_punitOfWork.GetDBContext().ChangeTracker.Entries<inv_count>().Any())
                {
                    try
                    {
                        var modelcount = _punitOfWork.GetDBContext().ChangeTracker.Entries<inv_count>().ToList();
                        logCout = modelcount.Count;
                        insertmodel.AddRange(from entry in modelcount
                                             select new Cm_operationEventlog_org_viewModel()
                                             {
                                                 OPERATION_CODE = entry.Entity.INVCOUNT_ID,
                                                 OPERATION_NAME = entry.State.GetEnumCNDesc().ToString(),
                                                 OPERATION_S_DETAIL = CacheViewAccessor.GetSingleViewCache(unity, entry.Entity.INVCOUNT_STATUS_SC, MODEL.BaseModule.Constant.ViewCacheName.VIEW_C_INV_COUNT_STATUS)?.Name,
                                                 OPERATION_O_DETAIL = CacheViewAccessor.GetSingleViewCache(unity, entry.Property(n => n.INVCOUNT_STATUS_SC)?.OriginalValue?.ToString(), MODEL.BaseModule.Constant.ViewCacheName.VIEW_C_INV_COUNT_STATUS)?.Name,
                                                 OPERATION_TYPE = (int)DTO.Share.EnumLog.OperationCode.InvAdjInvCount,
                                                 OPERATION_ACTION = entry.State.GetHashCode(),
                                                 WAREHOUSE_ID = unity.CurrentWarehouse,
                                                 FACILITY_ID = unity.FacilityId,
                                                 OWNER_ID = entry.Entity.OWNER_ID,
                                                 PDA_NO = !string.IsNullOrEmpty(unity.DeviceNo) ? unity.DeviceNo : unity.LoginName
                                             });
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError($"日志记录失败,{ex.Message}");
                        logCout = 0;
                        await Task.CompletedTask;
                    }

                }
                else
                {
                    logCout = 0;
                }
                LogEx.LogInfo($"日志记录开始,记录{logCout}行");
                try
                {
                    if (logCout > 0)
                    {
                        unity.Resolve<ICmOperationEventlogService_Org>().InsertCOperationEventlog_OrgByList(insertmodel);
                    }
                    else
                    {
                        insertmodel.Clear();
                    }
                }
                catch (Exception ex)
                {
                    LogEx.LogError($"事件日志记录失败,{ex.Message}");
                }
                finally
                {
                    await Task.CompletedTask;
                }


            });

        }
#endif




        private void CheckImportWithoutOvergeNoInv(List<ImportInvCountDetailDTO> noExistList, inv_count_rule invCountRule)
        {
            if (noExistList.IsEmpty())
            {
                return;
            }

            //盘点规则未启用“不允许盈亏且库存不存在”时，不允许盘点库存中不存在的数据
            if (invCountRule.IS_WITHOUT_OVERAGE_NO_INV != "Y")
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00009").FormatStr(invCountRule.INVCOUNT_RULE_ID));
            }
            foreach (var importInvCountDetail in noExistList)
            {
                // Such lines still need both SKU and location, since without stock there is
                // nothing else to place them.
                if (string.IsNullOrEmpty(importInvCountDetail.SKU_ID) || string.IsNullOrEmpty(importInvCountDetail.LOC))
                {
                    throw new BusinessException(C.R("InvAdjInvCountService_00010").FormatStr(importInvCountDetail.SKU_ID, importInvCountDetail.LOC));
                }
            }
        }

        #endregion

        /// <summary>Keeps the random sample of the count details that the random count rule selects (RandomInvCountProcessor).</summary>
        private List<inv_count_detail> FilterByRandomRule(string ruleId, List<inv_count_detail> details)
        {
            var processor = pubunity.Resolve<SCM.WMS7.Service.Common.InvCount.Random.RandomInvCountProcessor>();
            processor.Init(ruleId);
            return processor.Filter(details);
        }
    }
}
