/*
 * Covers shipping packing at three levels, packing, packing detail and detail list. Each level has
 * entity search, DTO search and an add method that returns a string. CancelPackingReview and
 * CancelPackingWeight take a list of packing ids and a list of carton numbers and return
 * SyncResult lists. SetOrder, SetReviewPickData and SetWaybillNo return nothing, so they put state
 * into the implementer for later calls.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    public interface IShippingPackingService
    {
        List<VPackingDetailListQueryDTO> SearchPackingDetailList(SearchParameters searchParameters);

        List<VPackingDetailSkuListQueryDTO> SearchPackingDetailSkuList(SearchParameters searchParameters);

        List<SyncResult> CancelPackingReview(List<string> packingIds, List<string> CartonNos);

        List<SyncResult> CancelPackingWeight(List<string> packingIds, List<string> CartonNos);

        string AddPacking(ShippingPackingEditDTO eidtDto);

        string AddPackingDetail(ShippingPackingDetailEditDTO eidtDto);

        string AddPackingDetailList(ShippingPackingDetailListEditDTO eidtDto);

        List<shipping_packing> Search(SearchParameters searchParameters);

        List<shipping_packing_detail> SearchDetail(SearchParameters searchParameters);

        List<shipping_packing_detail_list> SearchDetailList(SearchParameters searchParameters);

        /// <summary>
        /// Takes the same DTO type as AddPackingDetail and also returns a string.
        /// </summary>
        string AddEmptyPackingDetail(ShippingPackingDetailEditDTO eidtDto);

        void SetOrder(shipping_packing packingOrder);

        void SetReviewPickData(List<shipping_pick_detail> shippingPickDetailList);

        void SetWaybillNo(string waybillNo);

        List<ShippingPackingEditDTO> SearchToDto(SearchParameters searchParameters);

        List<ShippingPackingDetailEditDTO> SearchDetailToDto(SearchParameters searchParameters);

        List<ShippingPackingDetailListEditDTO> SearchDetailListToDto(SearchParameters searchParameters);
    }
}
