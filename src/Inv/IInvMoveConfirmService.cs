using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Keeps the current inventories and pick rows on the instance, so one instance serves one
    /// move.
    /// </summary>
    public interface IInvMoveConfirmService
    {
        /// <summary>
        /// 当前添加的库存
        /// </summary>
        List<vinventory> Invs { get; }
        /// <summary>
        /// 移动库存时添加的拣配数据
        /// </summary>
        List<inv_move_pick_detail> Picks { get; }
        /// <summary>
        /// 设置当前添加的库存
        /// </summary>
        /// <param name="invs"></param>
        void SetInvMoveInvs(List<vinventory> invs);
        /// <summary>
        /// 按库存生成，自动带入lotattribute信息
        /// </summary>
        /// <param name="invs">移动库存集合</param>
        /// <param name="toInvInfo">移动到的库存</param>
        /// <param name="udf"></param>
        /// <param name="moveQty"></param>
        /// <returns></returns>
        Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> GenerateByInvs(InvMoveDTO invmove,List<vinventory> invs,
            InvKey toInvInfo, UDFSettingDTO udf, decimal? moveQty=null);
        /// <summary>
        /// 创建并一键确认
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="detailDtos"></param>
        string CreateAndOneClickConfirm(InvMoveEditDTO dto, List<InvMoveDetailEditDTO> detailDtos);
    }
}
