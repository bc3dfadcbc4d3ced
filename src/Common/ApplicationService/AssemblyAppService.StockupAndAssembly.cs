/*
 * Runs assembly-order operations: creation, stockup, stockup confirmation, allocation, picking,
 * cancellation, putaway and the final assembly step with serial shipping. Most operations first
 * take a named QuantumLockManagerProxy lock. The lock is keyed by the current warehouse and
 * usually the order id. They then call UnitOfWorkWrap.ProhibitCommit, drive processors and data
 * providers resolved from Unity, and call Commit once the step has run. Batch operations handle
 * each id or detail line in its own try block and turn a failure into an IS_OK "N" SyncResult, so
 * later items still run. Strategy objects held in private fields are set through the Set...
 * methods before an operation, and several are called with null-conditional access, so an unset
 * one skips its step.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.Service;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.ShippingSerialDetail;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.AssemblyOrder;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Idempotent;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor.GenerateProcess;
using SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using WmsAutoMapper;

namespace SCM.WMS7.Service.Common.ApplicationService
{
  /// <summary>
  /// The base class supplies Unity, UnitOfWork and UnitOfWorkWrap. The private fields hold
  /// per-instance strategy objects, so a caller must set them on the same instance before the
  /// operation that reads them.
  /// </summary>
  public class AssemblyAppService : AppServiceBase
  {
    /// <summary>
    /// Stock source handed to the stockup data provider by ManualStockup and AutoStockupAsPossible.
    /// It may stay null, and then null is what the provider receives.
    /// </summary>
    private IAssemblyStockupDataProvides stockupProvides;
    /// <summary>
    /// Supplies both the stockup-detail map and the shipping pick rows for ManualStockupConfirm.
    /// That method uses it with no null check, so SetGenerateStockupConfirmDataProcess must run
    /// first.
    /// </summary>
    private IShippingAllocateDetailGenerateStockupConfirmProcess generateStockupConfirmProcess;
    /// <summary>
    /// Produces allocation input for OnekeyAssemblys. When it also implements
    /// IStockupGenerateShippingAllocateDetailProcess, it replaces the default generator used by
    /// AutoStockupConfirmAsPossible.
    /// </summary>
    private IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess;
    /// <summary>
    /// Builds AssemblyDetailList data for the assemble step. When it is null, OnekeyAssemblys skips
    /// assembly and Assembly carries a null detail list forward.
    /// </summary>
    private IGenerateAssemblyDetailListProcessor generateAssemblyDetailListProcessor;
    /// <summary>
    /// Optional lot builder, run on the detail lists just before they are handed to the assemble
    /// data provider.
    /// </summary>
    private IAssemblyDetailBuildLotProcess assemblyDetailBuildLotProcess;
    /// <summary>
    /// Optional generator of serial details per pick line. When it is null or yields nothing, no
    /// serials are created.
    /// </summary>
    private IGenerateAssemblySerialDetailProcessor generateAssemblySerialDetailProcessor;

    /// <summary>
    /// Only forwards its dependencies to AppServiceBase; every strategy field starts as null.
    /// </summary>
    public AssemblyAppService(
      IWmsWorkContext unity,
      UnitOfWork<Model.Models.scmwmsContext> unitOfWork,
      UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap)
      : base(unity, unitOfWork, unitOfWorkWrap)
    {
    }

    /// <summary>
    /// Like the other Set... methods, this only stores the reference and validates nothing.
    /// </summary>
    public void SetStockupDataProvides(IAssemblyStockupDataProvides stockupProvides)
    {
      this.stockupProvides = stockupProvides;
    }

    /// <summary>
    /// The parameter name does not match the field it fills: this sets
    /// generateStockupConfirmProcess, not generateShippingAllocateDetailProcess.
    /// </summary>
    public void SetGenerateStockupConfirmDataProcess(
      IShippingAllocateDetailGenerateStockupConfirmProcess generateShippingAllocateDetailProcess)
    {
      this.generateStockupConfirmProcess = generateShippingAllocateDetailProcess;
    }

    /// <summary>
    /// Creates an order through AssemblyService without any lock. The header is added first with
    /// IsSaveBomDetail false, so the BOM lines can be stamped with the new id and owner and checked
    /// one by one. The lines are then added in a single call and everything is committed once.
    /// </summary>
    public void Create(
      AssemblyOrderEditDTO order,
      List<AssemblyBomDetailEditDTO> bomDetailList)
    {
      AssemblyService service = this.Unity.Resolve<AssemblyService>();
      // ProhibitCommit precedes all writes, so the header and the BOM lines reach the single
      // Commit at the end together.
      this.UnitOfWorkWrap.ProhibitCommit();
      string assemblyId = service.AddAssemblyOrder(order, new AssemblyOrderParameter()
      {
        IsSaveBomDetail = false
      });
      bomDetailList.ForEach((Action<AssemblyBomDetailEditDTO>) (f =>
      {
        // Each line needs the id returned above, which is why the header has to be added before
        // the lines.
        f.ASSEMBLY_ID = assemblyId;
        f.OWNER_ID = order.OWNER_ID;
        // Each line is checked against service.Order, the header the service holds after
        // AddAssemblyOrder. A line that fails throws, and Commit is never reached.
        service.CheckBomDetailQty(f, service.Order);
      }));
      service.AddAssemblyBomDetails(bomDetailList);
      ((IAppService) this).Commit((Action) null);
    }

    /// <summary>
    /// Confirms picking in full for each order: every pick line, or only those listed in pickIds,
    /// is submitted with PICKED_QTY equal to its ALLOCATED_QTY. Orders are processed independently.
    /// An exception for one order becomes a single "N" result carrying that order id and message,
    /// and the loop goes on.
    /// </summary>
    public List<SyncResult> Pick(
      List<string> ids,
      List<string> pickIds = null,
      UDFSettingDTO udf = null)
    {
      List<SyncResult> r = new List<SyncResult>();
      // The warehouse config is resolved once, then used to build a fresh child container per
      // order, so each order works with its own AssemblyService.
      WHConfigQueryDTO wh = this.Unity.Resolve<WHConfigQueryDTO>();
      foreach (string orderId in ids)
      {
        try
        {
          // Uses the same "AssemblyConfirmPick" lock name as the single-order Pick below, keyed by
          // order id with NoWait. The using block disposes the proxy however the body ends.
          using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AssemblyConfirmPick", orderId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null, (string) null))
          {
            // The warehouse id is set before Lock; every lock in this class follows that order.
            quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
            quantumLockManagerProxy.Lock();
            using (IWorkContextScope whConfig = UnityTool.GetCreateChildContainer<WHConfigQueryDTO>(wh))
            {
              AssemblyService serviceByWhConfig = whConfig.Resolve<AssemblyService>();
              List<assembly_pick_detail> dqDtos = serviceByWhConfig.GetAssemblyPickDetailQueryDto(orderId);
              // Only a non-empty pickIds narrows the lines; otherwise all pick lines of the order
              // are processed.
              if (!StringHelper.IsEmpty((IList) pickIds))
                dqDtos = dqDtos.Where<assembly_pick_detail>((Func<assembly_pick_detail, bool>) (a => pickIds.Contains(a.ASSEMBLY_PICK_ID))).ToList<assembly_pick_detail>();
              // The pick entities are mapped to the query DTOs that ExecuteAssemblyPick takes.
              List<AssemblyPickDetailQueryDTO> queryDtos = WmsAutoMapper.Mapper.Map<List<assembly_pick_detail>, List<AssemblyPickDetailQueryDTO>>(dqDtos, new List<AssemblyPickDetailQueryDTO>());
              queryDtos.ForEach((Action<AssemblyPickDetailQueryDTO>) (f =>
              {
                // The whole allocation is picked: a line allocated 5 is submitted as picked 5.
                // Partial quantities cannot be sent through this method.
                f.PICKED_QTY = f.ALLOCATED_QTY;
                f.UDF = udf;
              }));
              // The service returns its own per-line results, and they are appended unchanged, so
              // one order can add several entries.
              List<SyncResult> collection = serviceByWhConfig.ExecuteAssemblyPick(queryDtos);
              r.AddRange((IEnumerable<SyncResult>) collection);
            }
          }
        }
        catch (Exception ex)
        {
          r.Add(new SyncResult()
          {
            IS_OK = "N",
            DATA_ID = orderId,
            ERROR_MSG = ex.Message
          });
        }
      }
      return r;
    }

    /// <summary>
    /// Cancels allocation for every pick line of each order. A non-blank message from
    /// CancelAllocateAssembly is raised as a BusinessException and reported as an "N" result for
    /// that order. Success is reported once: isFirst lets only the first successful order add a "Y"
    /// entry. So three successful orders yield one "Y", while each failed order still yields its
    /// own "N".
    /// </summary>
    public List<SyncResult> CancelAllocate(List<string> ids)
    {
      List<SyncResult> r = new List<SyncResult>();
      WHConfigQueryDTO wh = this.Unity.Resolve<WHConfigQueryDTO>();
      bool isFirst = false;
      foreach (string orderId in ids)
      {
        try
        {
          using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AssemblyCancelAllocate", orderId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null, (string) null))
          {
            quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
            quantumLockManagerProxy.Lock();
            using (IWorkContextScope whConfig = UnityTool.GetCreateChildContainer<WHConfigQueryDTO>(wh))
            {
              AssemblyService serviceByWhConfig = whConfig.Resolve<AssemblyService>();
              // All pick line ids of the order are collected; this method has no pickIds filter.
              List<string> list = serviceByWhConfig.GetAssemblyPickDetailQueryDto(orderId).Select<assembly_pick_detail, string>((Func<assembly_pick_detail, string>) (s => s.ASSEMBLY_PICK_ID)).ToList<string>();
              string assemblyCancelResult = serviceByWhConfig.CancelAllocateAssembly(list);
              if (!string.IsNullOrWhiteSpace(assemblyCancelResult))
                throw new BusinessException(assemblyCancelResult);
              if (!isFirst)
              {
                r.Add(new SyncResult()
                {
                  IS_OK = "Y"
                });
                isFirst = true;
              }
            }
          }
        }
        catch (Exception ex)
        {
          r.Add(new SyncResult()
          {
            IS_OK = "N",
            DATA_ID = orderId,
            ERROR_MSG = ex.Message
          });
        }
      }
      return r;
    }

    /// <summary>
    /// Cancels picking for all pick lines of each order through CancelAssemblyPick and appends that
    /// call's own results. An exception becomes one "N" entry for that order.
    /// </summary>
    public List<SyncResult> CancelPick(List<string> ids)
    {
      List<SyncResult> r = new List<SyncResult>();
      WHConfigQueryDTO wh = this.Unity.Resolve<WHConfigQueryDTO>();
      foreach (string orderId in ids)
      {
        try
        {
          using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AssemblyCancelPick", orderId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null, (string) null))
          {
            quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
            quantumLockManagerProxy.Lock();
            using (IWorkContextScope whConfig = UnityTool.GetCreateChildContainer<WHConfigQueryDTO>(wh))
            {
              AssemblyService serviceByWhConfig = whConfig.Resolve<AssemblyService>();
              List<string> list = serviceByWhConfig.GetAssemblyPickDetailQueryDto(orderId).Select<assembly_pick_detail, string>((Func<assembly_pick_detail, string>) (s => s.ASSEMBLY_PICK_ID)).ToList<string>();
              List<SyncResult> collection = serviceByWhConfig.CancelAssemblyPick(list);
              r.AddRange((IEnumerable<SyncResult>) collection);
            }
          }
        }
        catch (Exception ex)
        {
          r.Add(new SyncResult()
          {
            IS_OK = "N",
            DATA_ID = orderId,
            ERROR_MSG = ex.Message
          });
        }
      }
      return r;
    }

    /// <summary>
    /// Generates pick tasks for several orders under one rule, in one transaction. A single proxy
    /// created with no key is re-initialised and locked for each order id in turn. All of these
    /// Lock calls finish before ProhibitCommit and the processor run.
    /// </summary>
    public void CreatePickTask(string ruleId, List<string> orderIds)
    {
      try
      {
        // The processor is resolved before any lock is taken.
        AssemblyGeneratePickTaskProcessor generatePickTaskProcessor = this.Unity.Resolve<AssemblyGeneratePickTaskProcessor>();
        using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AssemblyGeneratePickTask", (string) null, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null, (string) null))
        {
          quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
          foreach (string orderId in orderIds)
          {
            // Init points the same proxy at the next order id, and then Lock is called for it.
            quantumLockManagerProxy.Init(orderId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null);
            quantumLockManagerProxy.Lock();
          }
          this.UnitOfWorkWrap.ProhibitCommit();
          // Init must precede Exceute, since it hands the processor the rule and the order ids.
          generatePickTaskProcessor.Init(ruleId, orderIds);
          generatePickTaskProcessor.Exceute();
          ((IAppService) this).Commit((Action) null);
        }
      }
      catch (Exception ex)
      {
        // Logs the full exception with the comma-joined order ids, then rethrows with a bare throw
        // so the caller still sees the original exception and stack trace.
        LogExExt.LogFullException("组装工单" + string.Join(",", (IEnumerable<string>) orderIds) + "生成拣货任务失败:", ex);
        throw;
      }
    }

    /// <summary>
    /// Chooses the generator for stockup confirmation. It is the injected
    /// generateShippingAllocateDetailProcess when that object also implements
    /// IStockupGenerateShippingAllocateDetailProcess. Otherwise a
    /// DefaultStockupGenerateShippingAllocateDetailProcess is resolved from Unity on each read.
    /// </summary>
    private IStockupGenerateShippingAllocateDetailProcess StockupGenerateShippingAllocateDetailProcess => (this.generateShippingAllocateDetailProcess as IStockupGenerateShippingAllocateDetailProcess ?? (IStockupGenerateShippingAllocateDetailProcess) this.Unity.Resolve<DefaultStockupGenerateShippingAllocateDetailProcess>());

    /// <summary>
    /// This one setter feeds both OnekeyAssemblys directly and AutoStockupConfirmAsPossible through
    /// the property above.
    /// </summary>
    public void SetGenerateShippingPickDetailProcess(
      IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess)
    {
      this.generateShippingAllocateDetailProcess = generateShippingAllocateDetailProcess;
    }

    public void SetGenerateAssemblyDetailListProcess(
      IGenerateAssemblyDetailListProcessor generateAssemblyDetailListProcessor)
    {
      this.generateAssemblyDetailListProcessor = generateAssemblyDetailListProcessor;
    }

    /// <summary>
    /// Sets assemblyDetailBuildLotProcess, the lot builder that OnekeyAssemblys and Assembly run
    /// before assembling.
    /// </summary>
    public void SetAssemblyAdditionalProcess(
      IAssemblyDetailBuildLotProcess assemblyDetailBuildLotProcess)
    {
      this.assemblyDetailBuildLotProcess = assemblyDetailBuildLotProcess;
    }

    public void SetGenerateAssemblySerialDetailProcessor(
      IGenerateAssemblySerialDetailProcessor generateAssemblySerialDetailProcessor)
    {
      this.generateAssemblySerialDetailProcessor = generateAssemblySerialDetailProcessor;
    }

    /// <summary>
    /// Stocks up one BOM line of one order, chosen by SKU. Two locks are taken under the
    /// "AssemblyOrderStockup" name. The first is order-wide with NoWait; the second also carries
    /// skuId and retries once. The other stockup operations here take only the order-wide lock.
    /// </summary>
    public void ManualStockup(string assemblyId, string skuId)
    {
      using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<AssemblyOrderOperationDesc>("AssemblyOrderStockup", assemblyId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null))
      {
        quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
        quantumLockManagerProxy.Lock();
        using (FunctionStatusProxyService.QuantumLockManagerProxy innerLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<AssemblyOrderOperationDesc>("AssemblyOrderStockup", assemblyId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId, (string) null))
        {
          innerLock.SetWhId(CommonMethod.GetWhGid(this.Unity));
          innerLock.Lock();
          // IsAutoFillData is switched off before any processor is resolved or run, as in every
          // stockup and confirm method here.
          this.UnitOfWorkWrap.IsAutoFillData = false;
          IAssemblyOrderProcessService serviceInUseProcess = this.Unity.Resolve<IAssemblyOrderProcessService>();
          IAssemblyOrderRelatedData assemblyOrderRelatedData = this.Unity.Resolve<IAssemblyOrderRelatedData>();
          IAssemblyStockupDataProvide dataProvide = this.Unity.Resolve<IAssemblyStockupDataProvide>();
          // IsNewVersion is set before Register, the same order the other stockup methods use.
          assemblyOrderRelatedData.IsNewVersion = true;
          assemblyOrderRelatedData.Register(assemblyId);
          this.UnitOfWorkWrap.ProhibitCommit();
          // The inventory source is validated only when one was supplied through
          // SetStockupDataProvides.
          if (this.stockupProvides?.InvDataProvide != null)
            this.stockupProvides.InvDataProvide.Validate();
          // First throws InvalidOperationException when the order has no BOM line for skuId. If
          // several lines share the SKU, only the first is stocked up.
          assembly_bom_detail assemblyBomDetail = assemblyOrderRelatedData.GetBomDetails().First<assembly_bom_detail>((Func<assembly_bom_detail, bool>) (n => n.SKU_ID == skuId));
          // The provider receives the stock source and the single BOM line, and Stockup reads both
          // after Init.
          dataProvide.SetProvides(this.stockupProvides);
          dataProvide.SetProcessData(new List<assembly_bom_detail>()
          {
            assemblyBomDetail
          });
          serviceInUseProcess.Init(assemblyId);
          serviceInUseProcess.Stockup();
          ((IAppService) this).Commit((Action) null);
        }
      }
    }

    /// <summary>
    /// Stocks up every BOM line that is still short, commits each line on its own, and returns one
    /// result per line with its LINE_ID. A failing line is logged, both the unit of work and the
    /// related-data object are reset, and the next line proceeds. Failures in CheckExist or
    /// CheckHasData, before the loop, escape as exceptions.
    /// </summary>
    public List<SyncResult> AutoStockupAsPossible(string assemblyId)
    {
      using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<AssemblyOrderOperationDesc>("AssemblyOrderStockup", assemblyId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null))
      {
        quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
        quantumLockManagerProxy.Lock();
        this.UnitOfWorkWrap.IsAutoFillData = false;
        IAssemblyOrderProcessService serviceInUseProcess = this.Unity.Resolve<IAssemblyOrderProcessService>();
        IAssemblyOrderRelatedData assemblyOrderRelatedData = this.Unity.Resolve<IAssemblyOrderRelatedData>();
        IAssemblyStockupDataProvide dataProvide = this.Unity.Resolve<IAssemblyStockupDataProvide>();
        assemblyOrderRelatedData.IsNewVersion = true;
        assemblyOrderRelatedData.Register(assemblyId);
        // A line qualifies only when both quantities are present and the BOM quantity exceeds the
        // stockup quantity. For example, BOM 10 with stockup 4 qualifies, 10 with 10 does not, and
        // a null on either side excludes the line.
        List<assembly_bom_detail> list1 = assemblyOrderRelatedData.GetBomDetails().Where<assembly_bom_detail>((Func<assembly_bom_detail, bool>) (n =>
        {
          System.Nullable<Decimal> bomQty = n.ASSEMBLY_BOM_QTY;
          System.Nullable<Decimal> stockupQty = n.STOCKUP_QTY;
          return bomQty.GetValueOrDefault() > stockupQty.GetValueOrDefault() && bomQty.HasValue && stockupQty.HasValue;
        })).ToList<assembly_bom_detail>();
        List<SyncResult> r = new List<SyncResult>();
        serviceInUseProcess.Init(assemblyId);
        serviceInUseProcess.CheckExist();
        dataProvide.SetProvides(this.stockupProvides);
        // Throws a BusinessException when no line qualifies, so a fully stocked order reports an
        // error rather than an empty list.
        this.CheckHasData(assemblyId, (IList) list1.Select<assembly_bom_detail, Decimal>((Func<assembly_bom_detail, Decimal>) (n => n.LINE_ID)).ToList<Decimal>());
        foreach (assembly_bom_detail bomDetail in list1)
        {
          // Register runs at the top of every pass, so each line starts from a freshly registered
          // order, including after the Reset a failed pass performs.
          assemblyOrderRelatedData.Register(assemblyId);
          try
          {
            // Each line gets its own ProhibitCommit and Commit, so a failure on one line does not
            // take back lines already committed.
            this.UnitOfWorkWrap.ProhibitCommit();
            dataProvide.SetProcessData(new List<assembly_bom_detail>()
            {
              bomDetail
            });
            serviceInUseProcess.Stockup();
            ((IAppService) this).Commit((Action) null);
            r.Add(new SyncResult()
            {
              IS_OK = "Y",
              DATA_ID = assemblyId,
              DATA_LINE_ID = bomDetail.LINE_ID.ToString()
            });
          }
          catch (Exception ex)
          {
            LogEx.LogError(ex);
            // Both the unit of work and the related-data object are reset before the next line is
            // tried.
            this.UnitOfWorkWrap.Reset();
            assemblyOrderRelatedData.Reset();
            r.Add(new SyncResult()
            {
              IS_OK = "N",
              DATA_ID = assemblyId,
              DATA_LINE_ID = bomDetail.LINE_ID.ToString(),
              ERROR_MSG = ex.Message
            });
          }
        }
        return r;
      }
    }

    /// <summary>
    /// For each stockup row, confirms the stockup, allocates from the shipping pick rows generated
    /// for that row, then picks that allocation, committing per row. Without guids it takes every
    /// row whose STOCKUP_QTY exceeds PICKED_QTY, for example stocked 8 and picked 3. A row whose
    /// allocation comes back empty is reset and skipped without any result entry, so the result
    /// list can be shorter than the guid list.
    /// </summary>
    public List<SyncResult> AutoStockupConfirmAsPossible(
      string assemblyId,
      List<string> guids)
    {
      using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<AssemblyOrderOperationDesc>("AssemblyOrderStockupConfirm", assemblyId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null))
      {
        quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
        quantumLockManagerProxy.Lock();
        this.UnitOfWorkWrap.IsAutoFillData = false;
        IAssemblyOrderProcessService serviceInUseProcess = this.Unity.Resolve<IAssemblyOrderProcessService>();
        IAssemblyOrderRelatedData assemblyOrderRelatedData = this.Unity.Resolve<IAssemblyOrderRelatedData>();
        IAssemblyStockupConfirmDataProvide dataProvide = this.Unity.Resolve<IAssemblyStockupConfirmDataProvide>();
        IAssemblyAllocateDataProvide assemblyAllocateDataProvide = this.Unity.Resolve<IAssemblyAllocateDataProvide>();
        IAssemblyPickDataProvide assemblyPickDataProvide = this.Unity.Resolve<IAssemblyPickDataProvide>();
        IAssembleDataProvide assembleDataProvide = this.Unity.Resolve<IAssembleDataProvide>();
        assemblyOrderRelatedData.IsNewVersion = true;
        assemblyOrderRelatedData.Register(assemblyId);
        serviceInUseProcess.Init(assemblyId);
        serviceInUseProcess.CheckExist();
        if (StringHelper.IsEmpty((IList) guids))
          guids = assemblyOrderRelatedData.GetStockups().Where<production_stockup_detail>((Func<production_stockup_detail, bool>) (n => n.STOCKUP_QTY > n.PICKED_QTY)).Select<production_stockup_detail, string>((Func<production_stockup_detail, string>) (n => n.GUID)).ToList<string>();
        List<SyncResult> r = new List<SyncResult>();
        // An empty guid list, whether passed in or derived above, throws a BusinessException
        // before any row is touched.
        this.CheckHasData(assemblyId, (IList) guids);
        foreach (string guid in guids)
        {
          assemblyOrderRelatedData.Register(assemblyId);
          try
          {
            this.UnitOfWorkWrap.ProhibitCommit();
            dataProvide.SetProcessData(new List<string>()
            {
              guid
            });
            // Read through the property, so a stockup-capable injected generator takes precedence
            // over the default.
            IStockupGenerateShippingAllocateDetailProcess generateProcess = this.StockupGenerateShippingAllocateDetailProcess;
            // FirstOrDefault yields null when the guid is not among the order's stockups, and the
            // generator then receives null.
            generateProcess.Init(assemblyOrderRelatedData.GetStockups().FirstOrDefault<production_stockup_detail>((Func<production_stockup_detail, bool>) (n => n.GUID == guid)));
            List<ShippingPickDetailQueryDTO> processData = generateProcess.GetProcessData();
            // Per row the calls run in this order: Init, StockupConfirm, Allocate with the
            // generated rows, then Pick with the pick lines Allocate returned.
            serviceInUseProcess.Init(assemblyId);
            serviceInUseProcess.StockupConfirm();
            assemblyAllocateDataProvide.SetProcessData(processData);
            List<assembly_pick_detail> assemblyPickDetailList = serviceInUseProcess.Allocate();
            // With nothing allocated, the confirmation is not committed: the reset discards it and
            // the loop moves to the next guid.
            if (StringHelper.IsEmpty((IList) assemblyPickDetailList))
            {
              this.UnitOfWorkWrap.Reset();
              assemblyOrderRelatedData.Reset();
              continue;
            }
            assemblyPickDataProvide.SetProcessData(assemblyPickDetailList);
            serviceInUseProcess.Pick();
            ((IAppService) this).Commit((Action) null);
            // The success entry carries only the order id, not the guid or a line id.
            r.Add(new SyncResult()
            {
              IS_OK = "Y",
              DATA_ID = assemblyId
            });
          }
          catch (Exception ex)
          {
            LogEx.LogError(ex);
            this.UnitOfWorkWrap.Reset();
            assemblyOrderRelatedData.Reset();
            r.Add(new SyncResult()
            {
              IS_OK = "N",
              DATA_ID = assemblyId,
              ERROR_MSG = ex.Message
            });
          }
        }
        return r;
      }
    }

    /// <summary>
    /// Cancels stockup rows one at a time, committing each and recording failures. It takes the
    /// same "AssemblyOrderStockup" lock name and order key as the stockup methods. Without guids it
    /// selects only rows whose PICKED_QTY equals zero, so rows with any picked quantity are not
    /// touched here.
    /// </summary>
    public List<SyncResult> CancelStockupAsPossible(
      string assemblyId,
      List<string> guids)
    {
      using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<AssemblyOrderOperationDesc>("AssemblyOrderStockup", assemblyId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null))
      {
        quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
        quantumLockManagerProxy.Lock();
        this.UnitOfWorkWrap.IsAutoFillData = false;
        IAssemblyOrderProcessService serviceInUseProcess = this.Unity.Resolve<IAssemblyOrderProcessService>();
        IAssemblyOrderRelatedData assemblyOrderRelatedData = this.Unity.Resolve<IAssemblyOrderRelatedData>();
        IAssemblyCancelStockupDataProvide dataProvide = this.Unity.Resolve<IAssemblyCancelStockupDataProvide>();
        IAssembleDataProvide assembleDataProvide = this.Unity.Resolve<IAssembleDataProvide>();
        assemblyOrderRelatedData.IsNewVersion = true;
        assemblyOrderRelatedData.Register(assemblyId);
        serviceInUseProcess.Init(assemblyId);
        serviceInUseProcess.CheckExist();
        if (StringHelper.IsEmpty((IList) guids))
          guids = assemblyOrderRelatedData.GetStockups().Where<production_stockup_detail>((Func<production_stockup_detail, bool>) (n => n.PICKED_QTY == Decimal.Zero)).Select<production_stockup_detail, string>((Func<production_stockup_detail, string>) (n => n.GUID)).ToList<string>();
        // An empty list, passed in or derived, throws a BusinessException before the loop.
        this.CheckHasData(assemblyId, (IList) guids);
        List<SyncResult> r = new List<SyncResult>();
        foreach (string guid in guids)
        {
          assemblyOrderRelatedData.Register(assemblyId);
          try
          {
            this.UnitOfWorkWrap.ProhibitCommit();
            dataProvide.SetProcessData(new List<string>()
            {
              guid
            });
            serviceInUseProcess.Init(assemblyId);
            serviceInUseProcess.CancelStockup();
            ((IAppService) this).Commit((Action) null);
            r.Add(new SyncResult()
            {
              IS_OK = "Y",
              DATA_ID = assemblyId
            });
          }
          catch (Exception ex)
          {
            LogEx.LogError(ex);
            this.UnitOfWorkWrap.Reset();
            assemblyOrderRelatedData.Reset();
            r.Add(new SyncResult()
            {
              IS_OK = "N",
              DATA_ID = assemblyId,
              ERROR_MSG = ex.Message
            });
          }
        }
        return r;
      }
    }

    /// <summary>
    /// Creates an order with its BOM lines through IAssemblyOrderProcessService and returns its
    /// ASSEMBLY_ID. An idempotency key is derived from the order. When an order id is already
    /// recorded for that key, the method returns that id and creates nothing, so a repeated request
    /// gives the same id. The lock has no order key, since no id exists yet, and it retries once.
    /// </summary>
    public string Create(AssemblyOrderEditDTO order)
    {
      using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<AssemblyOrderOperationDesc>("AssemblyOrderCreate", (string) null, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, (string) null, (string) null))
      {
        quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
        quantumLockManagerProxy.Lock();
        this.UnitOfWorkWrap.ProhibitCommit();
        IIdempotent idempotent = this.Unity.Resolve<IIdempotentFactory>().Create<assembly_order>(order);
        string idempotentKey = idempotent.GetIdempotentKey();
        string orderId = idempotent.GetOrderId(idempotentKey);
        // This early return leaves before Commit, because nothing was written.
        if (!string.IsNullOrEmpty(orderId))
          return orderId;
        IAssemblyOrderProcessService serviceInUseProcess = this.Unity.Resolve<IAssemblyOrderProcessService>();
        serviceInUseProcess.Create(order);
        serviceInUseProcess.CreateBomDetails(order.DETAILS);
        ((IAppService) this).Commit((Action) null);
        return serviceInUseProcess.Order.ASSEMBLY_ID;
      }
    }

    /// <summary>
    /// Closes one order under an "AssemblyOrderClose" lock that retries once, with Init before
    /// Close and a single Commit.
    /// </summary>
    public void Close(string assemblyId)
    {
      using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<AssemblyOrderOperationDesc>("AssemblyOrderClose", assemblyId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, (string) null, (string) null))
      {
        quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
        quantumLockManagerProxy.Lock();
        this.UnitOfWorkWrap.ProhibitCommit();
        IAssemblyOrderProcessService serviceInUseProcess = this.Unity.Resolve<IAssemblyOrderProcessService>();
        serviceInUseProcess.Init(assemblyId);
        serviceInUseProcess.Close();
        ((IAppService) this).Commit((Action) null);
      }
    }

    /// <summary>
    /// Runs create, allocate, pick, serial creation, assemble and serial shipping for each order,
    /// without a lock. All orders share one Commit at the end, so an exception for any order
    /// propagates and nothing reaches that Commit. Each step after creation needs data from the one
    /// before: missing allocation input, no pick lines or no detail lists each end the chain for
    /// that order.
    /// </summary>
    public void OnekeyAssemblys(List<AssemblyOrderEditDTO> datas)
    {
      this.UnitOfWorkWrap.ProhibitCommit();
      IAssemblyOrderProcessService assemblyOrderProcessService = this.Unity.Resolve<IAssemblyOrderProcessService>();
      IAssemblyAllocateDataProvide assemblyAllocateDataProvide = this.Unity.Resolve<IAssemblyAllocateDataProvide>();
      IAssemblyPickDataProvide assemblyPickDataProvide = this.Unity.Resolve<IAssemblyPickDataProvide>();
      IAssembleDataProvide assembleDataProvide = this.Unity.Resolve<IAssembleDataProvide>();
      IAssemblySerialProcessor serialProcessor = this.Unity.Resolve<IAssemblySerialProcessor>();
      IAssemblyOrderRelatedData relatedData = this.Unity.Resolve<IAssemblyOrderRelatedData>();
      foreach (AssemblyOrderEditDTO data in datas)
      {
        assemblyOrderProcessService.Create(data);
        assemblyOrderProcessService.CreateBomDetails(data.ASSEMBLY_ORDER_BOM_DETAILS);
        // EnableCache and Register must follow Create, since the ASSEMBLY_ID exists only after
        // Create has run.
        relatedData.EnableCache();
        relatedData.Register(assemblyOrderProcessService.Order.ASSEMBLY_ID);
        // Null when no generator was set, which skips allocation and everything after it for this
        // order.
        List<ShippingPickDetailQueryDTO> queryDtoList = this.generateShippingAllocateDetailProcess?.GetProcessData();
        if (!StringHelper.IsEmpty((IList) queryDtoList))
        {
          assemblyAllocateDataProvide.SetProcessData(queryDtoList);
          List<assembly_pick_detail> assemblyPickDetailList = assemblyOrderProcessService.Allocate();
          if (!StringHelper.IsEmpty((IList) assemblyPickDetailList))
          {
            assemblyPickDataProvide.SetProcessData(assemblyPickDetailList);
            assemblyOrderProcessService.Pick();
            // Serials are generated from the pick lines and created here, before assembly, but
            // they are shipped only after Assembly has run.
            Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> source = this.generateAssemblySerialDetailProcessor?.GenerateDatas(assemblyPickDetailList);
            List<assembly_serial_detail> assemblySerialDetailList = null;
            if (!StringHelper.IsEmpty((IDictionary) source))
            {
              serialProcessor.SetProcessData(source);
              serialProcessor.Init(assemblyOrderProcessService.Order.ASSEMBLY_ID);
              assemblySerialDetailList = serialProcessor.CreateSerials();
            }
            // Detail lists are generated from the same pick lines, and assembly happens only when
            // this yields data.
            List<AssemblyDetailList> assemblyDetailLists = this.generateAssemblyDetailListProcessor?.GenerateDatas(assemblyPickDetailList);
            if (!StringHelper.IsEmpty((IList) assemblyDetailLists))
            {
              // Lots are built, when a builder is set, before the lists go to the assemble
              // provider.
              this.assemblyDetailBuildLotProcess?.BuildLot(assemblyDetailLists);
              assembleDataProvide.SetProcessData(assemblyDetailLists);
              assemblyOrderProcessService.Assembly();
              if (assemblySerialDetailList != null && assemblySerialDetailList.Count > 0)
              {
                SerialServiceNew serialServiceNew = this.Unity.Resolve<SerialServiceNew>();
                serialServiceNew.SetIsNotCheckInvSerialStatus(true);
                // Serials are shipped in groups sharing one OWNER_ID and SKU_ID, because Init
                // takes a single owner and SKU. For example, serials for owner A with SKU 1 and
                // owner A with SKU 2 give two Init, SetProcessData and Shipping rounds.
                foreach (var group in from n in assemblySerialDetailList
                                      group n by new
                                      {
                                        OWNER_ID = n.OWNER_ID,
                                        SKU_ID = n.SKU_ID
                                      })
                {
                  serialServiceNew.Init(group.Key.OWNER_ID, group.Key.SKU_ID, null);
                  serialServiceNew.SetProcessData(group.Cast<IShippingSerialDetail>().ToList<IShippingSerialDetail>());
                  serialServiceNew.Shipping();
                }
              }
            }
          }
        }
      }
      ((IAppService) this).Commit((Action) null);
    }

    /// <summary>
    /// Assembles one order, using existing serial details chosen by serialNos plus any serials
    /// newly generated from the detail list. Unlike OnekeyAssemblys, the serials are shipped before
    /// the assemble step. Everything is committed together at the end.
    /// </summary>
    public void Assembly(string assemblyId, List<string> serialNos = null)
    {
      using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<AssemblyOrderOperationDesc>("Assembly", assemblyId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null))
      {
        quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
        quantumLockManagerProxy.Lock();
        this.UnitOfWorkWrap.ProhibitCommit();
        IAssemblyOrderProcessService serviceInUseProcess = this.Unity.Resolve<IAssemblyOrderProcessService>();
        IAssembleDataProvide assembleDataProvide = this.Unity.Resolve<IAssembleDataProvide>();
        IAssemblySerialProcessor assemblySerialProcessor = this.Unity.Resolve<IAssemblySerialProcessor>();
        IAssemblyOrderRelatedData orderRelatedData = this.Unity.Resolve<IAssemblyOrderRelatedData>();
        orderRelatedData.Register(assemblyId);
        // Null when no detail-list generator is set; that null is then passed to the serial
        // generator, the lot builder and the assemble provider.
        AssemblyDetailList assemblyDetailList = this.generateAssemblyDetailListProcessor?.GenerateData();
        List<assembly_serial_detail> source = new List<assembly_serial_detail>();
        // Existing serial details of the order whose SERIAL_NO is in serialNos are taken as they
        // are. A null serialNos adds none.
        if (serialNos != null)
          source.AddRange((IEnumerable<assembly_serial_detail>) orderRelatedData.GetSerialDetails((Expression<Func<assembly_serial_detail, bool>>) (w => serialNos.Contains(w.SERIAL_NO))));
        // New serials are created only when the generator yields a non-empty map, and they are
        // appended after the existing ones.
        Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> dictionary = this.generateAssemblySerialDetailProcessor?.GenerateDatas(assemblyDetailList);
        if (!StringHelper.IsEmpty((IDictionary) dictionary))
        {
          assemblySerialProcessor.SetProcessData(dictionary);
          assemblySerialProcessor.Init(assemblyId);
          source.AddRange((IEnumerable<assembly_serial_detail>) assemblySerialProcessor.CreateSerials());
        }
        // Shipping is grouped by owner and SKU, as in OnekeyAssemblys, with the inventory serial
        // status check switched off.
        if (source != null && source.Count > 0)
        {
          SerialServiceNew serialServiceNew = this.Unity.Resolve<SerialServiceNew>();
          serialServiceNew.SetIsNotCheckInvSerialStatus(true);
          foreach (var data in source.GroupBy(n => new
          {
            OWNER_ID = n.OWNER_ID,
            SKU_ID = n.SKU_ID
          }))
          {
            serialServiceNew.Init(data.Key.OWNER_ID, data.Key.SKU_ID, null);
            serialServiceNew.SetProcessData(data.Cast<IShippingSerialDetail>().ToList<IShippingSerialDetail>());
            serialServiceNew.Shipping();
          }
        }
        // The lot builder and the provider each receive a one-element list wrapping the single
        // detail list.
        this.assemblyDetailBuildLotProcess?.BuildLot(new List<AssemblyDetailList>()
        {
          assemblyDetailList
        });
        assembleDataProvide.SetProcessData(new List<AssemblyDetailList>()
        {
          assemblyDetailList
        });
        serviceInUseProcess.Init(assemblyId);
        serviceInUseProcess.Assembly();
        ((IAppService) this).Commit((Action) null);
      }
    }

    /// <summary>
    /// Cancels assembly for each id under its own NoWait lock and commits each one separately. A
    /// callback that calls AppServiceCommon.SendMessage is passed to that Commit. Failure entries
    /// carry only the message, not the id.
    /// </summary>
    public List<SyncResult> CancelAssemblys(List<string> ids)
    {
      // One process service instance serves every id and is re-initialised per id by Init.
      IAssemblyOrderProcessService serialService = this.Unity.Resolve<IAssemblyOrderProcessService>();
      List<SyncResult> r = new List<SyncResult>();
      foreach (string id in ids)
      {
        try
        {
          using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AssemblyCancel", id, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null, (string) null))
          {
            quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
            quantumLockManagerProxy.Lock();
            this.UnitOfWorkWrap.ProhibitCommit();
            serialService.Init(id);
            serialService.CancelAssembly();
            ((IAppService) this).Commit((Action) (() => AppServiceCommon.SendMessage(this.Unity)));
            r.Add(new SyncResult()
            {
              IS_OK = "Y"
            });
          }
        }
        catch (Exception ex)
        {
          r.Add(new SyncResult()
          {
            IS_OK = "N",
            ERROR_MSG = ex.Message
          });
        }
      }
      return r;
    }

    /// <summary>
    /// Picks the given pick lines by passing their ids directly to ExecuteAssemblyPick, and returns
    /// nothing. Failed lines are logged at info level and not thrown, so the caller cannot see
    /// them.
    /// </summary>
    public void Pick(string id, List<string> pickIds)
    {
      using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AssemblyConfirmPick", id, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null, (string) null))
      {
        quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
        quantumLockManagerProxy.Lock();
        List<SyncResult> source = this.Unity.Resolve<AssemblyService>().ExecuteAssemblyPick(pickIds);
        if (source.Any<SyncResult>((Func<SyncResult, bool>) (x => x.IS_OK == "N")))
        {
          // Each failure is formatted as a line-number label with DATA_LINE_ID, then the error
          // message; the entries are joined with semicolons.
          List<string> list = source.Where<SyncResult>((Func<SyncResult, bool>) (x => x.IS_OK == "N")).Select<SyncResult, string>((Func<SyncResult, string>) (x => "行号:" + x.DATA_LINE_ID + "," + x.ERROR_MSG)).ToList<string>();
          LogEx.LogInfo("组装单" + id + "拣货失败:" + string.Join<string>(";", (IEnumerable<string>) list));
        }
      }
    }

    /// <summary>
    /// Cancels picking one pick id at a time, each in its own commit. Without pickIds it takes
    /// lines whose PICKED_QTY is above zero; a null quantity counts as not picked. When the order's
    /// STOCKUP_STATUS_SC is Stockup or PartStockup, the stockup confirmation behind each cancelled
    /// line is also cancelled in the same commit, through the lines' STOCKUP_GUID.
    /// </summary>
    public List<SyncResult> CancelPickAsPossible(string id, List<string> pickIds = null)
    {
      List<SyncResult> r = new List<SyncResult>();
      using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AssemblyCancelPick", id, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null, (string) null))
      {
        quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
        quantumLockManagerProxy.Lock();
        IAssemblyOrderRelatedData assemblyOrderRelatedData = this.Unity.Resolve<IAssemblyOrderRelatedData>();
        assemblyOrderRelatedData.Register(id);
        IAssemblyOrderProcessService serviceInUseProcess = this.Unity.Resolve<IAssemblyOrderProcessService>();
        IAssemblyCancelPickDataProvide dataProvide = this.Unity.Resolve<IAssemblyCancelPickDataProvide>();
        assemblyOrderRelatedData.Register(id);
        assemblyOrderRelatedData.IsNewVersion = true;
        serviceInUseProcess.Init(id);
        serviceInUseProcess.CheckExist();
        if (StringHelper.IsEmpty((IList) pickIds))
          pickIds = assemblyOrderRelatedData.GetPickDetails().Where<assembly_pick_detail>((Func<assembly_pick_detail, bool>) (n =>
          {
            System.Nullable<Decimal> pickedQty = n.PICKED_QTY;
            Decimal num = 0M;
            return pickedQty.GetValueOrDefault() > num && pickedQty.HasValue;
          })).Select<assembly_pick_detail, string>((Func<assembly_pick_detail, string>) (n => n.ASSEMBLY_PICK_ID)).ToList<string>();
        assembly_order order = assemblyOrderRelatedData.GetOrder();
        // Evaluated once before the loop from the order as loaded, so the decision does not change
        // while lines are being cancelled.
        bool flag = order.STOCKUP_STATUS_SC.HasValue && StructExtensions.IsIn<int>(order.STOCKUP_STATUS_SC.Value, new int[] { OrderStockupStatus.Stockup, OrderStockupStatus.PartStockup });
        this.CheckHasData(id, (IList) pickIds);
        using (List<string>.Enumerator enumerator = pickIds.GetEnumerator())
        {
          while (enumerator.MoveNext())
          {
            string pickId = enumerator.Current;
            try
            {
              this.UnitOfWorkWrap.ProhibitCommit();
              // Maps each line with this pick id to its picked quantity, with null treated as 0; a
              // line picked 6 maps to 6. The dictionary is keyed by the entity object itself.
              Dictionary<assembly_pick_detail, Decimal> dictionary = assemblyOrderRelatedData.GetPickDetails().Where<assembly_pick_detail>((Func<assembly_pick_detail, bool>) (w => w.ASSEMBLY_PICK_ID == pickId)).ToDictionary<assembly_pick_detail, assembly_pick_detail, Decimal>((Func<assembly_pick_detail, assembly_pick_detail>) (t => t), (Func<assembly_pick_detail, Decimal>) (v =>
              {
                System.Nullable<Decimal> pickedQty = v.PICKED_QTY;
                return !pickedQty.HasValue ? 0M : pickedQty.GetValueOrDefault();
              }));
              dataProvide.SetProcessData(dictionary);
              serviceInUseProcess.CancelPick();
              // The stockup confirmation is cancelled after CancelPick and before Commit, so both
              // changes are committed together or reset together.
              if (flag)
              {
                serviceInUseProcess.SetProcessData(dictionary.Select<KeyValuePair<assembly_pick_detail, Decimal>, string>((Func<KeyValuePair<assembly_pick_detail, Decimal>, string>) (s => s.Key.STOCKUP_GUID)).ToList<string>());
                serviceInUseProcess.CancelStockupConfirm();
              }
              ((IAppService) this).Commit((Action) null);
              r.Add(new SyncResult()
              {
                IS_OK = "Y"
              });
            }
            catch (Exception ex)
            {
              LogEx.LogError(ex);
              this.UnitOfWorkWrap.Reset();
              assemblyOrderRelatedData.Reset();
              r.Add(new SyncResult()
              {
                IS_OK = "N",
                DATA_ID = id,
                ERROR_MSG = ex.Message
              });
            }
          }
        }
      }
      return r;
    }

    /// <summary>
    /// Puts away the given pick lines under a "ConfirmPutaway" lock. A non-empty message from
    /// AssemblyPutaway is logged at info level and not thrown, so the caller sees no failure.
    /// </summary>
    public void ConfirmPutaway(string id, List<string> pickIds)
    {
      using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<AssemblyOrderOperationDesc>("ConfirmPutaway", id, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, (string) null, (string) null))
      {
        quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
        quantumLockManagerProxy.Lock();
        string str = this.Unity.Resolve<AssemblyService>().AssemblyPutaway(pickIds);
        if (string.IsNullOrEmpty(str))
          return;
        LogEx.LogInfo("组装单" + id + "上架失败:" + str);
      }
    }

    /// <summary>
    /// Guard called before the per-item loops. An empty list throws a BusinessException whose
    /// message, built with C.R, names ASSEMBLY_ID and the order id.
    /// </summary>
    private void CheckHasData(string assemblyId, IList processDataIds)
    {
      if (processDataIds.Count == 0)
        throw new BusinessException(string.Format(C.R("{0}[{1}]没有需要处理的数据"), (object) C.R("ASSEMBLY_ID"), (object) assemblyId));
    }

    /// <summary>
    /// Confirms stockup for the data supplied by generateStockupConfirmProcess, then allocates and
    /// picks, all in one commit. The outer order lock retries three times. The inner lock adds
    /// skuId and is taken only when skuId is not blank. If allocation yields no pick lines, the
    /// method returns before Commit, so the confirmation is not committed.
    /// </summary>
    public void ManualStockupConfirm(string orderId, string skuId)
    {
      using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<AssemblyOrderOperationDesc>("AssemblyOrderStockupConfirm", orderId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, (string) null, (string) null))
      {
        quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
        quantumLockManagerProxy.Lock();
        using (FunctionStatusProxyService.QuantumLockManagerProxy innerLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<AssemblyOrderOperationDesc>("AssemblyOrderStockupConfirm", orderId, new Decimal?(), FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId, (string) null))
        {
          // A blank skuId leaves the inner proxy unlocked, so only the order-wide lock applies.
          if (!string.IsNullOrWhiteSpace(skuId))
          {
            innerLock.SetWhId(CommonMethod.GetWhGid(this.Unity));
            innerLock.Lock();
          }
          this.UnitOfWorkWrap.IsAutoFillData = false;
          IAssemblyOrderProcessService serviceInUseProcess = this.Unity.Resolve<IAssemblyOrderProcessService>();
          IAssemblyOrderRelatedData assemblyOrderRelatedData = this.Unity.Resolve<IAssemblyOrderRelatedData>();
          IAssemblyAllocateDataProvide assemblyAllocateDataProvide = this.Unity.Resolve<IAssemblyAllocateDataProvide>();
          IAssemblyPickDataProvide assemblyPickDataProvide = this.Unity.Resolve<IAssemblyPickDataProvide>();
          assemblyOrderRelatedData.Register(orderId);
          serviceInUseProcess.Init(orderId);
          serviceInUseProcess.CheckExist();
          // GetProcessData returns a map keyed by stockup detail, and ToSPD returns the shipping
          // pick rows used for allocation. Both come from the injected process.
          var data = this.generateStockupConfirmProcess.GetProcessData();
          List<ShippingPickDetailQueryDTO> list = this.generateStockupConfirmProcess.ToSPD();
          // Only the map's keys are checked, so an empty map throws before ProhibitCommit and
          // before any processing.
          this.CheckHasData(orderId, (IList) data.Keys.ToList<production_stockup_detail>());
          this.UnitOfWorkWrap.ProhibitCommit();
          serviceInUseProcess.Init(orderId);
          serviceInUseProcess.SetProcessData(data);
          serviceInUseProcess.StockupConfirm();
          assemblyAllocateDataProvide.SetProcessData(list);
          List<assembly_pick_detail> assemblyPickDetailList = serviceInUseProcess.Allocate();
          // An empty allocation ends the method here; the confirmation and allocation made above
          // are never committed.
          if (StringHelper.IsEmpty((IList) assemblyPickDetailList))
            return;
          assemblyPickDataProvide.SetProcessData(assemblyPickDetailList);
          serviceInUseProcess.Pick();
          ((IAppService) this).Commit((Action) null);
        }
      }
    }

        /// <summary>
        /// Sends through AppServiceCommon with this instance's Unity; CancelAssemblys makes the
        /// same call inside its Commit callback.
        /// </summary>
        private void SendMessage()
        {
            AppServiceCommon.SendMessage(Unity);
        }
  }
}
