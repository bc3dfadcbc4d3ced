/*
 * Service contract for shipping packing. It searches packing orders, their details and their
 * detail lists, returning either entities or edit DTOs. It adds packing orders, details, detail
 * lists and empty boxes, and cancels review and weighing by packing ID and carton number.
 * SetOrder, SetReviewPickData and SetWaybillNo take a packing order, pick details and a waybill
 * number and return nothing.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    public interface IShippingPackingService
    {
        /// <summary>
        /// Each of these two searches takes SearchParameters and returns its own view DTO type.
        /// </summary>
        List<VPackingDetailListQueryDTO> SearchPackingDetailList(SearchParameters searchParameters);

        List<VPackingDetailSkuListQueryDTO> SearchPackingDetailSkuList(SearchParameters searchParameters);
        /// <summary>
        /// 取消[复核]
        /// </summary>
        /// <param name="packingIds"></param>
        /// <param name="CartonNos"></param>
        List<SyncResult> CancelPackingReview(List<string> packingIds, List<string> CartonNos);

        /// <summary>
        /// 取消[称重]
        /// </summary>
        /// <param name="packingIds"></param>
        /// <param name="CartonNos"></param>
        List<SyncResult> CancelPackingWeight(List<string> packingIds, List<string> CartonNos);

        /// <summary>
        /// 新增装箱主单
        /// </summary>
        string AddPacking(ShippingPackingEditDTO eidtDto);

        /// <summary>
        /// 新增装箱详细
        /// </summary>
        string AddPackingDetail(ShippingPackingDetailEditDTO eidtDto);

        /// <summary>
        /// 新增装箱详细明细
        /// </summary>
        /// <param name="eidtDto"></param>
        /// <returns></returns>
        string AddPackingDetailList(ShippingPackingDetailListEditDTO eidtDto);

        /// <summary>
        /// 查找装箱单
        /// </summary>
        List<shipping_packing> Search(SearchParameters searchParameters);

        /// <summary>
        /// Returns shipping_packing_detail entities, whereas SearchDetailToDto below returns
        /// ShippingPackingDetailEditDTO items for the same SearchParameters input.
        /// </summary>
        List<shipping_packing_detail> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// Returns detail list entities, whereas SearchDetailListToDto returns edit DTOs.
        /// </summary>
        List<shipping_packing_detail_list> SearchDetailList(SearchParameters searchParameters);

        /// <summary>
        /// 新增空箱
        /// </summary>
        /// <returns></returns>
        string AddEmptyPackingDetail(ShippingPackingDetailEditDTO eidtDto);

        /// <summary>
        /// 设置装箱主单
        /// </summary>
        void SetOrder(shipping_packing packingOrder);

        /// <summary>
        /// 设置复核明细
        /// </summary>
        void SetReviewPickData(List<shipping_pick_detail> shippingPickDetailList);

        /// <summary>
        /// 设置运单号
        /// </summary>
        void SetWaybillNo(string waybillNo);

        /// <summary>
        /// The three ...ToDto searches mirror Search, SearchDetail and SearchDetailList but return
        /// edit DTOs instead of entities.
        /// </summary>
        List<ShippingPackingEditDTO> SearchToDto(SearchParameters searchParameters);

        List<ShippingPackingDetailEditDTO> SearchDetailToDto(SearchParameters searchParameters);

        List<ShippingPackingDetailListEditDTO> SearchDetailListToDto(SearchParameters searchParameters);
    }
}
