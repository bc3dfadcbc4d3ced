/*
 * Rewrites a dynamic search so that a barcode typed into the SKU_ID condition is replaced by the
 * matching SKU ids, and that condition becomes an In match. If the query also filters on
 * RECEIPT_ID, the barcode is resolved through ConvertBarcodeToSkuId, scoped to those receipts as
 * inbound orders. Otherwise it is resolved through the owner-scoped lookup in CommonMethod. The
 * class also stores the _isNoConvertValue flag and maps owner ids through a dictionary.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Dto.Repository;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Changes the conditions of the passed search in place, so it must run before the query is
        /// built from them.
        /// </summary>
        private void GetSkuIdBySkuBarcode(SearchParameters search)
        {
            if (search.QueryModel != null && search.QueryModel.Items != null && search.QueryModel.Items.Count > 0)
            {
                //商品条码特殊处理
                var skubarconditem = search.QueryModel.Items.FirstOrDefault(n => n.Field == "SKU_ID" && n.Method != Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In && n.Method != Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Not);              //商品条码

                // Only a SKU_ID condition that is not already In or Not counts as a barcode.
                if (skubarconditem != null && skubarconditem.Value != null)
                {
                    var ownerConditem = search.QueryModel.Items.FirstOrDefault(n => n.Field == "OWNER_ID" && n.Method == Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal); //货主

                    // Stays null unless there is an OWNER_ID Equal condition with a value, and is
                    // then passed on as a null owner.
                    string ownerId = null;
                    if (ownerConditem != null && ownerConditem.Value != null)
                    {
                        ownerId = ownerConditem.Value.ToString();
                    }
                    // Set to In because a barcode can resolve to several ids. A second pass over
                    // the same search then skips this condition instead of converting the ids
                    // again.
                    skubarconditem.Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In;
                    var rOrderIDEqlItem = search.QueryModel.Items.FirstOrDefault(n => n.Field == "RECEIPT_ID" && n.Method == Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal); //单号
                    var rOrderIDInItem = search.QueryModel.Items.FirstOrDefault(n => n.Field == "RECEIPT_ID" && n.Method == Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In); //单号
                    // An Equal condition on RECEIPT_ID wins over an In condition. For example,
                    // with both RECEIPT_ID = "R1" and RECEIPT_ID In ["R2","R3"], only "R1" is
                    // used.
                    if (rOrderIDEqlItem != null || rOrderIDInItem != null)
                    {
                        List<string> orderIDs = null;
                        if (rOrderIDEqlItem != null)
                        {
                            orderIDs = new List<string>() { Convert.ToString(rOrderIDEqlItem.Value) };
                        }
                        else if (rOrderIDInItem.Value is string[])
                        {
                            orderIDs = (rOrderIDInItem.Value as string[]).ToList();
                        }
                        else if (rOrderIDInItem.Value is List<string>)
                        {
                            orderIDs = rOrderIDInItem.Value as List<string>;
                        }
                        else if (rOrderIDInItem.Value is IEnumerable<string>)
                        {
                            orderIDs = (rOrderIDInItem.Value as IEnumerable<string>).ToList();
                        }
                        else
                        {
                            // A RECEIPT_ID In value of any other type is replaced by the single
                            // order id "NONE".
                            orderIDs = new List<string>() { "NONE" };
                        }

                        // The barcode is resolved only among the listed receipts, with the order
                        // type "IN".
                        skubarconditem.Value = ConvertBarcodeToSkuId(new SCM.WMS7.DTO.Other.ConvertBarcodeToSkuIdParam()
                        {
                            OrderIds = orderIDs,
                            OrderType = "IN",
                            OwnerId = ownerId,
                            Barcode = Convert.ToString(skubarconditem.Value)
                        });
                    }
                    else
                    {
                        skubarconditem.Value = GetSkuIdBySkuBarcode(ownerId, skubarconditem.Value.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// 商品条码修改单入库
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public List<string> GetSkuIdBySkuBarcode(string ownerId, string barcode)
        {
            // Hands the work to CommonMethod, which uses this service's unity instance.
            return CommonMethod.GetSkuIDBySkuBarcode(ownerId, barcode, unity);
        }

        public void SetIsNoConvertValue(bool isNoConvertValue)
        {
            // Kept on this instance, so it applies to later calls on the same service object.
            _isNoConvertValue = isNoConvertValue;
        }

        /// <summary>
        /// 设置商品货主id
        /// </summary>
        private string BuildSkuOwnerId(string ownerId, Dictionary<string, string> dicSkuOwner)
        {
            // An owner id with no entry in the dictionary is returned unchanged. For example, with
            // {"A":"B"}, "A" becomes "B" and "C" stays "C".
            if (dicSkuOwner.ContainsKey(ownerId)) ownerId = dicSkuOwner[ownerId];
            return ownerId;
        }
    }
}
