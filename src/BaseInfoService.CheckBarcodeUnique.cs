/*
 * Checks incoming barcodes against already-existing ones and checks pack IDs for duplicates.
 * CheckBarcodeUnique drops every incoming barcode that matches an existing one from
 * barcodedataList, clears the matching B_UDF property on TempModel, and returns one failure
 * SyncResult per conflict. Both arguments are changed in place. CheckSkuPackExist signals a
 * duplicate by throwing rather than by returning results.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        private List<SyncResult> CheckBarcodeUnique(WHConfigQueryDTO WhConfigDto, List<sku_barcode_list> barcodedataList, sku_barcode TempModel, List<sku_barcode_list> queryList)
        {
            // With no existing barcodes, nothing can clash, so both lists and TempModel are left
            // unchanged.
            if (queryList == null || !queryList.Any())
            {
                return new List<SyncResult>();
            }
            List<SyncResult> result = new List<SyncResult>();
            List<sku_barcode_list> badList = new List<sku_barcode_list>();
            // This walks from the end, so results come out in reverse input order. Removal waits
            // until after this loop so the indexes stay valid while it runs.
            for (int i = barcodedataList.Count - 1; i > -1; i--)
            {
                var entity = queryList.FirstOrDefault(q => q.BARCODE == barcodedataList[i].BARCODE);
                if (entity != null)
                {
                    badList.Add(barcodedataList[i]);
                    result.Add(new SyncResult()
                    {
                        WH_ID = WhConfigDto.WH_GID,
                        DATA_ID = barcodedataList[i].SKU_ID,
                        IS_OK = "N",
                        ERROR_MSG = C.R("条码" + barcodedataList[i].BARCODE + "已存在，请检查！")
                    });
                }
            }

            PropertyInfo[] propertyInfos = (TempModel.GetType()).GetProperties();

            foreach (var bad in badList)
            {
                // Remove takes out only the first entry equal to bad.
                barcodedataList.Remove(bad);
                foreach (var info in propertyInfos)
                {
                    // Only properties whose name contains B_UDF are checked. The break clears at
                    // most one such property per conflicting barcode.
                    if (info.Name.Contains("B_UDF"))
                    {
                        var udfValue = info.GetValue(TempModel, null);
                        if (udfValue != null && bad.BARCODE == udfValue.ToString())
                        {
                            info.SetValue(TempModel, "");
                            break;
                        }
                    }
                }
            }
            return result;
        }

        private void CheckSkuPackExist(SkuEditDTO skuItem, SkuPackEditDTO skuPackitem, HashSet<string> packIds)
        {
            // Throws on the first pack ID already in packIds, which stops the caller's processing
            // at that point.
            if (packIds.Contains(skuPackitem.PACK_ID))
            {
                throw new BusinessException(
                    string.Format(C.R("{0}[{1}]{2}[{3}]已存在"),
                        C.R("SKU_ID"),
                        skuItem.SKU_ID,
                        C.R("sku_pack"),
                        skuPackitem.PACK_ID)
                );
            }
        }
    }
}
