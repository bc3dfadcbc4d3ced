/*
 * Declares the SKU barcode service contract: listing and searching barcodes, deleting them by an
 * id string or by a DTO list, saving one or many barcodes, and resolving a barcode to a SKU id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService.CrossDomain;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuBarcodeService
    {
        List<SkuBarcodeListQueryDTO> GetSkuBarcodeListByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据Id的delimiter分割批量删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> Delete(string ids);

        /// <summary>
        /// Returns a string, whereas Delete above returns a SyncResult list.
        /// </summary>
        string DeleteByList(List<SkuBarcodeListQueryDTO> list);

        /// <summary>
        /// wh defaults to null and flag to true, and SaveSkuBarcodeList uses the same defaults.
        /// </summary>
        SyncResult SaveSkuBarcode(SkuBarcodeListQueryDTO barcodedto, WHConfigQueryDTO wh = null, bool flag = true);

        List<SyncResult> SaveSkuBarcodeList(List<SkuBarcodeApiEditDTO> barcodeList, WHConfigQueryDTO wh = null, bool flag = true);
        /// <summary>
        /// isUpdate has no default, so every caller must state it.
        /// </summary>
        List<SyncResult> BatchSaveSkuBarcode(List<SkuBarcodeEditDTO> barcodeList, bool isUpdate);

        /// <summary>
        /// 根据条码获 商品Id 如未查到则为条码
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        string GetSkuId(string barcode, string ownerId = null);

        /// <summary>
        /// 查询条码
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<sku_barcode> SearchSkuBarcode(SearchParameters seachParameters);

    }
}
