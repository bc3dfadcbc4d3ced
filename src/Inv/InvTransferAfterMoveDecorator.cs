/*
 * Builds the default one-click move-confirm service by wrapping the core move service in a
 * decorator. After the move is confirmed, the decorator hands the move id, its pick details and
 * the loaded inventory to a transfer-by-location-flag process and runs that process's one-key
 * confirm. The default service's constructor switches off auto-commit on the core service and sets
 * the core service as the decorator's wrapped service. Every call is then forwarded through the
 * decorator, so one CreateAndOneClickConfirm both confirms the move and, when picks exist,
 * performs the transfer.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 移库之后成库存转移的业务，所有的移库都会组合该业务
    /// </summary>
    public class InvTransferAfterMoveDecorator : InvMoveConfirmServiceDecorator
    {
        private IInvTrasferByLocFlagProcess _invTrasferByLocFlagProcess;
        public InvTransferAfterMoveDecorator(MoveInvTrasferByLocFlagProcess invTrasferByLocFlagProcess)
        {
            this._invTrasferByLocFlagProcess = invTrasferByLocFlagProcess;
        }

        protected override void Decorator(string moveId)
        {
            // Order matters: the process gets the move id and picks first, then the inventory, and
            // only then runs the confirm that uses both.
            _invTrasferByLocFlagProcess.InitData(moveId, Picks);
            _invTrasferByLocFlagProcess.SetInventorys(Invs);
            _invTrasferByLocFlagProcess.InvTrasferOneKeyConfirm();
        }
    }
    /// <summary>
    /// 默认消极业务
    /// </summary>
    public class InvMoveConfirmDefaultService : IInvMoveConfirmService
    {
        /// <summary>
        /// 核心业务
        /// </summary>
        private IInvMoveConfirmService invmoveConfirmService;
        public InvMoveConfirmDefaultService(InvMoveServiceNew invMoveService, InvTransferAfterMoveDecorator invTransferDecorator)
        {
            //核心服务不能自动提交
            invMoveService.SetAutoCommit(false);
            // Must happen before any call is forwarded, since the decorator's members dereference
            // its wrapped service.
            invTransferDecorator.SetProvide(invMoveService);
            invmoveConfirmService = invTransferDecorator;
        }
        /// <summary>
        /// 一键移库确认后会去绑定库存
        /// </summary>
        public List<vinventory> Invs => invmoveConfirmService.Invs;

        public List<inv_move_pick_detail> Picks => invmoveConfirmService.Picks;
        /// <summary>
        /// 移库单一键完成
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="detailDtos"></param>
        /// <returns></returns>
        public string CreateAndOneClickConfirm(InvMoveEditDTO dto, List<InvMoveDetailEditDTO> detailDtos)
        {
            // Goes through the decorator, so the transfer step follows the move confirm within
            // this one call.
            return invmoveConfirmService.CreateAndOneClickConfirm(dto, detailDtos);
        }

        public Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> GenerateByInvs(InvMoveDTO invmove, List<vinventory> invs, InvKey toInvInfo, UDFSettingDTO udf, decimal? moveQty = null)
        {
            return invmoveConfirmService.GenerateByInvs(invmove, invs, toInvInfo, udf, moveQty);
        }

        public void SetInvMoveInvs(List<vinventory> invs)
        {
            invmoveConfirmService.SetInvMoveInvs(invs);
        }
    }
}
