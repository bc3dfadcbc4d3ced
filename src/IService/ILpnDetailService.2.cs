/*
 * Defines the LPN detail service. It gets, searches, creates, edits and deletes lpn_detail rows,
 * and the rows are keyed by guid.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Lpn货物服务接口
    /// </summary>
    public interface ILpnDetailService
    {
        /// <summary>
        /// Exposes the lpn_detail row held by the instance.
        /// </summary>
        lpn_detail LpnDetail { get; }

        lpn_detail Get(string guid);

        List<lpn_detail> Search(SearchParameters search);

        /// <summary>
        /// Returns a string id for the new row, the same key type that Get and Delete accept.
        /// </summary>
        string Create(LpnDetailEditDTO editDto);
        
        void Edit(LpnDetailEditDTO editDto);

        void Delete(string guid);
    }
}
