/*
 * Validates imported assembly orders and component lines, replaces or extends an order's component
 * lines, clears EDI sync flags and runs automatic allocation. Most methods first call Init with an
 * assembly id to load the shared _assemblyOrder and its BomDetails, then CheckExist, and act on
 * that loaded state. Changes are staged through _repo and written by _unitofWork.Commit.
 * SaveAssemblyBomDetail wraps the delete plus BatchSaveAssemblyBomDetail in one database
 * transaction, and BatchSaveAssemblyBomDetail stops at the first failing line so that the wrapper
 * can roll back.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Pick;
using SCM.WMS7.Service.ServiceType;
using SCM.WMS7.Service.AdvanceQuery;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        /// <summary>
        /// Fetches nothing itself: every lookup runs against the lists the caller passes in, so
        /// they must already hold the rows for this DTO's keys. Required fields are checked first,
        /// then existence, and the first failure throws a BusinessException. It also writes
        /// SKU_OWNER_ID back onto the DTO.
        /// </summary>
        private void CheckImportDto(AssemblyOrderEditDTO assemblyOrderDto, List<sku> skuList, List<owner> ownerList, List<location> locList,
            List<assembly_order> orderList, List<bom_detail> bomDetailList, List<production_line> productionLineList)
        {
            if (String.IsNullOrEmpty(assemblyOrderDto.ASSEMBLY_MODE))
            {
                throw new BusinessException(C.R("VAS_000105"));//组装模式不能为空
            }
            if (String.IsNullOrEmpty(assemblyOrderDto.OWNER_ID))
            {
                throw new BusinessException(C.R("VAS_000106"));//货主编码不能为空
            }
            if (String.IsNullOrEmpty(assemblyOrderDto.SKU_ID))
            {
                throw new BusinessException(C.R("VAS_000107"));//商品编码不能为空
            }
            if (assemblyOrderDto.REQUIRE_ASSEMBLY_DATE == null)
            {
                throw new BusinessException(C.R("VAS_000108"));//要求组装日期不能为空
            }
            if (assemblyOrderDto.ASSEMBLY_QTY == null || assemblyOrderDto.ASSEMBLY_QTY <= 0)
            {
                throw new BusinessException(C.R("VAS_000109"));//组装数量不能为空或数量不能小于等于0
            }
            if (String.IsNullOrEmpty(assemblyOrderDto.ASSEMBLY_MODE))
            {
                throw new BusinessException(C.R("VAS_000110"));//组装模式不能为空
            }
            // Without a production line, both the assembly location and the putaway location are
            // required. With a line given, either location may stay empty.
            if (String.IsNullOrEmpty(assemblyOrderDto.PRODUCTION_LINE))
            {
                if (String.IsNullOrEmpty(assemblyOrderDto.ASSEMBLY_LOC)
                    || String.IsNullOrEmpty(assemblyOrderDto.ASSEMBLY_PUTAWAY_LOC))
                {
                    throw new BusinessException(C.R("VAS_000111"));//产线编码为空时组装库位和组装上架库位都不能为空
                }
            }
            // The lookup always runs, but a missing match only fails when PRODUCTION_LINE is
            // non-empty. The two location checks below follow the same rule.
            var productionLine = productionLineList.FirstOrDefault(p => p.PRODUCTION_LINE_ID == assemblyOrderDto.PRODUCTION_LINE);
            if (!String.IsNullOrEmpty(assemblyOrderDto.PRODUCTION_LINE) && productionLine == null)
            {
                //产线不存在
                throw new BusinessException(C.R("VAS_000112"));
            }
            var assmeblyLoc = locList.FirstOrDefault(p => p.LOC == assemblyOrderDto.ASSEMBLY_LOC);
            if (!String.IsNullOrEmpty(assemblyOrderDto.ASSEMBLY_LOC) && assmeblyLoc == null)
            {
                throw new BusinessException(C.R("VAS_000113"));//组装库位不存在
            }
            var assemblyPutawayLoc = locList.FirstOrDefault(p => p.LOC == assemblyOrderDto.ASSEMBLY_PUTAWAY_LOC);
            if (!String.IsNullOrEmpty(assemblyOrderDto.ASSEMBLY_PUTAWAY_LOC) && assemblyPutawayLoc == null)
            {
                throw new BusinessException(C.R("VAS_000114"));//组装上架库位不存在
            }
            var owner = ownerList.FirstOrDefault(p => p.OWNER_ID == assemblyOrderDto.OWNER_ID);
            if (owner == null)
            {
                throw new BusinessException(C.R("VAS_000115"));//货主编码不存在
            }
            // If owner A has SKU_OWNER_ID "B", the SKU is looked up under owner B. If that field
            // is blank, the SKU is looked up under A. The resolved value stays on the DTO for the
            // caller.
            assemblyOrderDto.SKU_OWNER_ID = string.IsNullOrWhiteSpace(owner.SKU_OWNER_ID) ? assemblyOrderDto.OWNER_ID : owner.SKU_OWNER_ID;
            if (skuList.FirstOrDefault(p => p.OWNER_ID == assemblyOrderDto.SKU_OWNER_ID && p.SKU_ID == assemblyOrderDto.SKU_ID) == null)
            {
                throw new BusinessException(C.R("VAS_000116"));//商品不存在
            }
            // In standard mode, bom_detail rows must exist for the order's OWNER_ID and finished
            // SKU_ID. This check uses OWNER_ID, not the resolved SKU_OWNER_ID.
            if (AssemblyOrderMode.Standard.Equals(assemblyOrderDto.ASSEMBLY_MODE))
            {
                if (!bomDetailList.Any(p => p.OWNER_ID == assemblyOrderDto.OWNER_ID && p.SKU_ID == assemblyOrderDto.SKU_ID))
                {
                    //配置组对应的明细配置不存在
                    throw new BusinessException(String.Format(C.R("VAS_000117"),
                        assemblyOrderDto.OWNER_ID, assemblyOrderDto.SKU_ID));
                }
            }
            // An id that matches no order in orderList passes. A matched order may only be
            // overwritten while New. When both ids are set, both checks run.
            if (!String.IsNullOrEmpty(assemblyOrderDto.EXTERNAL_ASSEMBLY_ID))
            {
                var originalOrder = orderList.FirstOrDefault(o => o.EXTERNAL_ASSEMBLY_ID == assemblyOrderDto.EXTERNAL_ASSEMBLY_ID);
                if (originalOrder is object && originalOrder.ASSEMBLY_STATUS != AssemblyOrderStatus.New)
                {
                    throw new BusinessException(C.R("不是开放状态的组装单不能修改,外部单号:" + assemblyOrderDto.EXTERNAL_ASSEMBLY_ID));
                }
            }
            if (!String.IsNullOrEmpty(assemblyOrderDto.ASSEMBLY_ID))
            {
                var originalOrder = orderList.FirstOrDefault(o => o.ASSEMBLY_ID == assemblyOrderDto.ASSEMBLY_ID);
                if (originalOrder is object && originalOrder.ASSEMBLY_STATUS != AssemblyOrderStatus.New)
                {
                    throw new BusinessException(C.R("不是开放状态的组装单不能修改,订单号:" + assemblyOrderDto.ASSEMBLY_ID));
                }
            }
        }

        /// <summary>
        /// Loads SKUs (by SKU_ID across all owners) and owners for the whole batch in two queries,
        /// then initialises the order of the first DTO. An empty list makes First throw. Nothing is
        /// committed here. The result holds one entry per processed line, in input order.
        /// </summary>
        public List<SyncResult> BatchSaveAssemblyBomDetail(List<AssemblyBomDetailEditDTO> assemblyBomDetailDtoList)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            List<string> ownerIds = assemblyBomDetailDtoList.Select(p => p.OWNER_ID).Distinct().ToList();
            List<string> skuIds = assemblyBomDetailDtoList.Select(p => p.SKU_ID).Distinct().ToList();
            List<sku> skus = _repo.GetByQuery<sku>(p => skuIds.Contains(p.SKU_ID), true, false);
            List<owner> owners = _repo.GetByQuery<owner>(p => ownerIds.Contains(p.OWNER_ID), true, false);
            Init(assemblyBomDetailDtoList.First().ASSEMBLY_ID);
            decimal lineId = BomDetails == null || BomDetails.Count == 0
                ? 0 : BomDetails.Max(p => p.LINE_ID);
            foreach (AssemblyBomDetailEditDTO assemblyBomDetailDto in assemblyBomDetailDtoList)
            {
                try
                {
                    // Validation and saving work on the converted copy. The untouched input DTO is
                    // what gets reported on failure.
                    var bomDetailDto = assemblyBomDetailDto.ToConvertValue<AssemblyBomDetailEditDTO>(false, 5);
                    CheckBomDetailDto(bomDetailDto, skus, owners);
                    sku sku = skus.FirstOrDefault(p => p.OWNER_ID == bomDetailDto.OWNER_ID && p.SKU_ID == bomDetailDto.SKU_ID);
                    if (String.IsNullOrEmpty(bomDetailDto.SKU_NAME))
                    {
                        // A blank SKU_NAME is filled from the SKU matched by owner and id.
                        // CheckBomDetailDto has already guaranteed that this match exists.
                        bomDetailDto.SKU_NAME = sku.SKU_NAME;
                    }
                    // The number is above every loaded LINE_ID, so AddAssemblyBomDetail takes its
                    // insert branch rather than overwriting a line.
                    bomDetailDto.LINE_ID = ++lineId;
                    this.AddAssemblyBomDetail(bomDetailDto);
                    resultList.Add(new SyncResult { DATA = bomDetailDto, IS_OK = "Y" });
                }
                catch (Exception ex)
                {

                    // Later lines are neither attempted nor listed. Lines already staged stay in
                    // the repository, and the caller decides whether to commit or reset them.
                    resultList.Add(new SyncResult { DATA = assemblyBomDetailDto, IS_OK = "N", ERROR_MSG = ex.Message });
                    //出现异常不再往下执行
                    return resultList;
                }
            }
            return resultList;
        }

        /// <summary>
        /// Adds the component line adto to its order, or, when the order already has a line with
        /// its LINE_ID, overwrites that line's quantities and main-component flag (as
        /// DisassemblyService.AddDisassemblyBomDetail does). Nothing is committed: the caller
        /// commits or discards. Gives the line id.
        /// </summary>
        public string AddAssemblyBomDetail(AssemblyBomDetailEditDTO adto)
        {
            // Re-initialises only when no order is loaded or the DTO belongs to another order, so
            // calls within one batch reuse the loaded state.
            if (_assemblyOrder == null || _assemblyOrder.ASSEMBLY_ID != adto.ASSEMBLY_ID)
            {
                Init(adto.ASSEMBLY_ID);
            }
            CheckExist();
            // The match is made only by LINE_ID among the loaded lines of this order.
            var modelData = BomDetails.FirstOrDefault(n => n.LINE_ID == adto.LINE_ID);
            if (modelData == null)
            {
                modelData = WmsAutoMapper.Mapper.Map<AssemblyBomDetailEditDTO, assembly_bom_detail>(adto);
                // An empty main-component flag is stored as "N".
                modelData.IS_MAIN_CONPONENT = string.IsNullOrEmpty(adto.IS_MAIN_CONPONENT) ? "N" : adto.IS_MAIN_CONPONENT;
                AutoFillModelData(modelData);
                _repo.Insert(modelData);
                _operationLogProcessor.Log(new OperationInfo() { BussnessId = adto.ASSEMBLY_ID, OperationModule = OperationModule.ASSEMBLY, Operation = Operation.NewDetail });
            }
            else
            {
                modelData.ASSEMBLY_BOM_QTY = adto.ASSEMBLY_BOM_QTY;
                modelData.BOM_QTY = adto.BOM_QTY;
                modelData.IS_MAIN_CONPONENT = string.IsNullOrEmpty(adto.IS_MAIN_CONPONENT) ? "N" : adto.IS_MAIN_CONPONENT;
                AutoFillModelData(modelData);
                _repo.Update(modelData);
                _operationLogProcessor.Log(new OperationInfo() { BussnessId = adto.ASSEMBLY_ID, OperationModule = OperationModule.ASSEMBLY, Operation = Operation.EditDetail });
            }
            // Returns the DTO's LINE_ID as given, in both branches.
            return adto.LINE_ID.ToString();
        }

        /// <summary>
        /// Adds the component lines adtos to the order of the first one, numbered after its highest
        /// LINE_ID, and commits (as DisassemblyService.AddDisassemblyBomDetail(list) does).
        /// </summary>
        public void AddAssemblyBomDetails(List<AssemblyBomDetailEditDTO> adtos)
        {
            // A null or empty list returns without loading or committing anything.
            if (adtos == null || !adtos.Any())
            {
                return;
            }
            Init(adtos.First().ASSEMBLY_ID);
            // Unlike AddAssemblyBomDetail, this path does no validation and writes no operation
            // log, and the mapped IS_MAIN_CONPONENT is kept as is. All inserts go out in one
            // commit.
            decimal lineId = BomDetails.Count > 0 ? BomDetails.Max(n => n.LINE_ID) : 0;
            foreach (var item in adtos)
            {
                var bomDetail = WmsAutoMapper.Mapper.Map<AssemblyBomDetailEditDTO, assembly_bom_detail>(item);
                bomDetail.LINE_ID = ++lineId;
                AutoFillModelData(bomDetail);
                _repo.Insert(bomDetail);
            }
            _unitofWork.Commit();
        }

        /// <summary>
        /// Raises a business error when StringHelper.IsEmpty reports the loaded BomDetails as
        /// empty.
        /// </summary>
        private void CheckBomDetailExist()
        {
            if (StringHelper.IsEmpty(BomDetails))
            {
                throw new BusinessException("组装子件明细不存在或已删除");
            }
        }

        /// <summary>
        /// CheckExist runs first, so the order must already be initialised. Both quantities must be
        /// present and above zero. Owner and SKU are matched by the line's own OWNER_ID, with no
        /// SKU_OWNER_ID mapping as in CheckImportDto.
        /// </summary>
        private void CheckBomDetailDto(AssemblyBomDetailEditDTO bomDetailDto, List<sku> skuList, List<owner> ownerList)
        {
            CheckExist();
            if (String.IsNullOrEmpty(bomDetailDto.OWNER_ID))
            {
                throw new BusinessException(C.R("VAS_000106"));//货主编码不能为空
            }
            if (String.IsNullOrEmpty(bomDetailDto.SKU_ID))
            {
                throw new BusinessException(C.R("VAS_000107"));//商品编码不能为空
            }
            if (bomDetailDto.BOM_QTY == null || bomDetailDto.BOM_QTY <= 0)
            {
                throw new BusinessException(C.R("VAS_000109"));//组装数量不能为空或数量不能小于等于0
            }
            if (bomDetailDto.ASSEMBLY_BOM_QTY == null || bomDetailDto.ASSEMBLY_BOM_QTY <= 0)
            {
                throw new BusinessException(C.R("VAS_000118"));//请填写子件数量
            }
            //验证货主编码是否有效
            owner owner = ownerList.FirstOrDefault(p => p.OWNER_ID == bomDetailDto.OWNER_ID);
            if (owner == null)
            {
                throw new BusinessException(C.R("VAS_000115"));
            }
            //验证商品编码是否有效
            if (skuList.FirstOrDefault(p => p.OWNER_ID == bomDetailDto.OWNER_ID && p.SKU_ID == bomDetailDto.SKU_ID) == null)
            {
                throw new BusinessException(C.R("VAS_000116"));
            }
        }

        /// <summary>
        /// Replaces every component line of one order. The order must be New and not in standard
        /// mode, since standard orders keep their default lines. The order comes from the first
        /// DTO, so an empty list throws before any transaction starts.
        /// </summary>
        public List<SyncResult> SaveAssemblyBomDetail(List<AssemblyBomDetailEditDTO> assemblyBomDetailDtoList)
        {
            Init(assemblyBomDetailDtoList.First().ASSEMBLY_ID);
            this.CheckExist();
            this.CheckOrderStatus(AssemblyOrderStatus.New);
            if (this.IsStandardAssembly)
            {
                throw new BusinessException(String.Format(C.R("VAS_000119"), _assemblyOrder.ASSEMBLY_ID));//组装单{0}为标准组装模式,只能使用默认的组装明细
            }
            List<SyncResult> resultList = new List<SyncResult>();
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Forcing the order's owner onto each line makes CheckBomDetailDto match owner
                    // and SKU under that owner, whatever the caller sent.
                    assemblyBomDetailDtoList.ForEach(p =>
                    {
                        p.OWNER_ID = _assemblyOrder.OWNER_ID;
                    });
                    _repo.Delete<assembly_bom_detail>(p => p.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID);
                    // This commit writes the delete inside the open transaction, so it can still
                    // be rolled back if any new line fails.
                    _unitofWork.Commit();
                    var result = BatchSaveAssemblyBomDetail(assemblyBomDetailDtoList);
                    resultList.AddRange(result);
                    // BatchSaveAssemblyBomDetail stops at the first failure, so a single "N" means
                    // rollback. For example, with three lines where the second fails, the results
                    // are Y and N, the delete is undone and the old lines remain.
                    if (resultList.All(p => p.IS_OK == "Y"))
                    {
                        _unitofWork.Commit();
                        transaction.Commit();
                    }
                    else
                    {
                        // Reset drops the staged inserts from the unit of work, and the rollback
                        // undoes the committed delete.
                        _unitofWork.Reset();
                        transaction.Rollback();
                    }
                }
                catch (Exception ex)
                {
                    _unitofWork.Reset();
                    transaction.Rollback();
                    // Errors raised outside the batch, such as in the delete or a commit, are
                    // reported against the first DTO.
                    resultList.Add(new SyncResult { DATA = assemblyBomDetailDtoList.First(), IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return resultList;
        }

        /// <summary>
        /// Handles each id on its own and commits it separately, so earlier successes stay saved
        /// when a later id fails. Only orders whose IS_EDI_SYNC is "Y" are switched to "N". Every
        /// other case yields "N" with the id prefixed to the message.
        /// </summary>
        public List<SyncResult> ModifySyncFlag(List<string> idList)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            foreach (var assemblyId in idList)
            {
                SyncResult result = new SyncResult { IS_OK = "N", DATA_ID = assemblyId };
                try
                {
                    Init(assemblyId);
                    this.CheckExist();
                    if (_assemblyOrder.IS_EDI_SYNC != "Y")
                    {
                        throw new BusinessException(C.R("VAS_000120"));
                    }
                    _assemblyOrder.IS_EDI_SYNC = "N";
                    _unitofWork.Commit();
                    result.IS_OK = "Y";
                }
                catch (Exception ex)
                {
                    result.ERROR_MSG = assemblyId + "," + ex.Message;
                }
                resultList.Add(result);
            }
            return resultList;
        }

        /// <summary>
        /// Allowed from New or any partial state. Allocation covers only what is still open, then
        /// the status update and the log entry are written in the same final commit.
        /// </summary>
        public void AutoAllocate(string assemblyId)
        {
            Init(assemblyId);
            this.CheckExist();
            this.CheckOrderStatus(AssemblyOrderStatus.New, AssemblyOrderStatus.PartAllocated,
                AssemblyOrderStatus.PartPicked, AssemblyOrderStatus.PartAssemlby, AssemblyOrderStatus.PartPutaway);
            // Open quantity is ASSEMBLY_BOM_QTY minus ALLOCATED_QTY, PICKED_QTY and ASSEMBLED_QTY.
            // For example, 10-3-2-1 = 4 is included, while 10-5-5-0 = 0 is skipped.
            var needAssembledBomDetails = BomDetails.Where(p => p.ASSEMBLY_BOM_QTY - p.ALLOCATED_QTY - p.PICKED_QTY - p.ASSEMBLED_QTY > 0).ToList();
            CheckAvailableDetail(needAssembledBomDetails);
            this.CheckExistStockup();
            //全部有效子件
            List<string> skuIds = needAssembledBomDetails.Select(p => p.SKU_ID).Distinct().ToList();
            //有序列号的字典
            var skuRuleDic = this.GetSkuRuleDictionary(_assemblyOrder.OWNER_ID, skuIds);
            // Each SKU falls into exactly one of the two dictionaries, depending on whether
            // skuRuleDic has a rule for it. Each entry maps a SKU to all of its open lines.
            Dictionary<string, List<assembly_bom_detail>> ruleBomDetailDic = needAssembledBomDetails
                .Where(p => skuRuleDic.Keys.Contains(p.SKU_ID))?.GroupBy(p => p.SKU_ID)?.ToDictionary(k => k.Key, v => v.ToList());
            Dictionary<string, List<assembly_bom_detail>> noRuleBomDetailDic = needAssembledBomDetails
                .Where(p => !skuRuleDic.Keys.Contains(p.SKU_ID))?.GroupBy(p => p.SKU_ID)?.ToDictionary(k => k.Key, v => v.ToList());
            //无序列号的商品先执行的原因是：因为无序列号商品会先剔除，剩下的才是有序列号的商品,这样对结果更好查看
            ProcessNoRuleAllocate(noRuleBomDetailDic);
            // Only the rule-bound SKUs also receive skuRuleDic.
            ProcessRuleAllocate(ruleBomDetailDic, skuRuleDic);
            this.UpdateOrderStatus(AssemblyOrderStatus.Allocated, true);
            _operationLogProcessor.Log(new OperationInfo
            {
                BussnessId = _assemblyOrder.ASSEMBLY_ID,
                OperationModule = OperationModule.ASSEMBLY,
                Operation = Operation.AutoAllocation
            });
            // Nothing from allocation is persisted before this single commit.
            _unitofWork.Commit();
        }
    }
}
