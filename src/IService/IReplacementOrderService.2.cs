/*
 * Declares the contract for replacement orders: search, fetch by id, create, edit, batch delete,
 * two SetParam overloads and two checks.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IReplacementOrderService
    {
        /// <summary>
        /// The two overloads let a caller pass either an id or an already loaded replacement_order.
        /// </summary>
        void SetParam(string replacementId);
        void SetParam(replacement_order replacementOrder);
        List<replacement_order> Search(SearchParameters searchParameters);
        replacement_order GetModelById(string replacementId);
        string Create(ReplacementOrderEditDTO editDto);
        void Edit(ReplacementOrderEditDTO editDto);
        List<SyncResult> Delete(List<string> replacementId);
        /// <summary>
        /// CheckExist and CheckStatus take no arguments, so they can only work from state the
        /// implementing object already holds, such as what SetParam was given.
        /// </summary>
        void CheckExist();
        void CheckStatus();
    }
}
