/*
 * Declares the barcode service contract. It covers querying barcode lists, deleting by id string
 * or by DTO list, saving single, listed or batched barcodes, and resolving a barcode to its SKU
 * id. Every write method except DeleteByList reports its outcome as SyncResult values.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuBarcodeService
    {
        /// <summary>
        /// 根据用户输入的WHERE条件数据查询【sku_barcode_list】商品条形码(USED)列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SkuBarcodeListQueryDTO> GetSkuBarcodeListByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据条码Id列表 删除条码 逻辑删除Flag=1 Application赋值到request.SkuBarcodeIdList
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> Delete(string ids);

        /// <summary>
        /// Takes DTOs rather than an id string and returns one string, unlike Delete, which returns
        /// a list of SyncResult.
        /// </summary>
        string DeleteByList(List<SkuBarcodeListQueryDTO> list);

        /// <summary>
        /// Both wh and flag are optional, so callers may save without passing a warehouse
        /// configuration.
        /// </summary>
        SyncResult SaveSkuBarcode(SkuBarcodeListQueryDTO barcodedto, WHConfigQueryDTO wh = null, bool flag = true);

        /// <summary>
        /// List counterpart of SaveSkuBarcode, with the same optional wh and flag parameters.
        /// </summary>
        List<SyncResult> SaveSkuBarcodeList(List<SkuBarcodeApiEditDTO> barcodeList, WHConfigQueryDTO wh = null, bool flag = true);



        /// <summary>
        /// 扫描自动打印条码
        /// 自动增加条码
        /// </summary>
        /// <param name="barcodeList"></param>
        /// <param name="isUpdate">true为保存／false为校验</param>
        /// <returns></returns>
        List<SyncResult> BatchSaveSkuBarcode(List<SkuBarcodeEditDTO> barcodeList,bool isUpdate);


        /// <summary>
        /// 获取条码对应的skuId
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        string GetSkuId(string barcode,string ownerId=null);


        /// <summary>
        /// Returns sku_barcode model rows, whereas GetSkuBarcodeListByParam returns query DTOs for
        /// the same kind of parameters.
        /// </summary>
        List<sku_barcode> SearchSkuBarcode(SearchParameters seachParameters);
    }
}
