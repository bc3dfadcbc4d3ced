/*
 * Wraps another IInvMoveConfirmService and forwards calls to it, adding one extra step after the
 * one-click confirm. SetProvide must be called before any member is used, because provide starts
 * null and every member dereferences it. CreateAndOneClickConfirm first lets the wrapped service
 * create and confirm the move. It then runs the subclass's Decorator with the move id, but only
 * when pick details exist. Invs and Picks read straight through to the wrapped service, so
 * Decorator sees whatever state that confirm left behind.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace     SCM.WMS7.Service.Inv
{
    public abstract class InvMoveConfirmServiceDecorator : IInvMoveConfirmService
    {
        /// <summary>
        /// Wrapped service; null until SetProvide is called.
        /// </summary>
        private IInvMoveConfirmService provide;

        /// <summary>
        /// 库存容器
        /// </summary>
        public List<vinventory> Invs => provide.Invs;
        public List<inv_move_pick_detail> Picks => provide.Picks;
        /// <summary>
        /// 装饰类，不要直接用其new的对象，其是配合InvMoveConfirmService使用的
        /// </summary>
        /// <param name="moveId"></param>
        protected abstract void Decorator(string moveId);
        /// <summary>
        /// 一键创建下架拣货单
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="detailDtos"></param>
        /// <returns></returns>
        public string CreateAndOneClickConfirm(InvMoveEditDTO dto, List<InvMoveDetailEditDTO> detailDtos)
        {
            var moveId = provide.CreateAndOneClickConfirm(dto, detailDtos);
            // Picks is read after the confirm, so it reflects what that call produced; with no
            // picks the extra step is skipped and the move id is returned as is.
            if (Picks.Count == 0)
            {
                return moveId;
            }
            Decorator(moveId);
            return moveId;
        }
        /// <summary>
        /// 通过下架库存生成移库单明细
        /// </summary>
        /// <param name="invmove"></param>
        /// <param name="invs"></param>
        /// <param name="toInvInfo"></param>
        /// <param name="udf"></param>
        /// <param name="moveQty"></param>
        /// <returns></returns>
        public Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> GenerateByInvs(InvMoveDTO invmove, List<vinventory> invs, InvKey toInvInfo, UDFSettingDTO udf, decimal? moveQty = null)
        {
            return provide.GenerateByInvs(invmove, invs, toInvInfo, udf, moveQty);
        }
        /// <summary>
        /// 设置库存
        /// </summary>
        /// <param name="invs"></param>
        public void SetInvMoveInvs(List<vinventory> invs)
        {
            provide.SetInvMoveInvs(invs);
        }
        /// <summary>
        /// 提供类
        /// </summary>
        /// <param name="provide"></param>
        public void SetProvide(IInvMoveConfirmService provide)
        {
            // Calls made after this go to the new service; nothing stops it being replaced later.
            this.provide = provide;
        }
    }
}
