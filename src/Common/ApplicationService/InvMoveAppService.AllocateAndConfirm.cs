/*
 * Creates, allocates, confirms, cancels and deletes inventory moves, and serves as the
 * application-level entry point between callers and the inventory move services. Each public
 * operation takes a distributed lock scoped to the warehouse, calls UnitOfWorkWrap.ProhibitCommit,
 * and resolves a move service from Unity. It then hands the resulting pick details to the optional
 * additional process and commits once through AppServiceCommon.Commit, usually with a callback
 * that sends the event log from a new warehouse task context. Pluggable steps (inventory building,
 * pre-processing, generation and post-processing) are injected through the Set* methods and kept
 * in fields. Callers must set them on the same instance before the operation that reads them. The
 * "AsPossible" methods route through MoveProcessAsPossible, which splits the target lines into SKU
 * groups and processes them in batches. Each batch commits on its own, and failures become
 * SyncResult entries instead of exceptions.
 */
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.DataStructure.Tree;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.API.Models.Extension;
using SCM.Contract.WebWork;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.FilterWrap;
using SCM.WMS7.Service.Common.MoveDetailGenerateSuggestLoc;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateInvMovePickProcess;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.InvMove;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Interfaces;
using SCM.WMS7.Service.TaskProcessors;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WaveAllocateTask.FromService;
using SCM.WMS7.Service.WaveAllocateTask.Repository;
using SCM.WMS7.Service.WaveAllocateTask.ToService;
using SCM.WMS7.Service.Wms7Utility;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 移动相关公共操作
    /// </summary>
    public class InvMoveAppService : AppServiceBase
    {
        /// <summary>
        /// 生成移动单的过程
        /// </summary>
        private IGeneratePickProcess generateProcess;

        /// <summary>
        /// Optional post-step run on the inv_move_pick_detail rows produced by an operation, just
        /// before the final commit; when it is null that step is skipped.
        /// </summary>
        private IDataProcessor<inv_move_pick_detail> additionalProcess;

        /// <summary>
        /// 构建库存的过程
        /// </summary>
        private IAssignInv buildInventoryProcess;

        /// <summary>
        /// 移动前置的过程
        /// </summary>
        protected ICommandProcessor<List<vinventory>> vinvPreProcess;

        /// <summary>
        /// 移动前置的过程
        /// </summary>
        private ICommandProcessor preInvMoveProcess;

        /// <summary>
        /// Supplies the rows that CreatInvMove, CreatInvMoveOneKeyAllocate and
        /// CreatInvMoveOneKeyConfirm split by OWNER_ID; those methods call GetProcessData on it
        /// without a null check, so it must be set first.
        /// </summary>
        private IGenerateInvMoveProcess generateInvMoveProcess;

        /// <summary>
        /// Stores the step that OneClickConfirmByInvs runs on the found inventory rows before it
        /// checks for a single owner; no other method here reads it.
        /// </summary>
        public void SetPreProcess(ICommandProcessor<List<vinventory>> preProcess)
        {
            this.vinvPreProcess = preProcess;
        }

        /// <summary>
        /// Stores the parameterless pre-step that the allocate-and-confirm style methods run right
        /// after ProhibitCommit and before any service work.
        /// </summary>
        public void SetInvMovePreProcess(ICommandProcessor preProcess)
        {
            this.preInvMoveProcess = preProcess;
        }


        /// <summary>
        /// Sets the source of pick data for Confirm, which calls GetProcessData on it unguarded;
        /// this overload and the next are told apart only by the parameter type.
        /// </summary>
        public void SetGenerateProcess(IGeneratePickProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }

        /// <summary>
        /// Overload that sets the generator for the CreatInvMove family instead of the pick
        /// generator used by Confirm.
        /// </summary>
        public void SetGenerateProcess(IGenerateInvMoveProcess generateProcess)
        {
            this.generateInvMoveProcess = generateProcess;
        }

        public void SetAdditionalProcess(IDataProcessor<inv_move_pick_detail> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        /// <summary>
        /// When set, GeneralInv returns this process's inventory list instead of querying
        /// InvAllocateService, and most create methods call its Exceute first.
        /// </summary>
        public void SetBuildInventoryProcess(IAssignInv buildInventoryProcess)
        {
            this.buildInventoryProcess = buildInventoryProcess;
        }

        public InvMoveAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// 常规的查询库存并匹配货主
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="fromInvInfo"></param>
        /// <param name="ownerInfo"></param>
        /// <param name="lotAttribute"></param>
        /// <returns></returns>
        private List<vinventory> GeneralInv(owner owner, string ownerId, string skuId, InvKey fromInvInfo, CacheOwnerInfo ownerInfo, LotAttributeDTO lotAttribute = null)
        {
            // An injected inventory builder wins outright, so the owner, SKU, inventory key and
            // lot attribute arguments are ignored on this path.
            if (buildInventoryProcess != null)
            {
                return buildInventoryProcess.GetVinventories();
            }
            var invAllocateService = Unity.Resolve<InvAllocateService>();
            // The SKU is looked up under the owner's SKU_OWNER_ID when the owner record exists,
            // otherwise under the ownerId passed in; callers that pass string.Empty as skuId get
            // whatever GetSku returns for an empty SKU.
            invAllocateService.SetSku(ownerInfo.GetSku(owner?.SKU_OWNER_ID ?? ownerId, skuId));
            return invAllocateService.GetInvs(fromInvInfo, lotAttribute);
        }

        /// <summary>
        /// 单品一键确认
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="fromInvInfo"></param>
        /// <param name="toInvInfo"></param>
        /// <param name="moveQty"></param>
        /// <param name="udf"></param>
        /// <param name="options"></param>
        /// <param name="lotAttribute"></param>
        public string OneClickConfirmBySku(string ownerId, string skuId, InvKey fromInvInfo, InvKey toInvInfo, decimal? moveQty, UDFSettingDTO udf = null, InvMoveOptions options = null, LotAttributeDTO lotAttribute = null)
        {
            // Rejects zero or negative quantities before any lock is taken; a null quantity passes
            // and is handed on to GenerateByInvs.
            CheckMoveQty(moveQty);
            // The lock is keyed only by SKU, so two one-click confirms for the same SKU in the
            // same warehouse run one after the other even if they use different locations.
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvCountOprationDesc>("InvMoveOneClickConfirm", skuId);
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                lockManager.Lock();

                // Called before any service is resolved, so that every write that follows ends up
                // in the single AppServiceCommon.Commit at the end of the try block.
                UnitOfWorkWrap.ProhibitCommit();
                var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
                var owner = ownerInfo.GetOwner(ownerId);
                //序列号相关
                if (options?.IsSerialMove == true)
                {
                    // Serial-number moves are refused on this path; for non-serial moves, a SKU
                    // under serial control still goes through CheckHasSerialNo with an empty
                    // serial list.
                    throw new NotImplementedException("不支持序列号移动");
                }
                else
                {
                    var serialService = Unity.Resolve<SerialServiceNew>();
                    serialService.Init(ownerId, skuId, owner?.SKU_OWNER_ID);
                    if (serialService.IsSerialSku())
                        serialService.CheckHasSerialNo(skuId, new List<string>(), "移动");
                }

                // Runs the injected inventory builder before GeneralInv reads its result; when no
                // builder is set, the null-conditional call does nothing and GeneralInv queries
                // InvAllocateService.
                buildInventoryProcess?.Exceute();
                var moveService = Unity.Resolve<InvMoveServiceNew>();
                // Auto-commit is switched off so the move service leaves committing to this
                // method's final Commit.
                moveService.SetAutoCommit(false);
                var invs = GeneralInv(owner, ownerId, skuId, fromInvInfo, ownerInfo, lotAttribute);
                // Each mode, type and reason falls back to a fixed code when options or the
                // property is null; e.g. with options == null the header becomes RFMove / Normal /
                // Optimize, and moveReasonDescr is null.
                var editDTO = new InvMoveDTO
                {
                    ownerid = ownerId,
                    moveModeSc = options?.MoveModeSC ?? "RFMove",
                    moveTypeSc = options?.MoveTypeSC ?? "Normal",
                    moveReasonSc = options?.MoveReasonSC ?? "Optimize",
                    moveReasonDescr = options?.MoveReasonDescr,
                };
                // GenerateByInvs returns a pair: Item1 is the header edit data and Item2 is the
                // detail list, and both go straight into CreateAndOneClickConfirm.
                var data = moveService.GenerateByInvs(editDTO, invs, toInvInfo, udf, moveQty);
                // Creates the move and confirms it in one call; the returned move id is what this
                // method returns to the caller.
                var moveId = moveService.CreateAndOneClickConfirm(data.Item1, data.Item2);
                // The additional process sees moveService.PickDetails, which is filled by the
                // create-and-confirm call above, so it must run after it.
                additionalProcess?.Exceute(moveService.PickDetails);

                // The callback given to Commit starts an asynchronous task in a fresh
                // TaskContextWithWh and resolves MessageTool there to send the event log, outside
                // this request's context.
                AppServiceCommon.Commit(this, () =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        }
                    );
                });

                return moveId;
            }
            finally
            {
                // Runs on both success and exception, so the SKU lock is released even when
                // validation or creation throws.
                lockManager?.Dispose();
            }
        }

        /// <summary>
        /// 构建边唯一键
        /// </summary>
        /// <param name="fromInvInfo"></param>
        /// <returns></returns>
        private string BuildInvUniqueKey(InvKey fromInvInfo)
        {
            //构建唯一键
            var columnNames = typeof(InvKey).GetProperties().Select(n => n.Name).ToList();
            // The key is built from every public property name of InvKey found by reflection, so
            // adding a property to InvKey changes the key and therefore which requests share the
            // CreateInvMoveOrder lock.
            return CommonMethod.GenerateUniqueKey(fromInvInfo, columnNames.ToArray());
        }

        /// <summary>
        /// Runs only when IsWholeLpnMove is true. It requires all stock at the source to be free,
        /// and no open stock-up, replenishment or shipping pick at the source location may touch
        /// any of the SKUs being moved.
        /// </summary>
        private void CheckWholeLpn(List<vinventory> invs, InvKey fromInvInfo, InvMoveOptions options)
        {
            if (options?.IsWholeLpnMove == true)
            {
                // Compares totals rather than each row; e.g. INV_QTY 10 against AVAILABLE_QTY 8
                // throws, and a null AVAILABLE_QTY counts as 0, so 10 against null also throws.
                if (invs.Sum(n => n.INV_QTY) != invs.Sum(n => n.AVAILABLE_QTY ?? 0))
                    throw new BusinessException($"{C.R("INV_QTY")}与{C.R("AVAILABLE_QTY")},不一致");

                var cRepo = Unity.Resolve<CrudRepositoryBase>();
                var skuIds = invs.Select(n => n.SKU_ID).Distinct().ToList();

                // Stock-up rows count as blocking while New or PartStockup. Replenishments block
                // unless Complete or Closed, and shipping picks block unless Cancelled, Closed or
                // Shipped.
                int[] stockupStatus = new int[] { (int)OrderStockupStatus.New, (int)OrderStockupStatus.PartStockup };
                string[] replenishmentStatus = new string[] { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() };
                int[] pickStatus = new int[] { (int)OrderStatus.Cancelled, (int)OrderStatus.Closed, (int)OrderStatus.Shipped };
                // All three queries filter on the location from fromInvInfo.LOC and the SKU set,
                // not on the LPN, so a task for the same SKU on another pallet at that location
                // also blocks the move.
                if (cRepo.GetQueryableByQuery<shipping_stockup_detail>(n => n.LOC == fromInvInfo.LOC && skuIds.Contains(n.SKU_ID) && stockupStatus.Contains(n.STOCKUP_STATUS_SC))
                        .Any()
                    || cRepo.GetQueryableByQuery<replenishment>(n => n.FROM_LOC == fromInvInfo.LOC && skuIds.Contains(n.SKU_ID) && !replenishmentStatus.Contains(n.REPLENISHMENT_STATUS_SC))
                        .Any()
                    || cRepo.GetQueryableByQuery<shipping_pick_detail>(n => n.LOC == fromInvInfo.LOC && skuIds.Contains(n.SKU_ID) && !pickStatus.Contains(n.ORDER_STATUS_SC))
                        .Any()
                    )

                    throw new BusinessException($"{C.R("LOC")}{C.R("SKU_ID")}有任务占用，无法移动");
            }

        }

        /// <summary>
        /// 检查序列号
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="ownerInfo"></param>
        /// <param name="options"></param>
        private void CheckSerail(List<vinventory> invs, owner ownerInfo, InvMoveOptions options)
        {
            // Serial-number moves throw NotImplementedException; otherwise every distinct SKU in
            // the inventory list is checked on its own, and one serial-controlled SKU is enough
            // for CheckHasSerialNo to run.
            if (options?.IsSerialMove == true)
            {
                throw new NotImplementedException("不支持序列号移动");
            }
            else
            {
                var serialService = Unity.Resolve<SerialServiceNew>();
                // The same SerialServiceNew instance is re-initialised for each SKU, so each
                // IsSerialSku call reflects only the SKU passed to the most recent Init.
                foreach (var skuId in invs.Select(n => n.SKU_ID).Distinct().ToList())
                {
                    serialService.Init(ownerInfo.OWNER_ID, skuId, ownerInfo?.SKU_OWNER_ID);
                    if (serialService.IsSerialSku())
                        serialService.CheckHasSerialNo(skuId, new List<string>(), "移动");
                }
            }
        }


        /// <summary>
        /// 按照库存信息创建
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="fromInvInfo"></param>
        /// <param name="toInvInfo"></param>
        /// <param name="moveQty"></param>
        /// <param name="udf"></param>
        /// <param name="options"></param>
        public string CreatedInvMoveByInvs(string ownerId, InvKey fromInvInfo, InvKey toInvInfo, decimal? moveQty, UDFSettingDTO udf = null, InvMoveOptions options = null)
        {
            //構建唯一键
            var keyStr = BuildInvUniqueKey(fromInvInfo);

            // Locking on the key of the source inventory means two requests creating moves from
            // the same inventory key in one warehouse run one after the other.
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvCountOprationDesc>("CreateInvMoveOrder", keyStr);
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                lockManager.Lock();

                UnitOfWorkWrap.ProhibitCommit();
                var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
                var owner = ownerInfo.GetOwner(ownerId);
                buildInventoryProcess?.Exceute();
                var moveService = Unity.Resolve<InvMoveServiceNew>();
                moveService.SetAutoCommit(false);
                // An empty SKU id is passed, so without an injected builder the SKU set on
                // InvAllocateService is whatever GetSku returns for string.Empty.
                var invs = GeneralInv(owner, ownerId, string.Empty, fromInvInfo, ownerInfo);
                //检查库存信息
                CheckInv(invs);
                //检查是否整托盘移动
                CheckWholeLpn(invs, fromInvInfo, options);
                //检查托盘明细
                CheckLpnDetail(invs, fromInvInfo, options);
                // The checks run in this order: inventory exists, whole-LPN rules, LPN detail
                // totals, serial rules. The first failure throws a BusinessException and the
                // finally block releases the lock.
                CheckSerail(invs, owner, options);
                var editDTO = new InvMoveDTO
                {
                    ownerid = ownerId,
                    moveModeSc = options?.MoveModeSC ?? "RFMove",
                    moveTypeSc = options?.MoveTypeSC ?? "Normal",
                    moveReasonSc = options?.MoveReasonSC ?? "Optimize",
                    IsGenrateTask = options?.IsGenrateTask ?? "N",
                };
                var data = moveService.GenerateByInvs(editDTO, invs, toInvInfo, udf, moveQty);

                // ProcessStep picks how far the new move is carried; without options it stays at
                // InvMoveStatus.New, so the move is only created.
                var step = options?.ProcessStep ?? (int)InvMoveStatus.New;
                // Unlike OneClickConfirmBySku, this passes the chosen step so the service decides
                // whether to allocate or confirm as well.
                var moveId = moveService.CreateAndOneClickProcess(data.Item1, data.Item2, step);
                additionalProcess?.Exceute(moveService.PickDetails);

                AppServiceCommon.Commit(this, () =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        }
                    );
                });
                return moveId;
            }
            finally
            {
                lockManager?.Dispose();
            }
        }

        // 检查库存信息
        private void CheckInv(List<vinventory> invs)
        {
            // Throws for an empty list; a null list would throw from Any itself, so callers must
            // pass a list.
            if(!invs.Any())
                throw new BusinessException("未匹配到库存");
        }

        /// <summary>
        /// 根据库存信息创建移动明细
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="fromInvInfo"></param>
        /// <param name="toInvInfo"></param>
        /// <param name="moveQty"></param>
        /// <param name="udf"></param>
        public void CreatedInvMoveDetailByInvs(string moveId, InvKey fromInvInfo, InvKey toInvInfo, decimal? moveQty, UDFSettingDTO udf = null, InvMoveOptions options = null)
        {
            // Keyed by the move id, so concurrent detail additions to the same move run one after
            // another.
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvCountOprationDesc>("CreateInvMoveOrderDetail", moveId);
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                lockManager.Lock();

                UnitOfWorkWrap.ProhibitCommit();
                // The header must exist before any inventory is read; a missing move id throws
                // before the builder or the move service is touched.
                var moveOrder = Unity.Resolve<CrudRepositoryBase>().GetByID<inv_move>(moveId);
                if (moveOrder == null)
                {
                    throw new BusinessException($"{C.R("MOVE_ID")}{moveId},不存在");
                }
                var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
                // SKU_OWNER_ID takes precedence over OWNER_ID, and that value is used both for the
                // owner lookup and as the ownerid of the generated details.
                var orderOwner = moveOrder.SKU_OWNER_ID ?? moveOrder.OWNER_ID;
                var owner = ownerInfo.GetOwner(orderOwner);

                buildInventoryProcess?.Exceute();
                var moveService = Unity.Resolve<InvMoveServiceNew>();
                moveService.SetAutoCommit(false);
                var invs = GeneralInv(owner, orderOwner, string.Empty, fromInvInfo, ownerInfo);
                //检查库存信息
                CheckInv(invs);
                //检查是否整托盘移动
                CheckWholeLpn(invs, fromInvInfo, options);
                //检查托盘明细
                CheckLpnDetail(invs, fromInvInfo, options);
                CheckSerail(invs, owner, options);
               
                // Mode, type and reason are copied from the existing header rather than from
                // options, so new details match the move they are added to.
                var editDTO = new InvMoveDTO
                {
                    ownerid = orderOwner,
                    moveModeSc = moveOrder.MOVE_MODE_SC,
                    moveTypeSc = moveOrder.MOVE_TYPE_SC,
                    moveReasonSc = moveOrder.MOVE_REASON_SC,
                };
                var data = moveService.GenerateByInvs(editDTO, invs, toInvInfo, udf, moveQty);

                var step = options?.ProcessStep ?? (int)InvMoveStatus.New;
                // Options are handed to the service here but not in CreatedInvMoveByInvs; this is
                // the only create path that calls SetOptions before processing.
                moveService.SetOptions(options);
                // Only Item2, the details, is used; the header part of the generated pair is
                // dropped because the move already exists.
                moveService.CreateDetailAndOneClickProcess(moveId, data.Item2, step);
                additionalProcess?.Exceute(moveService.PickDetails);

                AppServiceCommon.Commit(this, () =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        }
                    );
                });
            }
            finally
            {
                lockManager?.Dispose();
            }
        }

        /// <summary>
        /// 创建退仓的移动
        /// </summary>
        /// <param name="request"></param>
        public void CreateTROrder(TRInvMoveRequestDTO request)
        {
            // Uses InvMoveTRInService, whose Generate builds both header and details from the
            // request; the lock is keyed by request.MoveId.
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvCountOprationDesc>("InvMoveCreateTROrder", request.MoveId);
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                lockManager.Lock();

                UnitOfWorkWrap.ProhibitCommit();
                buildInventoryProcess?.Exceute();
                var moveService = Unity.Resolve<InvMoveTRInService>();
                moveService.SetAutoCommit(false);
                var data = moveService.Generate(request);
                moveService.CreateAndOneClickConfirm(data.Item1, data.Item2);
                additionalProcess?.Exceute(moveService.PickDetails);
                
                AppServiceCommon.Commit(this, () =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        }
                    );
                });
            }
            finally
            {
                lockManager?.Dispose();
            }
        }

        /// <summary>
        /// 移动单明细生成建议库位
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="lineIds"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        public List<SyncResult> MoveDetailGenerateSuggestLoc(string moveId, List<decimal> lineIds, MoveSuggestLocEditDTO setting)
        {
            // The lock is keyed by move id, so two suggestion runs for the same move never
            // overlap.
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("MoveDetailGenerateSuggestLoc", moveId);
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();
                //生成建议库位
                var processor = Unity.Resolve<MoveDetailGenerateSuggestLocFactory>().Create(setting.SUGGEST_MODE);
                processor.Init(moveId, lineIds, setting);
                var executeResult = processor.Execute();
                // Commits without an event-log callback, unlike the create and confirm methods.
                AppServiceCommon.Commit(this);
                return executeResult;
            }
            finally
            {
                lockManager?.Dispose();
            }
        }

        private void CheckMoveQty(decimal? moveQty) 
        {
            // Only a present value of zero or less fails; e.g. null passes, 0 and -1 throw, 0.5
            // passes.
            if (moveQty.HasValue && moveQty.Value <= 0)
                throw new BusinessException(C.R("InvInfoService_000409"));
        }


        /// <summary>
        /// 初始化处理过程
        /// </summary>
        /// <param name="processor"></param>
        protected void InitProcess(InvMoveFlowAbstratorProcessor processor)
        {
            //初始化相关信息
            var cacheInvMoveRelatedData = Unity.Resolve<CacheInvMoveRelatedData>();
            // Without auto-commit the processors neither commit nor update the header themselves: the
            // batch loops commit each batch, and UpdateMove updates the header once at the end.
            processor.SetRelatedData(cacheInvMoveRelatedData);
            processor.SetIgnoreUpdateOrder(false);
            processor.SetIsAutoCommit(false);
        }
        // processGroupFunc                 处理分组逻辑
        // batchProcessFillAction           批处理适配逻辑
        // batchProcessFunc                 批处理逻辑
        // T 类型                            接收INV_MOVE_PIK_DETAIL
        /// <summary>
        /// 多个移动单尽可能处理
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="moveId"></param>
        /// <param name="processDescr"></param>
        /// <param name="getProcessLineIdFunc"></param>
        /// <param name="processGroupFunc"></param>
        /// <param name="batchProcessFillAction"></param>
        /// <param name="batchProcessFunc"></param>
        /// <param name="processor"></param>
        /// <param name="isWholeOrderProcess"></param>
        /// <param name="isDetached"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public List<SyncResult> MoveProcessAsPossible<T, T2>(string moveId, string processDescr, Func<List<T2>> getProcessLineIdFunc,
            Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc,
            Action<List<T>> batchProcessFillAction, Func<List<T>, decimal> batchProcessFunc, InvMoveFlowAbstratorProcessor processor,
            bool isWholeOrderProcess = false, bool isDetached = false)
        {
            // Locks the move under MoveProcessing and collects the work items. It processes them
            // in batches by group and, when the batches moved a positive quantity, updates the
            // move header. Errors are returned as SyncResult entries, not thrown, apart from those
            // raised before processing starts.
            var results = new List<SyncResult>(); //返回信息
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("MoveProcessing", moveId);
            try
            {
                // The same expiry bounds the lock and the cache entry below, and it is passed to
                // the batch loops, which stop starting new batches once IsExpiredSecond reports it
                // reached.
                lockManager.SetExpireTime(1800000);
                lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                lockManager.Lock();

                //获取并发控制
                var cacheManager = Unity.Resolve<CacheManagerEx>();
                // Records processDescr in the cache under MoveProcessingDescr and the move id,
                // kept for the lock's ExpireSecondTime.
                cacheManager.Set(new[] { "MoveProcessingDescr", moveId }, processDescr, lockManager.ExpireSecondTime);

                var processLineIds = getProcessLineIdFunc();
                // An empty work list ends the call with one "N" result for the move, before
                // InitProcess and without touching the header.
                if (!processLineIds.Any())
                {
                    results.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        DATA_ID = moveId,
                        ERROR_MSG = "没有需要处理的信息"
                    });
                    return results;
                }

                //初始化处理过程
                InitProcess(processor);

                dynamic processResult;
                if (isWholeOrderProcess)
                {
                    // Whole-order processing sets detached commit from the caller's isDetached
                    // flag and does not reset it afterwards.
                    UnitOfWorkWrap.SetDetachedCommitted(isDetached); //暂时关闭分离式提交(本身就是长事务) 使用分离式提交
                    processResult = BatchProcessWholeOrder(moveId, processLineIds, processGroupFunc, batchProcessFillAction, batchProcessFunc, cacheManager, lockManager.ExpireSecondTime);
                    results.AddRange(processResult.ProcessResult);
                }
                else
                {
                    // Detached commit turns on only for large jobs; e.g. 150 lines give false and
                    // 250 lines give true, and the setting is reset after the batches.
                    UnitOfWorkWrap.SetDetachedCommitted(processLineIds.Count > 200);
                    processResult = BatchProcess(moveId, processLineIds, processGroupFunc, batchProcessFillAction, batchProcessFunc, cacheManager, lockManager.ExpireSecondTime);
                    results.AddRange(processResult.ProcessResult);
                    UnitOfWorkWrap.ResetDetachedCommitted(); //恢复分离式提交
                }

                // The header is updated only when the batches moved something; e.g. if every batch
                // failed, TotalQty is 0 and the results hold only the batch errors, with no
                // order-level entry.
                if (processResult.TotalQty > 0)
                {
                    //成功
                    var orderResult = new SyncResult() { IS_OK = "Y", DATA_ID = moveId };
                    results.Add(orderResult);
                    //更新订单
                    if (!UpdateMove(moveId, processResult.TotalQty, processor))
                    {
                        // The order-level result added just above is changed in place, so the
                        // caller sees "N" with the header error and not "Y".
                        orderResult.IS_OK = "N";
                        orderResult.ERROR_MSG = "更新主单[" + moveId + "]失败";
                        return results;
                    }
                }
            }
            finally
            {
                lockManager?.Dispose();
            }
            return results;

        }

        /// <summary>
        /// 更新主单信息
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="totalQty"></param>
        /// <param name="processor"></param>
        /// <returns></returns>
        protected bool UpdateMove(string moveId, decimal totalQty, InvMoveFlowAbstratorProcessor processor)
        {
            try
            {
                // Reloads the cached related data before UpdateMoveOrder so the header is computed
                // from what the batch commits wrote, then commits separately.
                UnitOfWorkWrap.ProhibitCommit();
                //都是可以操作的数据
                processor.RelatedData.Reload();
                //更新主单
                processor.UpdateMoveOrder(totalQty);
                AppServiceCommon.Commit(this);
            }
            catch (Exception ex)
            {
                // Any failure is logged with the serialized exception and turned into false;
                // MoveProcessAsPossible then marks the order result as failed.
                LogEx.LogError($"更新主单[{moveId}]失败:{ex.JsonSerializer()}");
                return false;
            }
            return true;
        }

        /// <summary>Cache key (and atomic-lock name) of the manual move operation that is running.</summary>
        private const string MoveManualProcessingDescr = "MoveManualProcessingDescr";

        /// <summary>
        /// 并发的错误
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="cacheManager"></param>
        /// <returns></returns>
        protected static string GetConcurrencyMsg(string moveId, CacheManagerEx cacheManager)
        {
            // Reads the description cached under MoveManualProcessingDescr and the move id, and
            // falls back to a fixed manual-operation text when nothing is cached; the result is
            // passed through C.R.
            return C.R($"{moveId}正在执行{C.R(cacheManager.Get<string>(nameof(MoveManualProcessingDescr), moveId) ?? "手工操作")},请重试");
        }

        /// <summary>
        /// 批量处理
        /// 1.处理前，根据订单获取可用库存
        /// 2.将可用的库存进行额外处理
        /// 3.分批调用批处理方法
        /// 4.更新缓存
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="receiptId">移动单ID</param>
        /// <param name="processLineIds">工作内容ID</param>
        /// <param name="processGroupFunc">分组函数</param>
        /// <param name="batchProcessFunc">批处理函数</param>
        /// <param name="cacheManager">缓存管理工具</param>
        /// <param name="expireSecondTime">处理时长</param>
        /// <returns></returns>
        protected dynamic BatchProcess<T, T2>(string receiptId, List<T2> processLineIds, Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc,
            Action<List<T>> batchProcessFillAction, Func<List<T>, decimal> batchProcessFunc, CacheManagerEx cacheManager, int expireSecondTime)
        {
            // Each group from processGroupFunc is filled by batchProcessFillAction and then split
            // into batches. For every batch it checks the manual-operation lock and runs
            // batchProcessFunc, then commits and sends messages, and adds the batch quantity to
            // the running total. A failing batch is recorded and the loop moves on, so other
            // batches of the same group still run.
            var processResult = new List<SyncResult>();
            var workContext = Unity.Resolve<CacheOwnerInfo>();

            decimal totalQty = 0;

            // Built once before the loop and passed to every Commit, so all batch commits use the
            // same concurrency message.
            var concurrencyMsg = GetConcurrencyMsg(receiptId, cacheManager);
            //记录开始执行时间
            var startTime = DateTime.Now;
            // Each group is cut into batches of 100 items by BatchProcess<T>, and every batch gets
            // its own commit.
            var bathSize = 100;
            //根据分组逻辑进行分组
            foreach (var detailGroups in processGroupFunc(processLineIds))
            {
                bool isTimeOut = false;
                //获取单个分组的数据
                var details = detailGroups.ToList();

                //额外的信息填充
                batchProcessFillAction(details);

                // GetProcessData is called once per loop pass until IsProcessEnd becomes true.
                var batchProcessor = new BatchProcess<T>(details, bathSize);

                //对当前分组进行批处理逻辑      
                while (!batchProcessor.IsProcessEnd)
                {
                    try
                    {
                        decimal batchQty;
                        var batchData = batchProcessor.GetProcessData();
                        // The atomic lock is only checked with MakesureNoUsing and released
                        // straight away at the end of the using block, before the batch runs;
                        // batchProcessFunc therefore runs outside it.
                        using (var locker = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<InvOperationDesc>(
                            nameof(MoveManualProcessingDescr), receiptId))
                        {
                            //确保 调用 处理过程的时候,锁定资源没有发生变化
                            locker.SetWhId(CommonMethod.GetWhGid(Unity));
                            locker.SetOperatorDescr(cacheManager.Get<string>(nameof(MoveManualProcessingDescr), receiptId));
                            locker.MakesureNoUsing();
                        }

                        //如果不设置分离式提交，那么提交的失败将无法得知
                        UnitOfWorkWrap.ProhibitCommit();

                        //执行批处理逻辑
                        batchQty = batchProcessFunc(batchData);

                        //提交本次处理的结果

                        AppServiceCommon.Commit(this, concurrencyMsg);
                        // Messages go out after each batch's commit, not once at the end.
                        AppServiceCommon.SendMessage(Unity);

                        //统计总分配数量
                        totalQty = totalQty + batchQty;

                        // After a successful batch, running past the expiry stops both the group
                        // loop and the outer loop; batches not yet processed are left for a later
                        // call.
                        if (startTime.IsExpiredSecond(DateTime.Now, expireSecondTime))
                        {
                            isTimeOut = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reset drops the failed batch's pending changes; without a break the
                        // while loop keeps going as long as IsProcessEnd is false.
                        UnitOfWorkWrap.Reset();
                        processResult.Add(new SyncResult() { IS_OK = "N", DATA_ID = receiptId, ERROR_MSG = ex.Message });
                    }
                    if (isTimeOut) break;
                }


                // A timeout in one group also skips every later group.
                if (isTimeOut) break;
            }
            // The anonymous object is returned as dynamic, so callers read ProcessResult and
            // TotalQty by name at run time.
            return new
            {
                ProcessResult = processResult,
                TotalQty = totalQty,
            };
        }

        /// <summary>
        /// 批量处理
        /// 1.单个移动单的明细，必须全部都可以操作；否则处理无法成功
        /// 2.处理前，根据订单获取可用库存
        /// 3.将可用的库存进行额外处理
        /// 4.分批调用批处理方法
        /// 5.更新缓存
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="receiptId">移动单ID</param>
        /// <param name="processLineIds">工作内容ID</param>
        /// <param name="processGroupFunc">分组函数</param>
        /// <param name="batchProcessFunc">批处理函数</param>
        /// <param name="cacheManager">缓存管理工具</param>
        /// <param name="expireSecondTime">处理时长</param>
        /// <returns></returns>
        protected dynamic BatchProcessWholeOrder<T, T2>(string receiptId, List<T2> processLineIds, Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc,
            Action<List<T>> batchProcessFillAction, Func<List<T>, decimal> batchProcessFunc, CacheManagerEx cacheManager, int expireSecondTime)
        {
            // Same flow as BatchProcess, but the manual-operation lock is held while a batch runs
            // and is committed, and the first failure in a group abandons the rest of that group.
            var processResult = new List<SyncResult>();
            var workContext = Unity.Resolve<CacheOwnerInfo>();

            decimal totalQty = 0;

            var concurrencyMsg = GetConcurrencyMsg(receiptId, cacheManager);
            //记录开始执行时间
            var startTime = DateTime.Now;
            var bathSize = 100;
            //根据分组函数 进行分组
            foreach (var detailGroups in processGroupFunc(processLineIds))
            {
                bool isTimeOut = false;
                //获取单个分组的数据
                var details = detailGroups.ToList();

                //额外的信息填充
                batchProcessFillAction(details);

                var batchProcessor = new BatchProcess<T>(details, bathSize);

                while (!batchProcessor.IsProcessEnd) //对当前分组进行批处理逻辑
                {
                    try
                    {
                        //如果不设置分离式提交，那么提交的失败将无法得知
                        UnitOfWorkWrap.ProhibitCommit();
                        // Unlike BatchProcess, processing, commit and message sending all happen
                        // inside this using block, so the atomic lock is held for the whole batch.
                        using (var locker = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<InvOperationDesc>(
                            nameof(MoveManualProcessingDescr), receiptId))
                        {
                            //确保 调用 处理过程的时候,锁定资源没有发生变化
                            locker.SetWhId(CommonMethod.GetWhGid(Unity));
                            locker.SetOperatorDescr(cacheManager.Get<string>(nameof(MoveManualProcessingDescr), receiptId));
                            locker.MakesureNoUsing();
                            //不需要可用数量， 任何时候都可以重新整个移动单
                            decimal batchQty = 0;
                            // batchQty starts at 0 for each batch, so it equals the value that
                            // batchProcessFunc returns.
                            batchQty = batchQty + batchProcessFunc(batchProcessor.GetProcessData());
                            AppServiceCommon.Commit(this, concurrencyMsg);
                            AppServiceCommon.SendMessage(Unity);
                            //统计总分配数量
                            totalQty = totalQty + batchQty;
                        }
                        //过期退出循环
                        if (startTime.IsExpiredSecond(DateTime.Now, expireSecondTime))
                        {
                            isTimeOut = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        //发生异常 发生回滚操作
                        UnitOfWorkWrap.Reset();
                        //返回数据
                        processResult.Add(new SyncResult() { IS_OK = "N", DATA_ID = receiptId, ERROR_MSG = ex.Message });
                        // This break leaves only the inner while; isTimeOut is still false, so the
                        // foreach goes on to the next group.
                        break;
                    }
                    if (isTimeOut) break;
                }

                if (isTimeOut) break;
            }
            // Shape matches BatchProcess so MoveProcessAsPossible can read either result the same
            // way.
            return new
            {
                ProcessResult = processResult,
                TotalQty = totalQty,
            };
        }

        /// <summary>
        /// 获取处理的行信息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="T3"></typeparam>
        /// <param name="orderFilter"></param>
        /// <param name="selectFilter"></param>
        /// <param name="lineIds"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public List<T2> GetProcessLineIds<T, T2, T3>(Expression<Func<T, bool>> orderFilter, Expression<Func<T, T2>> selectFilter, List<T3> lineIds = null, QueryModel query = null)
            where T : class, new()
        {

            // Applies orderFilter first, then an optional LINE_ID Contains condition, then an
            // optional QueryModel. It projects with selectFilter and removes duplicates, and
            // returns a materialised list.
            var repo = Unity.Resolve<CrudRepositoryBase>();
            var inbounds = repo.GetQueryableByQuery(orderFilter);
            if (lineIds != null && lineIds.Any())
            {
                // The LINE_ID condition is added by field name, so T must have a LINE_ID property
                // for a non-empty lineIds to work.
                var wrap = new DefaultLambdaExpression<T>();
                //行明细
                if (lineIds != null && lineIds.Count > 0)
                    wrap.Contains("LINE_ID", lineIds.ToArray());

                //构建查询条件
                if (wrap.HasExpression())
                {
                    Expression<Func<T, bool>> expression = wrap.GetExpression();
                    inbounds = inbounds.Where(expression);
                }
            }

            if (query != null)
            {
                // The QueryModel conditions are applied on top of the earlier filters, so they
                // narrow the result and never widen it.
                inbounds = inbounds.Where(query, string.Empty);
            }
            //目的实施不用预处理，那么分页会发生问题，同时也会发生锁等待超时问题
            return inbounds.Select(selectFilter).Distinct()
            .ToList();
        }

        /// <summary>
        /// Allocates and confirms every move line on one source LPN to a target location, and
        /// optionally a target LPN. Lines still New are allocated first, and lines found Allocated
        /// are then confirmed.
        /// </summary>
        public void AllocateAndConfirmByLpn(string moveId, string fromLpn, string toLoc, string toLpn = null, InvMoveOptions options = null)
        {
            var service = Unity.Resolve<InvMoveServiceNew>();
            // The target location is checked before the move is loaded, so a bad location fails
            // without reading the move.
            service.CheckToLocExists(new List<string> { toLoc });
            var relatedData = Unity.Resolve<CacheInvMoveRelatedData>();
            relatedData.Register(moveId);
            if (relatedData.GetOrder() == null)
            {
                throw new BusinessException($"{C.R("MOVE_ID")}[{moveId}],不存在");
            }
            var details = relatedData.GetDetails();
            // lpnMoveLines is a deferred query over details, so every later check and ForEach
            // re-reads the current MOVE_STATUS_SC of those same objects.
            var lpnMoveLines = details.Where(x => x.LPN_ID == fromLpn);
            if (lpnMoveLines.IsNullOrEmpty())
            {
                throw new BusinessException($"{C.R("LPN_ID")}[{fromLpn}],明细不存在");
            }
            // Rejects any partly allocated or partly confirmed line, and any mix of statuses; e.g.
            // one New line plus one Allocated line throws, while two New lines pass.
            if (lpnMoveLines.Any(x => x.MOVE_STATUS_SC == (int)InvMoveStatus.PartAllocated || x.MOVE_STATUS_SC == (int)InvMoveStatus.PartConfirmed) || lpnMoveLines.Select(x => x.MOVE_STATUS_SC).Distinct().Count() > 1)
            {
                throw new BusinessException($"部分分配/部分确认不支持整单分配并确认");
            }
            // Target location and LPN are written onto the detail objects before the lock and
            // before the service sees them; a blank toLpn keeps each line's existing TO_LPN_ID.
            lpnMoveLines.ForEach(x =>
            {
                x.TO_LOC = toLoc;
                if (!string.IsNullOrWhiteSpace(toLpn))
                {
                    x.TO_LPN_ID = toLpn;
                }
            });
            // The short expiry given here applies only to this move-scoped lock.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>("InvMoveAllocateAndConfirm", moveId))
            {
                lockManager.SetExpireTime(3000);
                lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                lockManager.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                this.preInvMoveProcess?.Exceute();
                service.SetRelatedData(relatedData);
                service.SetOptions(options);
                service.SetDetails(details);
                // The filter limits the service to lines on the source LPN, although SetDetails
                // was given all details of the move.
                service.SetInvMoveDetailFilter(x => x.LPN_ID == fromLpn);
                service.Init(moveId);
                // If every line on the LPN is New they are allocated; the next check re-reads
                // statuses, so the confirm step runs on lines that are Allocated at that point.
                if (lpnMoveLines.All(x => x.MOVE_STATUS_SC == (int)InvMoveStatus.New))
                {
                    service.Allocate(null, false);
                }
                if (lpnMoveLines.All(x => x.MOVE_STATUS_SC == (int)InvMoveStatus.Allocated))
                {
                    // The generated pick details also get the target location and LPN, because the
                    // pick rows are created separately from the detail lines changed earlier.
                    service.PickDetails.ForEach(x =>
                    {
                        x.TO_LOC = toLoc;
                        if (!string.IsNullOrWhiteSpace(toLpn))
                        {
                            x.TO_LPN_ID = toLpn;
                        }
                    });
                    service.Confirm();
                }
                // Receives the service's PickDetails as they stand after allocate and confirm.
                additionalProcess?.Exceute(service.PickDetails);
                AppServiceCommon.Commit(this, () =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    }
                    );
                });
            }
        }

        /// <summary>
        /// 根据货主 sku状态将移动单分配
        /// </summary>
        /// <param name="moveId">移动单号</param>
        /// <param name="lineIds">移动单明细ID</param>
        public List<SyncResult> AutoAllocateAsPossible(string moveId, List<decimal> lineIds = null)
        {
            // Finds lines that still have unallocated, unconfirmed quantity and groups them by
            // SKU. It caches the outbound SKU data for each group, then allocates batch by batch
            // under an owner-and-SKU lock through AllocateProcessor.
            var _repo = Unity.Resolve<CrudRepositoryBase>();
            var _processor = Unity.Resolve<AllocateProcessor>();
            var _relatedData = Unity.Resolve<CacheInvMoveRelatedData>();
            _relatedData.Register(moveId);
            var _moveOrder = _relatedData.GetOrder();

            // A line qualifies while MOVE_QTY is greater than allocated plus confirmed; e.g. 10
            // against 4 + 3 qualifies, 10 against 6 + 4 does not. Passing no lineIds selects the
            // whole move and switches to whole-order mode.
            return MoveProcessAsPossible(moveId,
                 "批量移动分配",
                 () => { return GetProcessLineIds<inv_move_detail, decimal, decimal>(n => n.MOVE_ID == moveId && n.MOVE_QTY > n.MOVE_ALLOCATED_QTY + n.MOVE_CONFIRM_QTY, q => q.LINE_ID, lineIds); }
                 ,
                 lineIds =>
                 {
                     // Grouping by SKU means every batch passed to the processor holds lines of
                     // one SKU.
                     return _relatedData.GetDetails(lineIds).GroupBy(n => n.SKU_ID);
                 }
                 ,
                 details =>
                 {
                     if (!details.Any())
                         return;
                     var skus = details.Select(n => n.SKU_ID).Distinct().ToArray();
                     // Caches the SKU data for the group under the move's SKU_OWNER_ID, or under
                     // OWNER_ID when that is null; an empty group returns early.
                     CacheOwnerInfoExtensions.CacheOutboundSkuInfos(Unity.Resolve<CacheOwnerInfo>(), _moveOrder.SKU_OWNER_ID ?? _moveOrder.OWNER_ID, skus);
                 },
                 (data) =>
                 {
                     var inv = data.First();
                     // The lock uses the owner and SKU of the first record in the batch; the rest
                     // of the batch shares that SKU because of the grouping.
                     using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("InvMove", inv.SKU_OWNER_ID, skuId: inv.SKU_ID))
                     {
                         locker.SetExpireTime(3000);
                         locker.SetWhId(CommonMethod.GetWhGid(Unity));
                         locker.Lock();
                         _processor.SetIsAutoCommit(false);
                         _processor.SetIgnoreUpdateOrder(false);
                         _processor.SetRelatedData(_relatedData);
                         _processor.SetProcessData(data);
                         _processor.Exceute(_relatedData.OrderId);
                         // The batch quantity is the sum of MOVE_QTY over the processor's Data,
                         // with null read as 0; a batch total of 0 adds nothing to TotalQty.
                         return _processor.Data.Sum(s => s.MOVE_QTY).GetValueOrDefault();
                     }
                 }
                 , _processor
                 ,
                 lineIds == null
                );
        }


        /// <summary>
        /// Cancels allocations by taking inv_move_pick_detail rows in New status, limited by
        /// LINE_ID when lineIds is given, otherwise by GUID when guids is given. It groups them by
        /// SKU and cancels batch by batch through AllocateProcessor.Cancel.
        /// </summary>
        public List<SyncResult> AutoCancelAllocateAsPossible(string moveId, List<decimal> lineIds = null, List<string> guids = null)
        {

            var _repo = Unity.Resolve<CrudRepositoryBase>();
            var _processor = Unity.Resolve<AllocateProcessor>();
            var _relatedData = Unity.Resolve<CacheInvMoveRelatedData>();
            // Related data is limited to the given lines; with lineIds null the filter passes
            // every line, so the whole move is registered.
            _relatedData.Register(moveId, d => (lineIds == null || lineIds.Contains(d.LINE_ID)));  
            var _moveOrder = _relatedData.GetOrder();

            return MoveProcessAsPossible(moveId,
                 "取消移动分配",
                 () =>
                 {
                     var query = new QueryModel();
                     if (lineIds != null)
                         query.Items.Add(new ConditionItem
                         {
                             Field = "LINE_ID",
                             Method = QueryMethod.Contain,
                             Value = lineIds.ToArray(),
                         });
                     else if (guids != null)
                         query.Items.Add(new ConditionItem
                         {
                             Field = "GUID",
                             Method = QueryMethod.Contain,
                             Value = guids.ToArray(),
                         });

                     // The work items are pick GUIDs, not line ids; LINE_ID wins when both lists
                     // are given, and guids is then ignored.
                     return GetProcessLineIds<inv_move_pick_detail, string, string>(n => n.MOVE_ID == moveId && n.MOVE_STATUS_SC == (int)InvMoveStatus.New, q => q.GUID, query: query);
                 },
                 guids =>
                 {
                     // The group step loads the pick rows for the GUIDs from the cached related
                     // data and groups them by SKU.
                     return _relatedData.GetPicks(q => guids.Contains(q.GUID)).GroupBy(n => n.SKU_ID);
                 },
                 details =>
                 {
                     if (!details.Any())
                         return;
                     var skus = details.Select(n => n.SKU_ID).Distinct().ToArray();
                     CacheOwnerInfoExtensions.CacheOutboundSkuInfos(Unity.Resolve<CacheOwnerInfo>(), _moveOrder.SKU_OWNER_ID ?? _moveOrder.OWNER_ID, skus);
                 },
                 data =>
                 {
                     
                     var inv = data.First();
                     using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("InvMove", inv.SKU_OWNER_ID, skuId: inv.SKU_ID))
                     {
                         locker.SetExpireTime(3000);
                         locker.SetWhId(CommonMethod.GetWhGid(Unity));
                         locker.Lock();
                         _processor.SetIsAutoCommit(false);
                         _processor.SetIgnoreUpdateOrder(false);
                         _processor.SetRelatedData(_relatedData);
                         _processor.SetCancelProcessData(data);//加锁后写
                         // Cancel is called after SetCancelProcessData under the owner-and-SKU
                         // lock, so the data it works on is set only while the lock is held.
                         _processor.Cancel(_relatedData.OrderId);
                         return _processor.Data.Sum(s => s.MOVE_QTY).GetValueOrDefault();
                     }
                 }
                 , _processor,
                 lineIds == null && guids == null
                );
        }
        /// <summary>
        /// Confirms New pick rows, chosen by LINE_ID or GUID as in the cancel method, batch by
        /// batch through ConfirmProcessor under an owner-and-SKU lock.
        /// </summary>
        public List<SyncResult> AutoConfirmAsPossible(string moveId, List<decimal> lineIds = null, List<string> guids = null)
        {

            var _repo = Unity.Resolve<CrudRepositoryBase>();
            var _processor = Unity.Resolve<ConfirmProcessor>();
            var _relatedData = Unity.Resolve<CacheInvMoveRelatedData>();
            _relatedData.Register(moveId, d => (lineIds == null || lineIds.Contains(d.LINE_ID))); 
            var _moveOrder = _relatedData.GetOrder();

            // Whole-order mode here depends only on lineIds being null, so a call limited by guids
            // alone still runs in whole-order mode.
            return MoveProcessAsPossible(moveId,
                 "批量移动确认",
                 () =>
                 {
                     var query = new QueryModel();
                     if (lineIds != null)
                         query.Items.Add(new ConditionItem
                         {
                             Field = "LINE_ID",
                             Method = QueryMethod.Contain,
                             Value = lineIds.ToArray(),
                         });
                     else if (guids != null)
                         query.Items.Add(new ConditionItem
                         {
                             Field = "GUID",
                             Method = QueryMethod.Contain,
                             Value = guids.ToArray(),
                         });

                     // Only pick rows in New status are candidates for confirmation.
                     return GetProcessLineIds<inv_move_pick_detail, string, string>(n => n.MOVE_ID == moveId && n.MOVE_STATUS_SC == (int)InvMoveStatus.New, q => q.GUID, query: query);
                 },
                 guids =>
                 {
                     return _relatedData.GetPicks(q => guids.Contains(q.GUID)).GroupBy(n => n.SKU_ID);
                 },
                 details =>
                 {
                     if (!details.Any())
                         return;

                     var skus = details.Select(n => n.SKU_ID).Distinct().ToArray();
                     CacheOwnerInfoExtensions.CacheOutboundSkuInfos(Unity.Resolve<CacheOwnerInfo>(), _moveOrder.SKU_OWNER_ID ?? _moveOrder.OWNER_ID, skus);
                 },
                 data =>
                 {
                     var inv = data.First();
                     using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("InvMove", inv.SKU_OWNER_ID, skuId: inv.SKU_ID))
                     {
                         locker.SetExpireTime(3000);
                         locker.SetWhId(CommonMethod.GetWhGid(Unity));
                         locker.Lock();
                         _processor.SetIsAutoCommit(false);
                         _processor.SetIgnoreUpdateOrder(false);
                         _processor.SetRelatedData(_relatedData);
                         _processor.SetProcessData(data);//加锁后写
                         // Exceute is given the order id from the related data, which was
                         // registered for moveId at the start of the method.
                         _processor.Exceute(_relatedData.OrderId);
                         return _processor.Data.Sum(s => s.MOVE_QTY).GetValueOrDefault();
                     }
                 }
                 , _processor,
                 lineIds == null
                );
        }

        /// <summary>
        /// Runs the move service's Repair for one move under a MoveRepair lock with a long expiry.
        /// </summary>
        public void Repair(string moveId)
        {

            using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("MoveRepair", moveId))
            {
                locker.SetExpireTime(300000);
                locker.SetWhId(CommonMethod.GetWhGid(Unity));
                locker.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var moveService = Unity.Resolve<InvMoveServiceNew>();

                moveService.Init(moveId);
                moveService.Repair();

                // ResetCommit comes before Commit, and Commit is called directly on UnitOfWorkWrap
                // rather than through AppServiceCommon, so no event log is sent.
                UnitOfWorkWrap.ResetCommit();
                UnitOfWorkWrap.Commit();
            }
        }

        /// <summary>
        /// 按照库存维度的一键确认
        /// </summary>
        /// <param name="fromInvInfo"></param>
        /// <param name="toInvInfo"></param>
        /// <param name="moveQty"></param>
        /// <param name="udf"></param>
        /// <param name="options"></param>
        public string OneClickConfirmByInvs(InvKey fromInvInfo, InvKey toInvInfo, decimal? moveQty, UDFSettingDTO udf = null, InvMoveOptions options = null)
        {
            // Uses the GenerateUniqueKey overload without a column list, unlike BuildInvUniqueKey.
            var keyStr = CommonMethod.GenerateUniqueKey(fromInvInfo);
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvCountOprationDesc>("InvMoveOneClickConfirm", keyStr);
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                lockManager.Lock();

                UnitOfWorkWrap.ProhibitCommit();
                buildInventoryProcess?.Exceute();
                var moveService = Unity.Resolve<InvMoveServiceNew>();
                var serialProcessor = Unity.Resolve<InvMoveSerialProcessor>();
                var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
                moveService.SetAutoCommit(false);
                // Reads the injected builder directly, so SetBuildInventoryProcess must have been
                // called; there is no InvAllocateService fallback on this path.
                var invs = buildInventoryProcess.GetVinventories();
                //库存存在
                CheckInv(invs);
                // The pre-step runs on the found inventory before the owner check, so it can act
                // on rows that the owner check would then reject.
                vinvPreProcess?.Exceute(invs);
                //检查货主是否一致
                CheckUniqueOwner(fromInvInfo, invs);
                // The owner is taken from the first row; CheckUniqueOwner has already made sure
                // all rows share it.
                var ownerId = invs.First().OWNER_ID;
                var owner = ownerInfo.GetOwner(ownerId);


                var editDTO = GenerateMoveDTO(options, ownerId);
                // With no quantity given, the whole available stock moves; e.g. AVAILABLE_QTY 5,
                // null and 3 gives 8, since Sum skips nulls.
                if (!moveQty.HasValue) moveQty = invs.Sum(s => s.AVAILABLE_QTY);
                var data = moveService.GenerateByInvs(editDTO, invs, toInvInfo, udf, moveQty);
                // The move is carried straight to Confirmed.
                var moveId = moveService.CreateAndOneClickProcess(data.Item1, data.Item2, (int)InvMoveStatus.Confirmed);


                //序列号处理
                serialProcessor.Init(options, moveService.Details);
                //成功生成序列号明细
                var serialDetails = serialProcessor.GenerateDetails(fromInvInfo.LOC, moveService.Picks, invs);

                // Serial moves run only when GenerateDetails found serials for the source
                // location; otherwise only the plain move is committed.
                if (!serialDetails.IsEmpty())
                {
                    serialProcessor.SetProcessData(serialDetails);
                    serialProcessor.Move(serialDetails, toInvInfo, options);
                }


                additionalProcess?.Exceute(moveService.PickDetails);

                AppServiceCommon.Commit(this, () =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        }
                    );
                });

                return moveId;
            }
            finally
            {
                lockManager?.Dispose();
            }
        }

        /// <summary>
        /// 构建InvMove参数
        /// </summary>
        /// <param name="options"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private static InvMoveDTO GenerateMoveDTO(InvMoveOptions options, string ownerId)
        {
            // Builds a move header with the same fallback codes as the other create methods;
            // IsGenrateTask defaults to "N".
            return new InvMoveDTO
            {
                ownerid = ownerId,
                moveModeSc = options?.MoveModeSC ?? "RFMove",
                moveTypeSc = options?.MoveTypeSC ?? "Normal",
                moveReasonSc = options?.MoveReasonSC ?? "Optimize",
                IsGenrateTask = options?.IsGenrateTask ?? "N"
            };
        }

        /// <summary>
        /// 检查一个库存的货主是否有多个
        /// </summary>
        /// <param name="fromInvInfo"></param>
        /// <param name="invs"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckUniqueOwner(InvKey fromInvInfo, List<vinventory> invs)
        {
            // One distinct owner passes; two or more throw, and the message names the LPN from
            // fromInvInfo.
            if (invs.Select(s => s.OWNER_ID).Distinct().Count() > 1)
                throw new BusinessException($"托盘[{fromInvInfo.LPN_ID}]暂不支持多货主移动");
        }

        /// <param name="serialNos"></param>
        /// <param name="invKey"></param>
        public void OneClickConfirmBySerials(List<string> serialNos, InvKey invKey, InvMoveOptions options = null)
        {
            // Moves the given serial numbers to invKey by building one move from per-serial
            // details. Details that share inventory are merged, the move is created and confirmed,
            // and each serial is then tied to its move line before the serial move runs.
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOprationDesc>("OneClickConfirmBySerials");
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                foreach (var serial in serialNos)
                {
                    // The same lock manager is re-initialised and locked for each serial, so every
                    // listed serial is locked before any work starts.
                    lockManager.Init(serial);
                    lockManager.Lock();
                }

                UnitOfWorkWrap.ProhibitCommit();
                var serialService = Unity.Resolve<SerialServiceNew>();
                var moveService = Unity.Resolve<InvMoveServiceNew>();
                moveService.SetAutoCommit(false);
                var details = serialService.GenerateDetails(serialNos);
                // The owner comes from the first serial detail; with no details it is null.
                var ownerId = details.FirstOrDefault()?.OWNER_ID;
                var editDTO = new InvMoveDTO
                {
                    ownerid = ownerId,
                    moveModeSc = "RFMove",
                    moveTypeSc = "Normal",
                    moveReasonSc = "Optimize",
                };


                //移动明细(库存匹配)
                var moveDetails = new List<InvMoveDetailDTO>();
                var invs = serialService.SearchInvs(serialNos, options);
                //维护序列号和UDF的关系
                var serialRelations = new Dictionary<UDFSettingDTO, string>();
                foreach (var detail in details)
                {
                    // A fresh UDFSettingDTO per serial is used as the dictionary key that later
                    // links each generated detail back to its serial number.
                    var udf = new UDFSettingDTO();
                    serialRelations.Add(udf, detail.SERIAL_NO);
                    var moveQty = serialService.GetSerialNoQty(detail.SERIAL_NO);
                    var matchInvs = new List<vinventory>();
                    //匹配到唯一可用的库存
                    var matchInv = serialService.MatchInvs(detail.SERIAL_NO, invs, options)
                        .FirstOrDefault(n => moveService.GetAvailableQty(n) >= moveQty);
                    if (matchInv != null)
                        matchInvs.Add(matchInv);
                    // Only the first generated detail per serial is kept.
                    moveDetails.Add(moveService.GenerateDetailByInvs(editDTO, matchInvs, invKey, moveQty, udf).FirstOrDefault());
                }

                //序列号关联的UDF关系
                var unionSerialRelations = new Dictionary<UDFSettingDTO, List<UDFSettingDTO>>();
                //服务包合并仓库库存相同的明细 
                moveDetails = moveService.UnionDetailByInv(moveDetails,
                    ((dtoInvMoveDetailDTO, list) =>
                    {
                        // For each merged detail, records its UDF together with the UDFs of the
                        // details merged into it, so SetOrderAndLineId can find every serial
                        // behind one line.
                        unionSerialRelations.Add(dtoInvMoveDetailDTO.UDF, list.Select(n => n.UDF).ToList());
                    })
                );
                var data = moveService.Generate(editDTO, moveDetails);

                var moveId = moveService.CreateAndOneClickConfirm(data.Item1, data.Item2);
                // Runs after creation, because the LINE_ID values it copies onto the serial
                // details exist only once the move lines are created.
                SetOrderAndLineId(details, moveId, data.Item2, serialRelations, unionSerialRelations);
                serialService.SetProcessData(details);
                serialService.Move(details, invKey, options);
                AppServiceCommon.Commit(this);
            }
            finally
            {
                lockManager?.Dispose();
            }
        }

        /// <summary>
        /// 设置序列明细与单据明细的关系
        /// <para></para>
        /// </summary>
        /// <para>1.单据明细，有序列和没序列：在序列表中没有对应的单据ID和单据明细ID；##看来貌似最初的设计就是这样，没找到可以处理的地方</para>
        /// <para>2.单据明细，有序列：在序列表中有对应的单据ID和单据明细ID；##需要处理</para>
        /// <para>3.单据明细，没有序列：在序列表中没有对应的单据ID和单据明细ID；##看起来不需要处理(确认的时候，还需要重新清空单据明细ID，不然会反向匹配上去)</para>
        /// <para>详情请看 SCM.WMS7.Service.Moves.MoveDetailSerialProcessor#CheckDetails</para>
        /// <para>如果不处理，会发生异常 “单据明细ID未确定” </para>
        /// <param name="serialDetails"></param>
        /// <param name="moveId"></param>
        /// <param name="item2"></param>
        /// <param name="serialRelations"></param>
        /// <param name="unionSerialRelations"></param>
        private void SetOrderAndLineId(List<SerialDetail> serialDetails, string moveId, List<InvMoveDetailEditDTO> item2, Dictionary<UDFSettingDTO, string> serialRelations, Dictionary<UDFSettingDTO, List<UDFSettingDTO>> unionSerialRelations)
        {
            foreach (var item in item2)
            {
                var serialNos = unionSerialRelations[item.UDF].Select(n => serialRelations[n]).ToList();
                foreach (var serialDetail in serialDetails.Where(n => serialNos.Contains(n.SERIAL_NO)))
                {
                    serialDetail.ORDER_ID = moveId;
                    serialDetail.LINE_ID = item.LINE_ID;
                }
            }
        }

        /// <summary>
        /// Only when IsCheckLpnDetail is true: the QTY total of lpn_detail rows on the source LPN
        /// in ShipShipped status must equal the available total; e.g. 12 against 10 throws.
        /// </summary>
        private void CheckLpnDetail(List<vinventory> invs, InvKey fromInvInfo, InvMoveOptions options)
        {
            if (options?.IsCheckLpnDetail == true)
            {
                var cRepo = Unity.Resolve<CrudRepositoryBase>();
                var lpnDetailQty = cRepo.GetQueryableByQuery<lpn_detail>(n => fromInvInfo.LPN_ID == n.TO_LPN_ID && n.STATUS == LpnDetailStatus.ShipShipped.Ordinal()).Sum(n => n.QTY);
                if (lpnDetailQty != invs.Sum(n => n.AVAILABLE_QTY))
                    throw new BusinessException($"{C.R("LPN_DETAIL")}{C.R("QTY")}不匹配，无法移动");
            }
        }

        /// <summary>
        /// Locks every GUID, passes them to the service and commits with SendEventMessage; unlike
        /// most methods here, it does not call ProhibitCommit first.
        /// </summary>
        public void ReceiveTask(List<string> guids)
        {
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>("InvMoveReceiveTask");
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var guid in guids)
                {
                    lockManager.Init(guid);
                    lockManager.Lock();
                }
                var service = Unity.Resolve<InvMoveServiceNew>();
                service.SetProcessData(guids);
                service.ReceiveTask();

                AppServiceCommon.Commit(this, () => SendEventMessage());
            }
            finally
            {
                lockManager?.Dispose();
            }
        }

        /// <summary>
        /// 按拣货明细确认移动单
        /// </summary>
        /// <param name="moveIds"></param>
        /// <param name="toInvKey"></param>
        /// <param name="options"></param>
        public void Confirm(List<string> moveIds, InvKeyDTO toInvKey = null, InvMoveOptions options = null)
        {
            // Confirms moves from pick data supplied by generateProcess, which must be set. It
            // registers and confirms each move group in turn and gathers all pick details for one
            // additional step and one commit.
            var service = Unity.Resolve<InvMoveServiceNew>();
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>("InvMoveConfirm");
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var moveId in moveIds)
                {
                    lockManager.Init(moveId);
                    lockManager.Lock();
                }

                UnitOfWorkWrap.ProhibitCommit();
                var relatedData = Unity.Resolve<CacheInvMoveRelatedData>();
                // Items are grouped by Key.MOVE_ID, and each group is turned back into a
                // dictionary with the same keys and values for that move.
                var processData = generateProcess.GetProcessData();
                service.SetRelatedData(relatedData);
                service.SetOptions(options);
                service.SetToInvKey(toInvKey);
                var pickDetails = new List<inv_move_pick_detail>();
                // The service and related data are reused across groups, so Register and Init must
                // come before SetProcessData and Confirm for each move.
                foreach (var moveGroup in processData.GroupBy(n => n.Key.MOVE_ID))
                {
                    relatedData.Register(moveGroup.Key);
                    service.Init(moveGroup.Key);
                    service.SetProcessData(moveGroup.ToDictionary(k => k.Key, v => v.Value));
                    service.Confirm();
                    pickDetails.AddRange(service.PickDetails);
                }

                additionalProcess?.Exceute(pickDetails);

                AppServiceCommon.Commit(this, () => SendEventMessage());
            }
            finally
            {
                lockManager?.Dispose();
            }
        }

        /// <summary>
        /// 整串分配并确认
        /// </summary>
        /// <param name="moveIds"></param>
        /// <param name="skuId"></param>
        /// <param name="options"></param>
        public void AllocateAndConfirm(List<string> moveIds, string skuId, InvMoveOptions options = null)
        {
            // Allocates and then confirms one SKU on each listed move, all in one commit.
            var service = Unity.Resolve<InvMoveServiceNew>();
            var pickDetails = new List<inv_move_pick_detail>();
            var relatedData = Unity.Resolve<CacheInvMoveRelatedData>();

            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>("InvMoveAllocateAndConfirm");
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var moveId in moveIds)
                {
                    // Each lock is keyed by move id plus SKU, so the same SKU on the same move
                    // cannot be processed twice at once.
                    lockManager.Init(moveId, skuId: skuId);
                    lockManager.Lock();
                }

                UnitOfWorkWrap.ProhibitCommit();
                preInvMoveProcess?.Exceute();

                service.SetOptions(options);
                service.SetRelatedData(relatedData);
                // The SKU filter is set once and applies to every move in the loop.
                service.SetInvMoveDetailFilter(x => x.SKU_ID == skuId);
                // Moves are handled in list order; an exception on any move ends the method before
                // the commit.
                foreach (var moveId in moveIds)
                {
                    relatedData.Register(moveId);
                    service.Init(moveId);
                    service.Allocate(null, false);
                    service.Confirm();
                    pickDetails.AddRange(service.PickDetails);
                }

                additionalProcess?.Exceute(pickDetails);

                AppServiceCommon.Commit(this, () =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        }
                    );
                });
            }
            finally
            {
                lockManager?.Dispose();
            }
        }

        /// <summary>
        /// 删除明细--尽可能
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteDetailAsPossible(string moveId, List<decimal> lineIds)
        {
            // Deletes the given lines one by one and keeps going after failures, then updates the
            // header status and commits what succeeded.
            var moveService = Unity.Resolve<InvMoveServiceNew>();
            var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>("DeleteInvMoveDetail", moveId);
            try
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();

                var retList = new List<SyncResult>();
                UnitOfWorkWrap.ProhibitCommit();
                moveService.SetAutoCommit(false);
                moveService.Init(moveId);
                foreach (var lineId in lineIds)
                {
                    try
                    {
                        moveService.DeleteDetail(lineId);
                        moveService.DeleteSerialDetail(lineId);
                        // Success entries carry no DATA_ID, so callers match results to lines by
                        // their order in lineIds.
                        retList.Add(new SyncResult { IS_OK = "Y" });
                    }
                    catch (Exception ex)
                    {
                        retList.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                        LogEx.LogInfo($"{nameof(InvMoveAppService)}.{nameof(DeleteDetailAsPossible)}:{ex.JsonSerializer()}");
                        continue;
                    }
                }
                try
                {
                    // A failure while updating the header status is only logged; the commit still
                    // runs.
                    moveService.UpdateOrderStatusByDelete();
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo($"{nameof(InvMoveAppService)}.{nameof(DeleteDetailAsPossible)}:{ex.JsonSerializer()}");
                }

                AppServiceCommon.Commit(this, () => SendEventMessage());

                return retList;
            }
            finally
            {
                lockManager?.Dispose();
            }
        }

        /// <summary>
        /// 生成移动单保存编辑信息
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="options"></param>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        private InvMoveEditDTO GenerateMoveEditDTO(string ownerId, InvMoveOptions options, InvMoveEditDTO editDTO = null)
        {
            // With an edit DTO, only null fields are filled and the same object is returned
            // changed; e.g. OWNER_ID "X" stays, a null SKU_OWNER_ID becomes ownerId and a null
            // MOVE_MODE_SC becomes options.MoveModeSC or "RFMove".
            if (editDTO != null)
            {
                editDTO.OWNER_ID = editDTO.OWNER_ID ?? ownerId;
                editDTO.SKU_OWNER_ID = editDTO.SKU_OWNER_ID ?? ownerId;
                editDTO.MOVE_MODE_SC = editDTO.MOVE_MODE_SC ?? options?.MoveModeSC ?? "RFMove";
                editDTO.MOVE_TYPE_SC = editDTO.MOVE_TYPE_SC ?? options?.MoveTypeSC ?? "Normal";
                editDTO.MOVE_REASON_SC = editDTO.MOVE_REASON_SC ?? options?.MoveReasonSC ?? "Optimize";
                editDTO.IS_GENERATE_DEVICE_TASK = editDTO.IS_GENERATE_DEVICE_TASK ?? options?.IsGenrateTask ?? "N";
                return editDTO;
            }
            else
            {
                return new InvMoveEditDTO
                {
                    OWNER_ID = ownerId,
                    SKU_OWNER_ID = ownerId,
                    MOVE_MODE_SC = options?.MoveModeSC ?? "RFMove",
                    MOVE_TYPE_SC = options?.MoveTypeSC ?? "Normal",
                    MOVE_REASON_SC = options?.MoveReasonSC ?? "Optimize",
                    IS_GENERATE_DEVICE_TASK = options?.IsGenrateTask ?? "N"
                };
            }

        }

        /// <summary>
        /// 根据货主移动一键确认
        /// </summary>
        /// <param name="editDTO"></param>
        /// <param name="options"></param>
        public void CreatInvMoveOneKeyConfirm(InvMoveOptions options, InvMoveEditDTO editDTO = null)
        {
            // Builds one move per owner from generateInvMoveProcess, then allocates and confirms
            // each, with no lock of its own.
            var service = Unity.Resolve<InvMoveServiceNew>();
            UnitOfWorkWrap.ProhibitCommit();
            preInvMoveProcess?.Exceute();
            var datas = generateInvMoveProcess.GetProcessData();
            service.SetOptions(options);
            service.SetInvMoveInvs(buildInventoryProcess?.GetVinventories());
            var moveDetails = new List<inv_move_pick_detail>();
            // The original owner, SKU owner and move id are saved because GenerateMoveEditDTO
            // writes into editDTO.
            var editOwnerId = editDTO?.OWNER_ID;
            var editSkuOwnerId = editDTO?.SKU_OWNER_ID;
            var editMoveId = editDTO?.MOVE_ID;
            foreach (var owners in datas.GroupBy(x => x.OWNER_ID))//按货主拆分移动单
            {
                if (editDTO != null)
                {
                    // Restores the saved values so each owner starts clean; e.g. with OWNER_ID
                    // null and owners A and B, the first move gets A, the field is reset to null,
                    // and the second move gets B.
                    editDTO.OWNER_ID = editOwnerId;
                    editDTO.SKU_OWNER_ID = editSkuOwnerId;
                    editDTO.MOVE_ID = editMoveId;
                }
                // The service works on the move just created, so CreateDetails, Allocate and
                // Confirm apply to this owner's move.
                service.Create(GenerateMoveEditDTO(owners.Key, options, editDTO));
                service.CreateDetails(owners.ToList());
                service.Allocate(null, false);
                service.Confirm();
                moveDetails.AddRange(service.PickDetails);
            }
            additionalProcess?.Exceute(moveDetails);
            AppServiceCommon.Commit(this, () =>
            {
                TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    }
                );
            });
        }

        /// <summary>
        /// 生成移动单
        /// </summary>
        /// <param name="options"></param>
        public void CreatInvMove(InvMoveOptions options)
        {
            // Creates one move per owner with its details only; nothing is allocated or confirmed,
            // and no pre-step or inventory list is used.
            var service = Unity.Resolve<InvMoveServiceNew>();
            UnitOfWorkWrap.ProhibitCommit();

            var datas = generateInvMoveProcess.GetProcessData();
            service.SetOptions(options);
            foreach (var owners in datas.GroupBy(x => x.OWNER_ID))//按货主拆分移动单
            {
                service.Create(GenerateMoveEditDTO(owners.Key, options));
                service.CreateDetails(owners.ToList());
            }
            AppServiceCommon.Commit(this, () =>
            {
                TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    }
                );
            });
        }

        /// <summary>
        /// 根据货主移动单生成分配
        /// </summary>
        /// <param name="options"></param>
        public void CreatInvMoveOneKeyAllocate(InvMoveOptions options)
        {
            // Same as CreatInvMoveOneKeyConfirm without the confirm step and without an edit DTO:
            // each owner's move is created and allocated.
            var service = Unity.Resolve<InvMoveServiceNew>();
            UnitOfWorkWrap.ProhibitCommit();
            preInvMoveProcess?.Exceute();
            var datas = generateInvMoveProcess.GetProcessData();
            service.SetOptions(options);
            service.SetInvMoveInvs(buildInventoryProcess?.GetVinventories());
            var moveDetails = new List<inv_move_pick_detail>();
            foreach (var owners in datas.GroupBy(x => x.OWNER_ID))//按货主拆分移动单
            {
                service.Create(GenerateMoveEditDTO(owners.Key, options));
                service.CreateDetails(owners.ToList());
                service.Allocate(null, false);
                moveDetails.AddRange(service.PickDetails);
            }
            additionalProcess?.Exceute(moveDetails);
            AppServiceCommon.Commit(this, () =>
            {
                TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    }
                );
            });
        }
        
        /// <summary>
        /// Allocates and confirms one move, or only the given lines, under a move-scoped lock,
        /// optionally pointing the confirm at toInvKey.
        /// </summary>
        public void ManualAllocateAndConfirm(string moveId, List<decimal> lineIds = null, InvMoveOptions options = null, InvKeyDTO toInvKey = null)
        {
            var service = Unity.Resolve<InvMoveServiceNew>();
            var pickDetails = new List<inv_move_pick_detail>();
            var relatedData = Unity.Resolve<CacheInvMoveRelatedData>();
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>("InvMoveAllocateAndConfirm", moveId))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();

                UnitOfWorkWrap.ProhibitCommit();
                preInvMoveProcess?.Exceute();

                service.SetOptions(options);
                service.SetAutoCommit(false);
                service.SetInvMoveInvs(buildInventoryProcess?.GetVinventories());
                // With lineIds given, only those lines are registered, so allocation and
                // confirmation act on them alone.
                if (lineIds != null)
                {
                    relatedData.Register(moveId, x => lineIds.Contains(x.LINE_ID));
                }
                else
                {
                    relatedData.Register(moveId);
                }
                service.SetRelatedData(relatedData);
                service.Init(moveId);
                service.Allocate(null, false);
                // The target key is set after allocation and before Confirm, so it applies only to
                // the confirm step.
                if (toInvKey != null)
                {
                    service.SetToInvKey(toInvKey);
                }
                service.Confirm();
                pickDetails.AddRange(service.PickDetails);

                additionalProcess?.Exceute(pickDetails);

                AppServiceCommon.Commit(this, () =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        }
                    );
                });
            }
        }
    }
}
