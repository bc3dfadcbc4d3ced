/*
 * Creates inv_adj orders through Create, which returns a string. CreateDetails takes detail DTOs
 * without an order id, Confirm works by id, and CreateAndOneClickConfirm takes the header and
 * details in one call. Init and SetDetailFilter return nothing.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.IService
{
    public interface IInvAdjService
    {
        void Init(string adjId);

        inv_adj GetOrder(string adjId);

        string Create(InvAdjEditDTO dto);

        void CreateDetails(List<InvAdjDetailQueryDTO> dtos);

        /// <summary>
        /// iscommt defaults to false.
        /// </summary>
        void Confirm(string adjId, bool iscommt = false);

        string CreateAndOneClickConfirm(InvAdjEditDTO dto, List<InvAdjDetailQueryDTO> dtos);

        /// <summary>
        /// 搜索 只返回查询范围内的符合权限的数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<inv_adj> Search(SearchParameters search);

        void CreateUnreceivedDetail(InvAdjUnreceivedDetailDTO dto);

        /// <summary>
        /// The filter is an expression tree over inv_adj_detail, not a compiled delegate.
        /// </summary>
        void SetDetailFilter(Expression<Func<inv_adj_detail, bool>> filter);

        void UnHoldInvs(string invAdjId);
    }
}
