/*
 * Turns the configured step list of one process kind into an ordered table of part and complete
 * status codes, and answers questions against that table. The constructor checks the process name
 * against six accepted names and reflects a matching step type into a map from code to field name.
 * Register then builds the table from a process status list, sets the current step and clears all
 * cached values. The query members compare status lists with the entries before or after the
 * current step. The GetPreviousStatus overloads walk back from a step to find the status to return
 * to, and GenerateOperationFlowStatus rewrites one entry of a flow string. Register must run
 * before any member that reads the table.
 */
using Autofac;
using Autofac.Core.Lifetime;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Identity;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.OrderProcessStatus;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// State is per instance: the step table, the current step and the caches are all replaced on
    /// each Register call.
    /// </summary>
    public class ProcessStepManager
    {
        /// <summary>
        /// These six names are the only names the constructor accepts. Each is a key of NampMap and
        /// of SpecialStatusMap, and each is also the simple name of the step type that
        /// InitializeStardandStep looks up.
        /// </summary>
        public static string IN = "ReceiptStep";
        public static string OT = "OrderOptionStep";
        public static string ASSEMBLY = "AssemblyOrderStep";
        public static string DISASSEMBLY = "DisassemblyOrderStep";
        public static string SkuPieceLocOptimizeAdj = "SkuPieceLocOptimizeAdjStep";
        public static string SkuOutboundAnalysis = "SkuOutboundAnalysisStep";
        /// <summary>
        /// Maps each process name to the name handed to SysCodeSetting, whose detail names supply
        /// SysCodeStepName.
        /// </summary>
        private static readonly Dictionary<string, string> NampMap = new Dictionary<string, string>
        {
            { IN,"ExecuteRpStep"},
            { OT,"ExecuteOpStep"},
            {ASSEMBLY,"AssemblyStatus"},
            {DISASSEMBLY,"DisassemblyStatus"},
            { SkuPieceLocOptimizeAdj, "SkuPieceLocOptimizeAdjStatus"},
            { SkuOutboundAnalysis, "SkuOutboundAnalysisStatus"},
        };
        // 有特殊状态处理的情况
        private static readonly Dictionary<string, Dictionary<int, ProcessStepStatus>> SpecialStatusMap = new Dictionary<string, Dictionary<int, ProcessStepStatus>>
        {
            {
                IN,new Dictionary<int,ProcessStepStatus>
                {
                    // /*收货初检*/ PreQc
                    { ReceiptStep.PreQc , new ProcessStepStatus { IsIgnoneProcess=true, PartStatus=0} }
                    // /*收货复检*/ Qc
                    , { ReceiptStep.Qc , new ProcessStepStatus { IsIgnoneProcess=true, PartStatus=0} }
                }
            }
            , {
                OT,new Dictionary<int,ProcessStepStatus>
                {
                    // /*称重复核*/ Weight
                    { OrderOptionStep.Weight , new ProcessStepStatus { PartStatus= OrderStatus.PartWeighted, Status = OrderStatus.Weighted, Step= OrderOptionStep.Weight}}
                    // /*装车*/ Loading
                    , { OrderOptionStep.Loading , new ProcessStepStatus { PartStatus= OrderStatus.PartOrderLoading, Status = OrderStatus.OrderLoading}}
                    // /*波次释放*/ Wave
                    , { OrderOptionStep.Wave , new ProcessStepStatus { IsIgnoneProcess=true, NonePartStatus =true} }
                    // /*囤货单生成*/ Stockup
                    , { OrderOptionStep.Stockup , new ProcessStepStatus { IsIgnoneProcess=true} }
                }
            }
            , {
                ASSEMBLY, new Dictionary<int,ProcessStepStatus>
                {
                    // /*生成囤货单*/ Stockup
                    { AssemblyOrderStep.Stockup , new ProcessStepStatus { IsIgnoneFlowProcess=true,IsIgnoneProcess =true} }
                    // /*组装*/ Assemlby
                    , { AssemblyOrderStatus.Assemlby , new ProcessStepStatus { PartStatus = AssemblyOrderStatus.PartAssemlby, Status=AssemblyOrderStatus.Assemlby} }
                    // /*出库*/ Allocated
                    , { AssemblyOrderStatus.Allocated , new ProcessStepStatus { PartStatus = AssemblyOrderStatus.PartAllocated, Status=AssemblyOrderStatus.Allocated} }
                    // /*拣货*/ Picked
                    , { AssemblyOrderStatus.Picked , new ProcessStepStatus { PartStatus = AssemblyOrderStatus.PartPicked, Status=AssemblyOrderStatus.Picked} }
                    // /*关闭*/ Closed
                    , { AssemblyOrderStatus.Closed , new ProcessStepStatus { Status=AssemblyOrderStatus.Closed } }
                }
            }
            , {
                DISASSEMBLY, new Dictionary<int,ProcessStepStatus>
                {
                    // /*生成囤货单*/ Stockup
                    { DisassemblyOrderStep.Stockup , new ProcessStepStatus { IsIgnoneFlowProcess=true,IsIgnoneProcess =true} }
                    // /*出库*/ Allocated
                    , { DisassemblyOrderStep.Allocated , new ProcessStepStatus { PartStatus = DisassemblyOrderStatus.PartAllocated, Status=DisassemblyOrderStatus.Allocated} }
                    // /*拣货*/ Picked
                    , { DisassemblyOrderStep.Picked , new ProcessStepStatus { PartStatus = DisassemblyOrderStatus.PartPicked, Status=DisassemblyOrderStatus.Picked} }
                    // /*关闭*/ Closed
                    , { DisassemblyOrderStep.Closed , new ProcessStepStatus { Status=DisassemblyOrderStatus.Closed } }
                }
            }
            , {
                SkuPieceLocOptimizeAdj, new Dictionary<int,ProcessStepStatus>
                {
                    { SkuPieceLocOptimizeAdjStatus.Analysis , new ProcessStepStatus { PartStatus = SkuPieceLocOptimizeAdjStatus.PartAnalysis, Status=SkuPieceLocOptimizeAdjStatus.Analysis} }
                    , { SkuPieceLocOptimizeAdjStatus.Adj , new ProcessStepStatus { Status=SkuPieceLocOptimizeAdjStatus.Adj} }
                    , { SkuPieceLocOptimizeAdjStatus.PutDownMove , new ProcessStepStatus { PartStatus = SkuPieceLocOptimizeAdjStatus.PartPutDownMove, Status=SkuPieceLocOptimizeAdjStatus.PutDownMove} }
                    , { SkuPieceLocOptimizeAdjStatus.PutawayMove , new ProcessStepStatus { PartStatus = SkuPieceLocOptimizeAdjStatus.PartPutawayMove, Status=SkuPieceLocOptimizeAdjStatus.PutawayMove} }
                    , { SkuPieceLocOptimizeAdjStatus.Slotting , new ProcessStepStatus { PartStatus = SkuPieceLocOptimizeAdjStatus.PartSlotting, Status=SkuPieceLocOptimizeAdjStatus.Slotting} }
                    , { SkuPieceLocOptimizeAdjStatus.ReplenishmentSettingAdj , new ProcessStepStatus { PartStatus = SkuPieceLocOptimizeAdjStatus.PartReplenishmentSettingAdj, Status=SkuPieceLocOptimizeAdjStatus.ReplenishmentSettingAdj} }
                    , { SkuPieceLocOptimizeAdjStatus.Closed , new ProcessStepStatus { Status=SkuPieceLocOptimizeAdjStatus.Closed } }
                }
            }
        };
        /// <summary>
        /// Selects the NampMap and SpecialStatusMap entries and the reflected step type; it is set
        /// by the constructor.
        /// </summary>
        public string _name;
        /// <summary>
        /// True only when the step type was found. While it is false, InitializeStep throws and
        /// GetProcessSteps returns an empty list.
        /// </summary>
        bool _isValid;
        /// <summary>
        /// Maps each raw step code to the field name in the reflected step type. GetStepName reads
        /// it to find the FlowLink field, and the shipping GetPreviousStatus treats codes absent
        /// from it as owner-defined steps.
        /// </summary>
        Dictionary<int, string> _stepStardandMap;
        /// <summary>
        /// Entries built by Register in SeqNo order; every next, previous, before and after
        /// question depends on this order.
        /// </summary>
        List<ProcessStepStatus> _stepStatusMap;
        SysCodeSetting _sysCodeSetting;
        /// <summary>
        /// Current step as passed to Register. It is compared with an entry's Status, or with its
        /// Step in HasAfterStep.
        /// </summary>
        int _step;
        string _stepName;
        /// <summary>
        /// _flowLink, _sysCodeStepName and _processStepStatus hold lazily computed values for
        /// _step. Register resets them to null so they are computed again for the new step.
        /// </summary>
        string _sysCodeStepName;
        string _flowLink;
        ProcessStepStatus _processStepStatus;
        /// <summary>
        /// Per-step cache for the IOrderProcessStatus overload of GetPreviousStatus; Register
        /// recreates it empty.
        /// </summary>
        Dictionary<int, int> _previousStatus;
        /// <summary>
        /// 根据step获得流程的业务实体操做步骤业务实体链接SQL
        ///  一个参数 %1$s 为业务实体ID
        ///  两个参数 %1$s 为业务实体ID, %2$s 为业务实体操做步骤业务实体描述
        /// </summary>
        public string FlowLink {
            get {
                // Null means not computed since the last Register. GetFlowLink throws
                // ArgumentException when the step has no FlowLink field, and the value then stays
                // null.
                if (_flowLink == null) {
                    _flowLink = GetFlowLink(_step);
                }
                return _flowLink;
            }
        }
        /// <summary>
        /// 根据step获得系统码对应步骤名称
        /// </summary>
        public string SysCodeStepName {
            get {
                // Computed once per Register. The SysCodeSetting lookup uses the step's decimal
                // text, so step 40 looks up "40".
                if (_sysCodeStepName == null) {
                    _sysCodeStepName = GetSysCodeStepName(_step);
                }
                return _sysCodeStepName;
            }
        }
        /// <summary>
        /// 根据step获得状态
        /// </summary>
        public ProcessStepStatus StepProcessStatus {
            get {
                if (_processStepStatus == null) {
                    // First throws InvalidOperationException when no entry's Status equals _step.
                    // For remapped entries, Status holds the mapped code rather than the raw step
                    // code.
                    _processStepStatus = _stepStatusMap.First(n => n.Status == _step);
                }
                return _processStepStatus;
            }
        }

        /// <summary>
        /// The receipt (inbound) step manager of the current work context.
        /// </summary>
        public ProcessStepManager() : this(IN, Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<Quantum.Framework.IWmsWorkContext>())
        {
        }

        /// <summary>
        /// Fails with BusinessException for a name outside NampMap before doing anything else. An
        /// unknown step type does not fail here; it only leaves the manager invalid.
        /// </summary>
        public ProcessStepManager(string name, Quantum.Framework.IWmsWorkContext unity)
        {
            _name = name;
            if (!NampMap.ContainsKey(name)) {
                throw new BusinessException(C.R("Processor_000083"));
            }
            // unity is the work context passed on to SysCodeSetting; the parameterless constructor
            // supplies the current one.
            _sysCodeSetting = new SysCodeSetting(NampMap[name], unity);
            InitializeStardandStep();
        }
        /// <summary>
        /// Rebuilds the table from processStatusList, then clears the lazy values and the
        /// previous-status cache so nothing from an earlier step survives.
        /// </summary>
        public void Register(int step, List<ProcessStatusList> processStatusList)
        {
            // Runs before _step is set, so on an invalid manager the call throws and the earlier
            // state stays as it was.
            InitializeStep(processStatusList);
            _step = step;
            _flowLink = null;
            _sysCodeStepName = null;
            _processStepStatus = null;
            _previousStatus = new Dictionary<int, int>();
        }
        /// <summary>
        /// 初始化标准步骤
        /// </summary>
        private void InitializeStardandStep() {
            // Looks up an enum type with the same name as the process name in the contract
            // assembly (in this build the step types are compiled with the service). When it is missing the manager stays invalid, and InitializeStep rejects
            // every later registration.
            Type stepType = Type.GetType($"SCM.WMS7.DTO.Enum.{_name},SCM.Contract.WMS7") ?? typeof(ProcessStepManager).Assembly.GetType($"SCM.WMS7.DTO.Enum.{_name}");
            // Without a step type, _isValid stays false and _stepStardandMap stays null.
            if (stepType == null) {
                return;
            }
            _isValid = true;
            // Every public field's value becomes a key; of two fields with the same value (an alias such
            // as ReceiptStep.Receive for Receiving) the first one's name is kept.
            _stepStardandMap = stepType.GetFields().GroupBy(k => Convert.ToInt32(k.GetValue(null))).ToDictionary(g => g.Key, g => g.First().Name);
        }
        /// <summary>
        /// 初始化步骤
        /// </summary>
        /// <param name="processStatusList"></param>
        private void InitializeStep(List<ProcessStatusList> processStatusList)
        {
            // Registration is refused for a process whose step type was not found.
            if (!_isValid) {
                throw new ArgumentException(C.R("Processor_DataDefaultRule_000001") + _name, "name");
            }
            _stepStatusMap = new List<ProcessStepStatus>();
            //有特殊状态处理的情况
            Dictionary<int, ProcessStepStatus> specialStatusMap = SpecialStatusMap.ContainsKey(_name) ? SpecialStatusMap[_name] : null;
            // SeqNo order sets the positions that the next and previous queries rely on. OrderBy
            // is stable, so ties keep list order.
            foreach (var processStatus in processStatusList.OrderBy(n => n.SeqNo)) {
                int status = processStatus.Status;
                int partStatus = 0;
                int step = 0;
                bool ignoneProcess = false;
                // Default rule: the part status is five below the complete status, so status 30
                // gives part status 25. Such entries have no Step and are not ignored.
                if (specialStatusMap == null || !specialStatusMap.ContainsKey(processStatus.Status)) {
                    partStatus = processStatus.Status - 5;                    //目前所有的状态码都是遵循种规则
                } else {
                    // A special entry's PartStatus is used even when it is 0, which makes
                    // HasPartStatus false. Its non-zero Status replaces the raw code, and Step and
                    // IsIgnoneProcess are copied. NonePartStatus and IsIgnoneFlowProcess are not
                    // copied; they are read later straight from SpecialStatusMap.
                    partStatus = specialStatusMap[processStatus.Status].PartStatus;
                    if (specialStatusMap[processStatus.Status].Status != 0) {
                        status = specialStatusMap[processStatus.Status].Status;
                    }
                    step = specialStatusMap[processStatus.Status].Step;
                    ignoneProcess = specialStatusMap[processStatus.Status].IsIgnoneProcess;
                }
                // ExecuteOpstepSc keeps the raw code even when Status was remapped; the receipt
                // and shipping GetPreviousStatus overloads find entries by it.
                _stepStatusMap.Add(new ProcessStepStatus
                {
                    SeqNo = processStatus.SeqNo,
                    Descr = processStatus.Descr,
                    Status = status,
                    PartStatus = partStatus,
                    ExecuteOpstepSc = processStatus.Status,
                    Step = step,
                    IsIgnoneProcess = ignoneProcess,
                });
            }
        }
        /// <summary>
        /// 获得步骤状态
        /// </summary>
        /// <param name="step"></param>
        /// <param name="processStatus">处理状态<see cref="ProcessStatus"/>.Processing
        /// <see cref="ProcessStatus"/>.Complete</param>
        /// <returns></returns>
        public int GetStepStatus(int step, int processStatus)
        {
            // Only Processing and Complete are accepted; New and any other value throw
            // ArgumentException.
            if (StructExtensions.IsNotIn(processStatus, new int[] { ProcessStatus.Processing, ProcessStatus.Complete })) {
                throw new ArgumentException(C.R("Processor_000084") + "," + processStatus.ToString(), nameof(processStatus));
            }
            // step is compared with the possibly remapped Status, and First throws
            // InvalidOperationException when nothing matches.
            var stepProcessStatus = _stepStatusMap.First(n => n.Status == step);
            if (processStatus == ProcessStatus.Processing) {
                return stepProcessStatus.PartStatus;
            }
            return stepProcessStatus.Status;
        }
        /// <summary>
        /// 根据step获得步骤
        /// </summary>
        /// <param name="step"></param>
        /// <param name="processStatus"></param>
        /// <returns></returns>
        public int GetPreviousStatus(int step, IOrderProcessStatus processStatus)
        {
            // Results are cached per step until the next Register, so a later call for the same
            // step returns the first answer even if processStatus has changed.
            if (!_previousStatus.ContainsKey(step)) {
                int currentProcessIndex = _stepStatusMap.FindIndex(n => n.Status == step);
                // An index of -1 (step not in the table) and an index of 0 (first entry) both
                // throw.
                if (currentProcessIndex <= 0) {
                    throw new ArgumentException(C.R($"流程{step}已经是第一个执行步骤"));
                }
                ProcessStepStatus stepProcessStatus = null;
                // Walks back from the nearest earlier entry and takes the first one that
                // processStatus reports as started. For entries A, B, C with C current and B not
                // started, A is chosen.
                for (int i = currentProcessIndex - 1; i >= 0; i--) {
                    var preProcessStatus = _stepStatusMap[i];
                    if (!processStatus.IsStart(preProcessStatus.Status)) {
                        continue;
                    }
                    stepProcessStatus = preProcessStatus;
                    break;
                }
                if (stepProcessStatus == null) {
                    throw new ArgumentException(C.R($"流程{step}是第一个已执行步骤"));
                }
                // A chosen step that is still processing yields its part status; otherwise it
                // yields its complete status.
                int result = processStatus.IsProcessing(stepProcessStatus.Status) ? stepProcessStatus.PartStatus : stepProcessStatus.Status;
                _previousStatus.Add(step, result);
            }
            return _previousStatus[step];
        }
        /// <summary>
        /// 根据step获得步骤
        /// </summary>
        /// <param name="step"></param>
        /// <param name="processStatus">处理状态<see cref="ProcessStatus"/>.Processing
        /// <see cref="ProcessStatus"/>.Complete</param>
        /// <returns></returns>
        public int GetPreviousStatus(int step, int processStatus)
        {
            // Unlike the other overloads, this one neither skips steps nor reads records: after
            // its checks it returns the status of the entry just before step.
            if (StructExtensions.IsNotIn(processStatus, new int[] { ProcessStatus.Processing, ProcessStatus.Complete })) {
                throw new ArgumentException("只能处理部分和完成状态," + processStatus.ToString(), nameof(processStatus));
            }
            int currentProcessIndex = _stepStatusMap.FindIndex(n => n.Status == step);
            if (currentProcessIndex <= 0) {
                throw new ArgumentException(C.R($"流程{step}已经是第一个执行步骤"));
            }
            var stepProcessStatus = _stepStatusMap[currentProcessIndex - 1];
            if (processStatus == ProcessStatus.Processing) {
                return stepProcessStatus.PartStatus;
            }
            return stepProcessStatus.Status;
        }

        /// <summary>
        /// 返回上一步状态
        /// </summary>
        /// <param name="step"></param>
        /// <param name="process"></param>
        /// <returns></returns>
        public int GetPreviousStatus(int step, List<sku_piece_loc_optimize_adj_sts> process)
        {
            // The descending sort makes FirstOrDefault over lower SEQ_NO values pick the nearest
            // earlier row, and makes LastOrDefault pick the row with the lowest SEQ_NO.
            process = process.OrderByDescending(n => n.SEQ_NO).ToList();
            ProcessStepStatus stepProcessStatus;
            sku_piece_loc_optimize_adj_sts previousProcess;
            while (true) {
                // seqNo is null when no row has STATUS equal to step. Comparing with null is false
                // for every row, so the search then falls back to the lowest row.
                decimal? seqNo = process.Find(x => x.STATUS == step)?.SEQ_NO;
                // A row counts as executed when it has a begin or an end date. When no earlier row
                // qualifies, the lowest row is taken, and that can be the row for step itself.
                previousProcess = process.FirstOrDefault(x => x.SEQ_NO < seqNo && (x.EXECUTE_B_DATE.HasValue || x.EXECUTE_E_DATE.HasValue)) ?? process.LastOrDefault();
                // Entries are matched on Status, so the row STATUS values must be the same codes
                // the table holds in Status.
                stepProcessStatus = _stepStatusMap.Find(x => x.Status == previousProcess.STATUS);
                // Steps marked as ignored are skipped by repeating the search from that step. An
                // ignored step that is also the fallback row would lead to the same row again, so
                // it is refused as the first executed step.
                if (!stepProcessStatus.IsIgnoneProcess) {
                    break;
                }
                if (previousProcess.STATUS == step) {
                    throw new ArgumentException(C.R($"流程{step}是第一个已执行步骤"));
                }
                step = previousProcess.STATUS;
            }
            // CommonMethod.GetProcessStatus derives the row's state from its two dates; any result
            // other than Complete returns the part status.
            if (CommonMethod.GetProcessStatus(previousProcess.EXECUTE_B_DATE, previousProcess.EXECUTE_E_DATE) != ProcessStatus.Complete) {
                return stepProcessStatus.PartStatus;
            }
            return stepProcessStatus.Status;
        }
        /// <summary>
        /// 返回上一步状态
        /// </summary>
        /// <param name="step"></param>
        /// <param name="process"></param>
        /// <returns></returns>
        public int GetPreviousStatus(int step, List<receipt_process_list> process)
        {
            // Same walk as the overload above. Here a row counts as executed when PROCESS_STATUS
            // is not New, and rows are matched by the raw EXECUTE_RPSTEP_SC code.
            process = process.OrderByDescending(n => n.SEQ_NO).ToList();
            ProcessStepStatus stepProcessStatus;
            receipt_process_list previousProcess;
            while (true) {
                decimal? seqNo = process.Find(x => x.EXECUTE_RPSTEP_SC == step)?.SEQ_NO;
                previousProcess = process.FirstOrDefault(x => x.SEQ_NO < seqNo && x.PROCESS_STATUS != ProcessStatus.New) ?? process.LastOrDefault();
                // Matched on ExecuteOpstepSc, the raw code, so entries whose Status was remapped
                // are still found.
                stepProcessStatus = _stepStatusMap.Find(x => x.ExecuteOpstepSc == previousProcess.EXECUTE_RPSTEP_SC);
                // Ignored steps, such as PreQc and Qc for receipts, are passed over by restarting
                // from that row. Landing on the step's own row again means no earlier row
                // qualifies, so the method throws.
                if (!stepProcessStatus.IsIgnoneProcess) {
                    break;
                }
                if (previousProcess.EXECUTE_RPSTEP_SC == step) {
                    throw new ArgumentException(C.R($"流程{step}是第一个已执行步骤"));
                }
                step = previousProcess.EXECUTE_RPSTEP_SC;
            }
            // Any state other than Complete, including Processing, gives the part status.
            if (previousProcess.PROCESS_STATUS != ProcessStatus.Complete) {
                return stepProcessStatus.PartStatus;
            }
            return stepProcessStatus.Status;
        }
        /// <summary>
        /// 返回上一步状态
        /// </summary>
        /// <param name="step"></param>
        /// <param name="process"></param>
        /// <param name="orderProcess"></param>
        /// <param name="ownerData"></param>
        /// <returns></returns>
        public int GetPreviousStatus(int step, List<shipping_process_list> process, shipping_process orderProcess, CacheOwnerInfo ownerData)
        {
            // Same walk as the receipt overload, with one extra branch: a row whose code is not a
            // value of the step type takes its status from the owner's user-defined step settings
            // instead of the table.
            process = process.OrderByDescending(n => n.SEQ_NO).ToList();
            ProcessStepStatus stepProcessStatus;
            shipping_process_list previousProcess;
            while (true) {
                decimal? seqNo = process.Find(x => x.EXECUTE_OPSTEP_SC == step)?.SEQ_NO;
                previousProcess = process.FirstOrDefault(x => x.SEQ_NO < seqNo && x.PROCESS_STATUS != ProcessStatus.New) ?? process.LastOrDefault();
                // Codes missing from _stepStardandMap are owner-defined steps.
                if (!_stepStardandMap.ContainsKey(previousProcess.EXECUTE_OPSTEP_SC)) {
                    string ooPSetStatus = GetOwnerOpSettingUdfStatus(orderProcess.OOPS_GUID, previousProcess, ownerData);
                    // A blank configured status is handled like an ignored step: the walk
                    // continues from that row, and landing on the step's own row throws.
                    if (string.IsNullOrWhiteSpace(ooPSetStatus)) {
                        if (previousProcess.EXECUTE_OPSTEP_SC == step) {
                            throw new ArgumentException(C.R($"流程{step}是第一个已执行步骤"));
                        }
                        step = previousProcess.EXECUTE_OPSTEP_SC;
                        continue;
                    }
                    // A configured status is returned directly, parsed as an integer;
                    // Convert.ToInt32 throws FormatException on non-numeric text.
                    return Convert.ToInt32(ooPSetStatus);
                }
                stepProcessStatus = _stepStatusMap.Find(x => x.ExecuteOpstepSc == previousProcess.EXECUTE_OPSTEP_SC);
                // Standard steps follow the same ignore rule as in the other overloads, so for
                // outbound orders the Wave and Stockup rows are passed over.
                if (!stepProcessStatus.IsIgnoneProcess) {
                    break;
                }
                if (previousProcess.EXECUTE_OPSTEP_SC == step) {
                    throw new ArgumentException(C.R($"流程{step}是第一个已执行步骤"));
                }
                step = previousProcess.EXECUTE_OPSTEP_SC;
            }
            if (previousProcess.PROCESS_STATUS != ProcessStatus.Complete) {
                return stepProcessStatus.PartStatus;
            }
            return stepProcessStatus.Status;
        }
        /// <summary>
        /// 获得用户自定义状态
        /// </summary>
        /// <param name="oopsGuid"></param>
        /// <param name="process"></param>
        /// <param name="ownerData"></param>
        /// <returns></returns>
        private string GetOwnerOpSettingUdfStatus(string oopsGuid, shipping_process_list process, CacheOwnerInfo ownerData)
        {
            // Looks for the owner setting under oopsGuid whose EXECUTE_STEP_CODE, read as a
            // decimal, equals the row's step code.
            var ownerOpSettingUdf = ownerData.GetOwnerOpSettingUdf(oopsGuid, x => Convert.ToDecimal(x.EXECUTE_STEP_CODE) == process.EXECUTE_OPSTEP_SC);
            // A user-defined step without a setting is an error rather than a step to skip.
            if (ownerOpSettingUdf == null) {
                throw new ArgumentException(C.R($"自定义流程{process.EXECUTE_OPSTEP_SC}不存在"));
            }
            // Returns the part status text unless the row is Complete; the caller treats blank
            // text as nothing configured.
            if (process.PROCESS_STATUS != ProcessStatus.Complete) {
                return ownerOpSettingUdf.PART_STATUS;
            }
            return ownerOpSettingUdf.COMPLETE_STATUS;
        }
        /// <summary>
        /// 根据step获得流程的步骤名称
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        private string GetStepName(int step)
        {
            // An unknown code gives an empty name instead of an exception.
            if (!_stepStardandMap.ContainsKey(step)) {
                return string.Empty;
            }
            return _stepStardandMap[step];
        }
        /// <summary>
        /// 根据step获得流程的业务实体操做步骤业务实体链接SQL
        /// 一个参数 %1$s 为业务实体ID
        /// 两个参数 %1$s 为业务实体ID, %2$s 为业务实体操做步骤业务实体描述
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        private string GetFlowLink(int step)
        {
            string name = GetStepName(step);
            // The step's field name in the step type must also name a public static field of
            // FlowLink; that field's value is the link format.
            var field = typeof(FlowLink).GetField(name);
            if (field == null) {
                throw new ArgumentException(C.R("Processor_000085") + "," + step.ToString(), nameof(step));
            }
            return Convert.ToString(field.GetValue(null));
        }
        /// <summary>
        /// 根据step获得系统码对应步骤名称
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        public string GetSysCodeStepName(int step)
        {
            // The step code is passed as its decimal text.
            return _sysCodeSetting.GetDetailName(step.ToString());
        }
        /// <summary>
        /// 根据status获得特殊状态处理
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private ProcessStepStatus GetProcessStepStatus(int status)
        {
            // Keyed by the raw step code, not the remapped Status in the table. The flags come
            // straight from the static map, so they do not depend on Register.
            if (!SpecialStatusMap.ContainsKey(_name) || !SpecialStatusMap[_name].ContainsKey(status)) {
                return null;
            }
            return SpecialStatusMap[_name][status];
        }
        /// <summary>
        /// 获得是否没有部分状态
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool IsNonePartStatus(int status)
        {
            // In SpecialStatusMap, only the outbound Wave entry sets NonePartStatus; every other
            // code returns false.
            var processStatus = GetProcessStepStatus(status);
            if (processStatus == null) {
                return false;
            }
            return processStatus.NonePartStatus;
        }
        /// <summary>
        /// 获得是否忽略流程
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool IsIgnoneProcess(int status)
        {
            // For outbound orders the Stockup and Wave codes return true here, and a code without
            // a special entry returns false.
            var processStatus = GetProcessStepStatus(status);
            if (processStatus == null) {
                return false;
            }
            return processStatus.IsIgnoneProcess;
        }
        /// <summary>
        /// 根据状态获得是否忽略流程操作
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool IsIgnoneFlowProcess(int status)
        {
            // In SpecialStatusMap, only the Stockup entries of ASSEMBLY and DISASSEMBLY set this
            // flag.
            var processStatus = GetProcessStepStatus(status);
            if (processStatus == null) {
                return false;
            }
            return processStatus.IsIgnoneFlowProcess;
        }
        /// <summary>
        /// 询问是否还有下一步
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool HasNextStep(int status)
        {
            return HasNextStep(new List<int> { status });
        }
        /// <summary>
        /// 询问是否还有下一步
        /// </summary>
        /// <param name="allStatus"></param>
        /// <returns></returns>
        public bool HasNextStep(List<int> allStatus)
        {
            // The current step's position is the entry whose Status matches it; a _step missing
            // from the table means there is no next step.
            int index = _stepStatusMap.FindIndex(n => n.Status == _step);
            if (index < 0) {
                return false;
            }
            for (int i = index + 1; i < _stepStatusMap.Count; i++) {
                var processStatus = _stepStatusMap[i];
                // Returns true as soon as any later entry's complete or part status appears in
                // allStatus. For table A, B, C, with current A and allStatus holding C's part
                // status, the result is true; with current C, the result is false.
                if (allStatus.Contains(processStatus.Status) || allStatus.Contains(processStatus.PartStatus)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 是否有部分的状态
        /// </summary>
        /// <param name="allStatus"></param>
        /// <returns></returns>
        public bool HasPartStatusStep(List<int> allStatus)
        {
            // Uses the current step's entry; an entry whose part status is 0 always returns false.
            if (!StepProcessStatus.HasPartStatus) {
                return false;
            }
            return allStatus.Contains(StepProcessStatus.PartStatus);
        }
        /// <summary>
        /// 询问是否有之前步骤
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool HasPartStausOrBeforeStep(int status)
        {
            return HasPartStausOrBeforeStep(new List<int> { status });
        }
        /// <summary>
        /// 询问是否有之前步骤
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool HasBeforeStep(int status)
        {
            // Passes includePart as false, so the current step's own part status is not counted
            // and only earlier entries are.
            return HasPartStausOrBeforeStep(new List<int> { status }, false);
        }
        /// <summary>
        /// 询问是否有当前步骤和之前步骤
        /// </summary>
        /// <param name="allStatus"></param>
        /// <returns></returns>
        public bool HasPartStausOrBeforeStep(List<int> allStatus)
        {
            return HasPartStausOrBeforeStep(allStatus, true);
        }
        /// <summary>
        /// 询问是否有当前步骤和之前步骤
        /// </summary>
        /// <param name="allStatus"></param>
        /// <returns></returns>
        public bool HasPartStausOrBeforeStep(List<int> allStatus, bool includePart)
        {
            // Scans from the first entry up to the current step. Earlier entries match on either
            // status; the current entry matches only on its part status, only when includePart is
            // set, and the scan stops there. For table A, B, C with current B, A's complete status
            // gives true, B's part status gives true only with includePart, and C's status gives
            // false.
            foreach (var processStatus in _stepStatusMap) {
                if (processStatus.Status == _step) {
                    if (includePart && allStatus.Contains(processStatus.PartStatus)) {
                        return true;
                    }
                    break;
                }
                if (allStatus.Contains(processStatus.Status) || allStatus.Contains(processStatus.PartStatus)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 询问是否经过所有步骤
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool HasAfterStep(int status)
        {
            return HasAfterStep(new List<int> { status });
        }
        /// <summary>
        /// 询问是否经过所有步骤
        /// </summary>
        /// <param name="allStatus"></param>
        /// <returns></returns>
        public bool HasAfterStep(List<int> allStatus)
        {
            // Scans backward from the last entry down to the current step, so only the entries
            // after it are checked.
            for (int i = _stepStatusMap.Count - 1; i >= 0; i--) {
                var processStatus = _stepStatusMap[i];
                // Entries with a non-zero Step are identified by that code, so the outbound Weight
                // entry is found by its raw step code rather than by its mapped Status.
                if ((processStatus.Step > 0 ? processStatus.Step : processStatus.Status) == _step) {
                    break;
                }
                if (allStatus.Contains(processStatus.Status) || allStatus.Contains(processStatus.PartStatus)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 生成操作流程明细
        /// </summary>
        /// <param name="id"></param>
        /// <param name="flowOperationFlowList"></param>
        /// <param name="processStatus"></param>
        /// <param name="processDescr"></param>
        /// <returns></returns>
        public string GenerateOperationFlowStatus(string id, List<string> flowOperationFlowList, int processStatus, string processDescr)
        {
            string status = null;
            // New, Processing and Complete each pick a FlowStatus format string; any other value
            // throws with processDescr in the message.
            if (processStatus == ProcessStatus.New) {
                status = FlowStatus.New;
            } else if (processStatus == ProcessStatus.Processing) {
                status = FlowStatus.Processing;
            } else if (processStatus == ProcessStatus.Complete) {
                status = FlowStatus.Complete;
            } else {
                throw new BusinessException(C.R("Processor_000040") + processDescr);
            }
            string sourceflowname = processDescr;
            string sysCodeStepName = SysCodeStepName;
            // The system-code name is preferred as the display name, and processDescr is used only
            // when that name is empty.
            string flowname = !string.IsNullOrEmpty(sysCodeStepName) ? sysCodeStepName : sourceflowname;
            // Candidate names to search for: the system-code name first, then processDescr unless
            // the two are equal. An empty candidate is skipped.
            List<string> sourceList = new List<string> { sysCodeStepName };
            if (!sourceList.Contains(sourceflowname)) {
                sourceList.Add(sourceflowname);
            }
            string currentFlow = null;
            foreach (string source in sourceList) {
                if (string.IsNullOrEmpty(source)) {
                    continue;
                }
                // An entry matches when it contains the candidate between '>' and '<', so name N
                // matches any entry containing >N<.
                currentFlow = flowOperationFlowList.FirstOrDefault(f => f.Contains(string.Format(">{0}<", source)));
                if (currentFlow != null) {
                    break;
                }
            }
            // Only the first matching entry is replaced, in the caller's own list, by the FlowLink
            // format filled with id and the status-formatted name. When nothing matches, the list
            // is joined unchanged.
            if (currentFlow != null) {
                int index = flowOperationFlowList.IndexOf(currentFlow);
                string founfFlowName = FlowLink;
                flowOperationFlowList[index] = string.Format(founfFlowName, id, string.Format(status, flowname));
            }
            // Entries are joined with --> between them, so an empty list gives an empty string.
            return string.Join("-->", flowOperationFlowList);
        }
        /// <summary>
        /// 询问是否有当前步骤
        /// </summary>
        /// <param name="allDetailStatus"></param>
        /// <returns></returns>
        internal bool HasCurrentStatus(List<int> allDetailStatus)
        {
            // True when any detail status equals the current step's part status or complete
            // status.
            return allDetailStatus.Any(n => n == StepProcessStatus.PartStatus || n == StepProcessStatus.Status);
        }
        /// <summary>
        /// 转成系统码流程
        /// <paramref name="processStatus"/>
        /// </summary>
        public List<int> ConvertProcessStep(List<int> processStatus)
        {
            // Reverses the remapping done in InitializeStep; a process without special entries
            // gets the same list object back unchanged.
            if (!SpecialStatusMap.ContainsKey(_name)) {
                return processStatus;
            }
            var stepProcessStatus = SpecialStatusMap[_name];
            List<int> result = new List<int>(processStatus.Count);
            foreach (int item in processStatus) {
                // A value equal to a special entry's Status is replaced by that entry's key, so
                // OrderStatus.Weighted becomes OrderOptionStep.Weight; other values pass through.
                // Order and count are kept.
                var process = stepProcessStatus.FirstOrDefault(n => n.Value.Status == item);
                result.Add(process.Value != null ? process.Key : item);
            }
            return result;
        }
        /// <summary>
        /// 根据业务实体码获得对应明细
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public List<int> GetProcessSteps(string name)
        {
            // Returns the distinct values of the step type found at construction, or an empty list
            // when no type was found.
            if (!_isValid) {
                return new List<int>();
            }
            return _stepStardandMap.Keys.ToList();
        }

        /// <summary>
        /// One row of the step table, and also the shape of the static special entries, which set
        /// only some properties. InitializeStep copies only PartStatus, Status, Step and
        /// IsIgnoneProcess from a special entry, and HasPartStatus is true whenever PartStatus is
        /// non-zero.
        /// </summary>
        public class ProcessStepStatus
        {
            /// <summary>
            /// 名称
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// 描述
            /// </summary>
            public string Descr { get; set; }
            /// <summary>
            /// 执行顺序
            /// </summary>
            public decimal SeqNo { get; set; }
            /// <summary>
            /// 是否存在部分状态
            /// </summary>
            public bool HasPartStatus => PartStatus != default;
            /// <summary>
            /// 对应系统码
            /// </summary>
            public int ExecuteOpstepSc { get; set; }
            /// <summary>
            /// 部分状态
            /// </summary>
            public int PartStatus { get; set; }
            /// <summary>
            /// 完成状态
            /// </summary>
            public int Status { get; set; }
            /// <summary>
            /// 对于部分相同的状态选择其中一种描述
            /// </summary>
            public int Step { get; set; }
            /// <summary>
            /// 忽略流程(不会生成)
            /// </summary>
            public bool IsIgnoneProcess { get; set; }
            /// <summary>
            /// 对于载入报表只需要产生一个,不需要细分多种
            /// </summary>
            public bool IsIgnoneFlowProcess { get; set; }
            /// <summary>
            /// 没有部分状态
            /// </summary>
            public bool NonePartStatus { get; set; }
        }
    }
}
