/*
 * Declares inventory arrange orders: searching them, loading and adding them, and saving their
 * warehouse and history details. It also covers batch actions over arrange ids, each returning one
 * list of SyncResult. Several members pass the same DTO types between them, so what one method
 * returns is the shape that a save method takes.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// ServiceContract, from System.ServiceModel, marks this interface as a WCF service contract.
    /// </summary>
    [ServiceContract]
    public interface IInvArrangeService
    {
        List<InvArrangeQueryDTO> SearchInvArrangeOrder(SearchParameters seachParameters);

        InvArrangeEditDTO GetInvArrangeEditDTOById(string id);

        string AddInvArrangeOrder(InvArrangeEditDTO adto);

        List<InvArrangeDetailQueryDTO> GetArrDetailQueryDtoList(SearchParameters seachParameters);

        List<InvArrangeDetailHistoryQueryDTO> GetArrDetailHistoryQueryDtoList(SearchParameters seachParameters);

        /// <summary>
        /// Returns InvArrangeWhDetailQueryDTO rows, the same type that SaveInvArrangeDetail takes.
        /// The rows read here can be edited and passed back to that save.
        /// </summary>
        List<InvArrangeWhDetailQueryDTO> GetinvArrangewhD(InvArrangeLotEditDTO InvArrangeDto);
        string SaveInvArrangeDetail(List<InvArrangeWhDetailQueryDTO> InvArrangeWlist);

        /// <summary>
        /// Takes the same InvArrangeDetailEDQueryDTO type that GetArrangeDetailEdit returns.
        /// </summary>
        string SaveInvArrangeDetailHistory(List<InvArrangeDetailEDQueryDTO> InvArrDhistory);
        List<SyncResult> SaveArrang(List<string> arrangeId);
        /// <summary>
        /// This is the only member here that takes a single SearchParameter instead of
        /// SearchParameters or a list of ids.
        /// </summary>
        List<SyncResult> CancelAllocation(SearchParameter searchParameter);

        List<SyncResult> CancelArrang(List<string> arrangeId);

        List<SyncResult> ConfirmInvArrange(List<string> arrangeId);

        List<SyncResult> DeleteInvArrange(List<string> arrangeId);

        List<SyncResult> DeleteDetailInvArrange(List<string> arrangeId);

        List<InvArrangeDetailEDQueryDTO> GetArrangeDetailEdit(List<string> guid);

        /// <summary>
        /// Takes the same InvArrangeDetailHistoryQueryDTO type that GetArrDetailHistoryQueryDtoList
        /// returns, as does DetailHistoryUpdate.
        /// </summary>
        string SaveDetailHistory(List<InvArrangeDetailHistoryQueryDTO> InvArrangehist);

        List<SyncResult> CancelSpiltArrange(List<string> arrangeId);

        string DetailHistoryUpdate(List<InvArrangeDetailHistoryQueryDTO> InvArrangehist);


    }

}
