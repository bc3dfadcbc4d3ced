/*
 * Builds inventory move DTOs from vinventory rows, then creates and confirms them. GenerateByInvs
 * returns a header and detail DTO pair, which are the two inputs CreateAndOneClickConfirm takes,
 * so its output can be passed straight on. moveQty defaults to null.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 此服务适合【计划集货转换】调用
    /// </summary>
    public interface IInvMoveConfirmService
    {
         List<vinventory> Invs { get; }

        List<inv_move_pick_detail> Picks { get; }

        void SetInvMoveInvs(List<vinventory> invs);

        Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> GenerateByInvs(InvMoveDTO invmove, List<vinventory> invs, InvKey toInvInfo, UDFSettingDTO udf, decimal? moveQty =null);

        string CreateAndOneClickConfirm(InvMoveEditDTO dto, List<InvMoveDetailEditDTO> detailDtos);
    }
}
