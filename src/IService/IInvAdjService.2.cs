/*
 * Declares inventory adjustment operations: Init by adjustment id, creation of the header and
 * details, confirm, search, unhold, and a combined create with one-click confirm. SetDetailFilter
 * takes an Expression over inv_adj_detail, so the filter is passed as an expression tree rather
 * than as a compiled delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IInvAdjService
    {
        void Init(string adjId);
        inv_adj GetOrder(string adjId);
        string Create(InvAdjEditDTO dto);
        void CreateDetails(List<InvAdjDetailQueryDTO> dtos);

        /// <summary>
        /// iscommt is optional and is false when omitted.
        /// </summary>
        void Confirm(string adjId, bool iscommt = false);

        string CreateAndOneClickConfirm(InvAdjEditDTO dto,
            List<InvAdjDetailQueryDTO> dtos);

        List<inv_adj> Search(SearchParameters search);

        void CreateUnreceivedDetail(InvAdjUnreceivedDetailDTO dto);
        void SetDetailFilter(Expression<Func<inv_adj_detail, bool>> filter);
        void UnHoldInvs(string invAdjId);
    }
}
