/*
 * Service contract for handover orders. It covers searching them and loading them as query or edit
 * DTOs, adding, deleting, closing and shipping them, generating handover lists by carrier and
 * order type, scanning and deleting waybills, confirming handover, and batch handover from hand
 * label orders. Most batch members take a list of IDs and return List<SyncResult>. Scan, confirm
 * and detail deletion instead return a single SyncResult.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    public interface IHandoverOrderService
    {
        List<DTO.Query.HandoverOrderQueryDTO> SearchHandoverOrder(SearchParameters seachParameters);

        DTO.Edit.HandoverOrderEditDTO GetHandoverOrderEditDTOById(string id);
        
        DTO.Query.HandoverOrderQueryDTO GetHandoverOrderQueryDTOById(string id);
        List<DTO.Query.HandoverOrderDetailQueryDTO> GetHandoverOrderDetailList(SearchParameters seachParameters);

        string AddHandoverOrder(DTO.Edit.HandoverOrderEditDTO adto);        

        /// <summary>
        /// 删除隔口单
        /// </summary>
        /// <param name="handoverIds"></param>
        /// <returns></returns>
        List<SyncResult> DeleteHandoverOrder(List<string> handoverIds);
        
        List<SyncResult> CloseHandoverOrder(List<string> handoverIds);
        
        List<SyncResult> ShippingById(List<string> orderIds);

        /// <summary>
        /// Takes the same carrier ID and order type lists as GenerateHandoverOrderList and also
        /// returns a HandoverListQueryDTO.
        /// </summary>
        DTO.Other.HandoverListQueryDTO GetHandoverGenerateOrderList(List<string> carrierIds, List<string> ordertypes);

        DTO.Other.HandoverListQueryDTO GenerateHandoverOrderList(List<string> carrierIds, List<string> ordertypes);

        /// <summary>
        /// A scan is identified by four strings (handover ID, waybill number, case number and
        /// handover type) and yields one SyncResult.
        /// </summary>
        SyncResult ExecuteScanHandover(string handoverId, string waybillNo, string caseNo, string handoverType);

        /// <summary>
        /// 分页查询隔口交接单维度明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<DTO.Api.HandoverChecklistQueryDto> GetByPageHandoverOrderDetailList(SearchParameters seachParameters, string displayType, string HandoverId);

        /// <summary>
        /// 删除交接单明细
        /// </summary>
        /// <param name="handoverId"></param>
        /// <param name="waybillNo"></param>
        /// <returns></returns>
        SyncResult DeleteHandoverDetail(string handoverId, string waybillNo);

        SyncResult HandoverConfirm(string handoverId,string HandoverType);

        /// <summary>
        /// Pairs one handover ID with one hand label ID, whereas BatchHandoverNoOrder below takes
        /// only a list of hand label IDs.
        /// </summary>
        void BatchHandover(string handoverId, string handLabelId);

        void DeleteHandoverByWaybillNo(string waybillNo);
        void SetHandoverOptions(HandoverOptions handoverOptions);
        void BatchHandoverNoOrder(List<string> handlabelIdList);
    }
}
