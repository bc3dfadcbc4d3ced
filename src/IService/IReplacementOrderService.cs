/*
 * Declares the replacement-order contract: search and lookup by id, create, edit and batch delete,
 * plus two checks that take no arguments.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IReplacementOrderService
    {
        /// <summary>
        /// CheckExist and CheckStatus take no arguments, so they can act only on state held by the
        /// implementation; SetParam, by id or by entity, is the member here that can supply it.
        /// </summary>
        void SetParam(string replacementId);
        void SetParam(replacement_order replacementOrder);
        List<replacement_order> Search(SearchParameters searchParameters);
        replacement_order GetModelById(string replacementId);

        string Create(ReplacementOrderEditDTO editDto);
        void Edit(ReplacementOrderEditDTO editDto);
        List<SyncResult> Delete(List<string> replacementId);

        void CheckExist();
        void CheckStatus();

    }
}
