/*
 * Holds the collaborators that an inventory-move flow for this customer needs, and builds the move
 * header. Callers inject each processor through its setter before use; the constructor only passes
 * the work context and units of work to the base service. GenerateMoveEditDTO fills a move header
 * for one owner, taking each code from the options and falling back to a fixed default when the
 * options or that value is null. InsertInvMoveDetails and AllPickDetails expose the two public
 * result lists as read-only properties.
 */
using System.Collections.Generic;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateInvMovePickProcess;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.DTO.Extend;
using SCM.WMS7.Service.Inv;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvMove
{
    public class MivirioInvMoveAppService : AppServiceBase
    {
        IGeneratePickProcess generateProcess;
        IDataProcessor<inv_move_pick_detail> additionalProcess;
        IAssignInv  buildInventoryProcess;
        protected ICommandProcessor<List<vinventory>> vinvPreProcess;
        ICommandProcessor preInvMoveProcess;
        IGenerateInvMoveProcess generateInvMoveProcess;
        ICommandProcessor<List<InvMoveDetailEditDTO>> commandProcessor;
        List<vinventory_location> invLocations;

        /// <summary>
        /// These public fields back the InsertInvMoveDetails and AllPickDetails properties below
        /// and are only read in this class through them.
        /// </summary>
        public List<InvMoveDetailEditDTO> insertInvMoveDetails;
        public List<inv_move_pick_detail> allPickDetails;
        public MivirioInvMoveAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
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
        /// This overloads SetGenerateProcess, so the argument's type decides whether the pick
        /// generator field or the inventory-move generator field is set.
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
        public List<InvMoveDetailEditDTO> InsertInvMoveDetails { get {
                return insertInvMoveDetails;
            } }
        public List<inv_move_pick_detail> AllPickDetails { get { return allPickDetails; } }

        /// <summary>
        /// The owner ID fills both OWNER_ID and SKU_OWNER_ID. With options null the header gets
        /// RFMove mode, Normal type, Optimize reason and "N" for device tasks; otherwise each
        /// property that is null on options falls back to the same default.
        /// </summary>
        InvMoveEditDTO GenerateMoveEditDTO(string ownerId, InvMoveOptions options)
        {
            var moveEdit = new InvMoveEditDTO
            {
                OWNER_ID = ownerId,
                SKU_OWNER_ID = ownerId,
                MOVE_MODE_SC = options?.MoveModeSC ?? "RFMove",
                MOVE_TYPE_SC = options?.MoveTypeSC ?? "Normal",
                MOVE_REASON_SC = options?.MoveReasonSC ?? "Optimize",
                IS_GENERATE_DEVICE_TASK = options?.IsGenrateTask ?? "N",
            };
            // UdfSetting values are applied to the header through Extend with the "MOVE_" prefix;
            // without settings this step is skipped.
            if (options?.UdfSetting != null)
            {
                moveEdit.Extend(options.UdfSetting, "MOVE_");
            }
            return moveEdit;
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
