/*
 * Turns move lines from an injected IGenerateInvMoveProcess into inventory move orders through
 * InvMoveServiceNew, creating one move header per owner. Callers supply collaborators through the
 * Set methods before calling an operation. Each operation blocks commits, builds or allocates the
 * moves, runs an optional hook processor, then commits through AppServiceCommon.Commit. The Commit
 * callback sends event logs on a background task context. Generated lines and pick results are
 * exposed through InsertInvMoveDetails and AllPickDetails.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.BLL.FA;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.InvMove;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CommandProcessor.Additional;
using SCM.WMS7.Service.Common.CommandProcessor.Other;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateInvMovePickProcess;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.Common.ProcessHelper;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvMove
{
    public class MivirioInvMoveAppService : AppServiceBase
    {
        /// <summary>
        /// These are null until set. Hooks are invoked with ?. so they can stay unset, but
        /// generateInvMoveProcess is dereferenced directly by all three operations.
        /// </summary>
        IGeneratePickProcess generateProcess;
        IDataProcessor<inv_move_pick_detail> additionalProcess;
        IAssignInv buildInventoryProcess;
        protected ICommandProcessor<List<vinventory>> vinvPreProcess;
        ICommandProcessor preInvMoveProcess;
        IGenerateInvMoveProcess generateInvMoveProcess;
        ICommandProcessor<List<InvMoveDetailEditDTO>> commandProcessor;
        List<vinventory_location> invLocations = null;

        public List<InvMoveDetailEditDTO> insertInvMoveDetails;
        public List<inv_move_pick_detail> allPickDetails;



        public MivirioInvMoveAppService(IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public void SetPreProcess(ICommandProcessor<List<vinventory>> preProcess)
        {
            vinvPreProcess = preProcess;
        }

        public void SetInvMovePreProcess(ICommandProcessor preProcess)
        {
            preInvMoveProcess = preProcess;
        }

        public void SetGenerateProcess(IGeneratePickProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }

        /// <summary>
        /// This overload takes an IGenerateInvMoveProcess and is chosen by argument type. It
        /// supplies the move lines that every operation reads.
        /// </summary>
        public void SetGenerateProcess(IGenerateInvMoveProcess generateProcess)
        {
            generateInvMoveProcess = generateProcess;
        }

        public void SetInvLocations(List<vinventory_location> _invLocations)
        {
            invLocations = _invLocations;
        }

        public void SetAdditionalProcess(IDataProcessor<inv_move_pick_detail> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public void SetAdditionalCommandProcess(ICommandProcessor<List<InvMoveDetailEditDTO>> commandProcessor)
        {
            this.commandProcessor = commandProcessor;
        }

        public List<InvMoveDetailEditDTO> InsertInvMoveDetails { get => insertInvMoveDetails; }
        public List<inv_move_pick_detail> AllPickDetails { get => allPickDetails; }

        /// <summary>
        /// Sets owner and SKU owner to the same id. Each code falls back when options or the
        /// property is null. For example, null options gives RFMove, Normal, Optimize and N.
        /// </summary>
        private InvMoveEditDTO GenerateMoveEditDTO(string ownerId, InvMoveOptions options)
        {
            var Moveedit = new InvMoveEditDTO()
            {
                OWNER_ID = ownerId,
                SKU_OWNER_ID = ownerId,
                MOVE_MODE_SC = options?.MoveModeSC ?? "RFMove",
                MOVE_TYPE_SC = options?.MoveTypeSC ?? "Normal",
                MOVE_REASON_SC = options?.MoveReasonSC ?? "Optimize",
                IS_GENERATE_DEVICE_TASK = options?.IsGenrateTask ?? "N",
            };

            if (options?.UdfSetting != null)
                Moveedit.Extend(options.UdfSetting, "MOVE_");

        return Moveedit;
        }
        /// <summary>
        /// Groups lines by OWNER_ID and calls Create then CreateDetails for each group. For
        /// example, lines owned by A, A and B produce two headers: A with two lines and B with one.
        /// </summary>
        public void CreatInvMove(InvMoveOptions options)
        {
            var invMoveService = Unity.Resolve<InvMoveServiceNew>();
            // Blocks commits on the unit-of-work wrapper while moves are built, leaving saving to
            // the AppServiceCommon.Commit call at the end.
            this.UnitOfWorkWrap.ProhibitCommit();
            List<InvMoveDetailEditDTO> details = generateInvMoveProcess.GetProcessData();
            invMoveService.SetOptions(options);
            var regroup = details.GroupBy(x => x.OWNER_ID);
            foreach (var item in regroup)
            {
                invMoveService.Create(this.GenerateMoveEditDTO(item.Key, options));

                invMoveService.CreateDetails(item.ToList());
            }
            insertInvMoveDetails = details;
            // The hook receives the same list stored in InsertInvMoveDetails, after every group is
            // created and before the commit.
            commandProcessor?.Exceute(details);
            // The callback starts a new TaskContextWithWh and sends the event log through RunAsync
            // on it.
            AppServiceCommon.Commit(this, () =>
            {
                TaskContextWithWh taskContext = new TaskContextWithWh(Unity);
                taskContext.RunAsync(taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            });
        }

        /// <summary>
        /// Allocates an existing move rather than creating one. The move id comes from the first
        /// detail, or null for an empty list. The filter limits allocation to lines whose LINE_ID
        /// equals lineId. The generated lines are only stored and handed to the hook.
        /// </summary>
        public void Allocate(List<inv_move_detail> details, decimal lineId, List<vinventory> invs = null, bool isNotCheckStatus = false)
        {
            var invMoveService = Unity.Resolve<InvMoveServiceNew>();

            this.UnitOfWorkWrap.ProhibitCommit();

            List<InvMoveDetailEditDTO> manDetails = generateInvMoveProcess.GetProcessData();
            insertInvMoveDetails = manDetails;

            invMoveService.Init(details.FirstOrDefault()?.MOVE_ID);
            invMoveService.SetDetails(details);
            invMoveService.SetInvMoveDetailFilter(x => x.LINE_ID == lineId);
            // The caller's inventory list, possibly null, and the status-check flag are passed
            // straight through.
            invMoveService.Allocate(invs, isNotCheckStatus : isNotCheckStatus);

            commandProcessor?.Exceute(manDetails);

            AppServiceCommon.Commit(this, () =>
            {
                (new TaskContextWithWh(Unity)).RunAsync(taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            });
        }

        /// <summary>
        /// Creates and allocates in one pass, one owner group at a time. If no lines are generated
        /// it returns before any commit.
        /// </summary>
        public void CreatInvMoveOneKeyAllocate(InvMoveOptions options, bool isNotCheckStatus = false)
        {
            var invMoveService = Unity.Resolve<InvMoveServiceNew>();
            this.UnitOfWorkWrap.ProhibitCommit();

            // Runs before line generation.
            preInvMoveProcess?.Exceute();

            List<InvMoveDetailEditDTO> details = generateInvMoveProcess.GetProcessData();
            if (details.IsEmpty())
            {
                return;
            }
            insertInvMoveDetails = details;

            invMoveService.SetOptions(options);

            // Inventories come from buildInventoryProcess, or null when it is unset.
            invMoveService.SetInvMoveInvs(buildInventoryProcess?.GetVinventories());
            // The list is rebuilt on every call, so it holds only this run's picks.
            allPickDetails = new List<inv_move_pick_detail>();
            var regroup = details.GroupBy(x => x.OWNER_ID);
            foreach (var item in regroup)
            {
                invMoveService.Create(this.GenerateMoveEditDTO(item.Key, options));
                invMoveService.CreateDetails(item.ToList());
                // Allocates the group just created, with no explicit inventory list.
                invMoveService.Allocate(null, isNotCheckStatus);

                // Picks are gathered after each group's allocation, so the list ends with picks
                // from every owner.
                allPickDetails.AddRange(invMoveService.PickDetails);
            }

            // The hook sees all owners' picks together, before the commit.
            additionalProcess?.Exceute(allPickDetails);

            AppServiceCommon.Commit(this, () =>
            {
                TaskContextWithWh taskContext = new TaskContextWithWh(Unity);
                taskContext.RunAsync(taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            });
        }

        void CreaateInvMoveData()
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), Unity => {
            });
        }

        void CreatePickData()
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), Unity => {
            });
        }
    }
}
