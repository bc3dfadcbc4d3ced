/*
 * Declares the operations on disassembly orders. They cover searching and editing an order, its
 * detail lines and its BOM detail lines, then allocation, picking, execution and putaway, and
 * finally closing, cancelling and multi-lot handling. Query methods take a SearchParameters object
 * and return lists of query DTOs, while edit methods take edit DTOs. Most batch actions take a
 * list of order or pick ids and report their outcome as a list of SyncResult. Several create and
 * save methods return a single string instead.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface IDisassemblyService
    {
        List<DisassemblyOrderQueryDTO> SearchDisassemblyOrder(SearchParameters seachParameters);
        /// <summary>
        /// Returns one DisassemblyOrderEditDTO for a single string id, unlike the list-returning
        /// searches around it.
        /// </summary>
        DisassemblyOrderEditDTO GetDisassemblyOrderEditDtpoById(string id);
        List<DisassemblyDetailQueryDTO> GetDisassemblyDetailQueryDto(SearchParameters seachParameters);
        List<DisassemblyBomDetailQueryDTO> GetDisassemblyBomDetailQueryDto(SearchParameters seachParameters);
        string AddDisassemblyBomDetail(DisassemblyBomDetailEditDTO adto);
        string SaveDetail(DisassemblyDetailEditDTO disassemblyDetailDto);
        /// <summary>
        /// Both creation methods take the same arguments: an edit DTO, an AssemblyOrderParameter
        /// and an optional IsBde flag. A call that leaves out IsBde passes false.
        /// </summary>
        string AddDisassemblyOrder(DisassemblyOrderEditDTO adto, DTO.Other.AssemblyOrderParameter param, bool IsBde = false);
        string AddDisassemblyOrder2(DisassemblyOrderEditDTO dto, DTO.Other.AssemblyOrderParameter param, bool IsBde = false);
        string UpdateDisassemblyOrder(DisassemblyOrderEditDTO adto);
        List<DisassemblyPickDetailQueryDTO> GetDisassemblyPickDetailQueryDto(SearchParameters seachParameters);
        List<DisassemblyPutawayDetailQueryDTO> GetDisassemblyPutawayDetailQueryDto(SearchParameters seachParameters);
        /// <summary>
        /// Deletes orders in bulk by id, and the outcomes come back as a list of SyncResult.
        /// </summary>
        List<SyncResult> DeleteDisassemblyOrder(List<string> DisassemblyIds);
        /// <summary>
        /// These line-level changes take the order id together with a list of decimal line ids, so
        /// a call names its lines within one order.
        /// </summary>
        void DeleteDisassemblyBomDetail(string disassemblyId, List<decimal> lineIds);
        void UpdateBomDetailIsMainDisassembly(string disassemblyId, List<decimal> lineIds);
        string UpdateDisassemblyPickDetailQueryDto(HandoverDTO v);
        List<DTO.Query.ShippingWhDetailQueryDTO> GetManualAllocateInvData(DisassemblyBDAllocateEditDTO BDAllocateEditDto);
        /// <summary>
        /// AutoAllocate is overloaded: one form takes only the order id, and the other adds a lots
        /// string.
        /// </summary>
        List<SyncResult> AutoAllocate(string disassemblyId);
        List<SyncResult> AutoAllocate(string disassemblyId, string lots);
        string ManualAllocateDisassembly(List<DTO.Query.ShippingPickDetailQueryDTO> shippingpicklist);
        string CancelAllocateDisassembly(List<string> disassemblyPickId);
        List<SyncResult> ExecuteDisassemblyPick(List<DisassemblyPickDetailQueryDTO> aplist);
        List<SyncResult> CancelDisassemblyPick(List<string> disassemblyPickIds);
        List<SyncResult> ExeDisassemblyOrder(List<string> disassemblyIds);
        /// <summary>
        /// Single-order overload of ExeDisassemblyOrder. Besides the id and the received lines, its
        /// optional arguments default to IsForceWholeOrder = true, detailList = null, pick = null,
        /// IsChenkLot = false and fromLpnId = null. A call with just the id and receiveds therefore
        /// uses those values.
        /// </summary>
        void ExeDisassemblyOrder(string disassemblyId, List<DTO.Api.DisassemblyOrderReceivedReqeustDTO> receiveds, bool IsForceWholeOrder = true,
            List<Model.Models.disassembly_detail> detailList = null, Model.Models.disassembly_pick_detail pick = null, bool IsChenkLot = false, string fromLpnId = null);
        List<SyncResult> DisassemblyOrderClose(List<string> disassemblyIds);
        List<SyncResult> DisassemblyForciblyClose(List<string> disassemblyIds);
        string DisassemblyManualPutaway(DisassemblyPutawayDetailQueryDTO putawayDto);
        string CancelDisassemblyPutaway(List<string> putPickId);
        string DisassemblyPutaway(List<string> putPickId);
        List<SyncResult> CancelDisassemblyOrder(List<string> disassemblyIds);
        List<SyncResult> DisassemblyConfirmPick(List<string> disassemblyIds);
        /// <summary>
        /// When isSupplementDisassembly is left out, it is true.
        /// </summary>
        List<SyncResult> DisassemblyConfirmComplete(List<DisassemblyPickDetailQueryDTO> pickedDetails, bool isSupplementDisassembly = true);
        /// <summary>
        /// Returns a bool for one order id instead of a SyncResult list.
        /// </summary>
        bool CheckDisassemblyBomQtyNeedBackCalc(string disassemblyOrderId);
        /// <summary>
        /// Creates several orders from a list of edit DTOs that all share one
        /// AssemblyOrderParameter, and returns a list of strings.
        /// </summary>
        List<string> BatchCreateDisassemblyOrder(List<DisassemblyOrderEditDTO> disassemblyOrderList, AssemblyOrderParameter param);
        /// <summary>
        /// udfDto is optional and is null when omitted.
        /// </summary>
        List<SyncResult> DisassemblyOrderCancel(List<string> ids, DisassemblyOrderEditDTO udfDto = null);

        List<SyncResult> RevokerBillingInvoice(List<string> assemblyIds);

        /// <summary>
        /// GetMultiLotDisassembly and SaveDisassemblyMultiLot use the same MultiLotDisassemblyDTO
        /// type, so a DTO read by the first can be passed to the second.
        /// </summary>
        MultiLotDisassemblyDTO GetMultiLotDisassembly(string disassemblyId);
        List<SyncResult> SaveDisassemblyMultiLot(MultiLotDisassemblyDTO multiLotDisassembly);
        List<SyncResult> BatchSaveDisassemblyOrder(List<DisassemblyOrderEditDTO> disassemblyDtoList);
        List<SyncResult> BatchSaveDisassemblyBomDetail(List<DisassemblyBomDetailEditDTO> disassemblyBomDetailDtoList);
        List<SyncResult> SaveDisassemblyBomDetail(List<DisassemblyBomDetailEditDTO> disassemblyBomDetailDtoList);
        List<SyncResult> ModifySyncFlag(List<string> idList);

        /// <summary>
        /// Unlike the other members, this returns nothing and takes a DisassemblyOptions object
        /// rather than order data.
        /// </summary>
        void SetDissassemblyOptions(DisassemblyOptions disassemblyOptions);
        List<SyncResult> CancelCloseOrder(List<string> disassemblyIdList);
    }
}
