/*
 * Handles scanning a case code against a shipping order. The last four characters of the code pick
 * the item, the order's lines for that item are loaded, and the case's lpn_detail rows are
 * returned with each line's picked and scanned quantities. In CASE mode, an unseen case is first
 * registered through AddLPNDetailAndUpdateOrderDetailUdf, which inserts a row stamped with order
 * header data and commits. The scan counter is stored as text in shipping_detail_udf.SOD_UDF9.
 * UpdateOrderDetail increments it and GetLPNDetailEX sums it.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.EFCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Command;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SOLTETORService : BaseService, IYLLYService
    {
        /// <summary>
        /// Errors come back as a result with empty lists and a msg code, and only the success
        /// result adds dudf9Count. "CASE" may create the case row, and "LPN" widens data to every
        /// status-10 row of the case's LPN.
        /// </summary>
        public object GetLPNDetailEX(string Code, string shippingOrder,string Collectiontype = "CASE")
        {
            // For example, Code "AB001234" looks up the item whose ItemUdf2 is "1234". If nothing
            // matches, the result is Error01.
            var itemInfo = GetItemByItemUdf2(Code.Substring(Code.Length - 4, 4));
            if (itemInfo == null)
            {
                return new
                {
                    data = new List<lpn_detail>(),
                    pickQty = new List<dynamic>(),
                    msg = "Error01"
                };
            }

            var orderDetail = _repo.GetByQuery<shipping_order_detail>(d => d.SKU_ID == itemInfo.ItemID && d.SHIPPING_ORDER_ID == shippingOrder);
            if (orderDetail == null || orderDetail.Count == 0)
            {
                return new
                {
                    data = new List<lpn_detail>(),
                    pickQty = new List<dynamic>(),
                    msg = "Error02"
                };
            }
            // Loaded once for the whole order. Later steps filter it by this item's LINE_IDs,
            // except dudf9Count, which sums every row.
            var shippingDetailUdfs = _repo.GetByQuery<shipping_detail_udf>(s => s.SHIPPING_ORDER_ID == shippingOrder);
            var lpnDetails = _repo.GetByQuery<lpn_detail>(d => d.CASE_ID == Code).ToList();
            if (lpnDetails == null || lpnDetails.Count == 0)
            {
                 
                if(Collectiontype== "CASE")
                {
                    var totalQty = orderDetail.Sum(d => d.PICKED_QTY);
                    var lineIDs = orderDetail.Select(d => d.LINE_ID);
                    var shippingDetailUdfList = shippingDetailUdfs.FindAll(d => lineIDs.Contains(d.LINE_ID));
                    decimal qty = 0;
                    if (shippingDetailUdfList != null && shippingDetailUdfList.Count > 0)
                    {
                        // The +1 counts the case being scanned now. For example, lines picked 3
                        // and 2 give totalQty 5, and UDF9 values "4" and "1" give qty 6, so 5 < 6
                        // returns Error05. With no udf rows, qty stays 0 and the check passes.
                        qty = shippingDetailUdfList.Select(d => string.IsNullOrEmpty(d.SOD_UDF9) ? 0 : Convert.ToDecimal(d.SOD_UDF9)).Sum(d => d) + 1;
                    }
                    if (totalQty < qty)
                    {
                        return new
                        {
                            data = new List<lpn_detail>(),
                            pickQty = new List<dynamic>(),
                            msg = "Error05"
                        };
                    }
                    // Because isUPdate is false, SOD_UDF9 is not incremented here, and the QTY 1
                    // entry only sets LPN_DUDF4 to the first line's LINE_ID. The call commits
                    // before the re-read below.
                    AddLPNDetailAndUpdateOrderDetailUdf(
                  new LpnDetailEditDTO()
                  {
                      STATUS = 10,
                      CASE_ID = Code,
                      LPN_ID = " "
                  },
                  new List<LpnDetailSaveUDF9> { new LpnDetailSaveUDF9 { LINE_ID = orderDetail.FirstOrDefault().LINE_ID, QTY = 1 } },
                  shippingOrder,
                  false
                   );
                    // Re-read so that the newly committed row is what the rest of the method
                    // returns.
                    lpnDetails = _repo.GetByQuery<lpn_detail>(d => d.CASE_ID == Code).ToList();
                }
                else
                {
                    return new
                    {
                        data = new List<lpn_detail>(),
                        pickQty = new List<dynamic>(),
                        msg = "Error03"
                    };
                }
               
            }

            // Only the first mapped row is used. Its LPN_ID fills each pickQty entry and drives
            // the LPN query.
            var lpndetail = WmsAutoMapper.Mapper.Map<List<lpn_detail>, List<LpnDetailQueryDTO>>(lpnDetails).FirstOrDefault();
            var lines = orderDetail.Select(d => d.LINE_ID);
            var detailList =    shippingDetailUdfs.FindAll(d => lines.Contains(d.LINE_ID));
            var list = new List<dynamic>();
            foreach (var detail in orderDetail)
            {             
                // A line with no udf row, or with an empty SOD_UDF9, reports DUDF9QTY 0.
                var udfs = detailList.FirstOrDefault(d => d.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && d.LINE_ID == detail.LINE_ID);
                list.Add(new
                {
                    detail.LINE_ID,
                    detail.PICKED_QTY,
                    DUDF9QTY = udfs == null || string.IsNullOrEmpty(udfs.SOD_UDF9) ? 0 : Convert.ToDecimal(udfs.SOD_UDF9),
                    LPN_ID = lpndetail == null ? "" : lpndetail.LPN_ID
                });
            }
            if (Collectiontype == "LPN")
            {
                // Replaces data with all status-10 rows that share the scanned case's LPN_ID. If
                // there are none, the result is Error04.
                lpnDetails = _repo.GetByQuery<lpn_detail>(d => d.LPN_ID == lpndetail.LPN_ID && d.STATUS == 10).ToList();
                if (!lpnDetails.Any())
                {
                    return new
                    {
                        data = new List<lpn_detail>(),
                        pickQty = new List<dynamic>(),
                        msg = "Error04"
                    };
                }
            }
            return new
            {
                data = lpnDetails,
                pickQty = list,
                msg = "Success",
                dudf9Count = shippingDetailUdfs.Sum(d => string.IsNullOrEmpty(d.SOD_UDF9) ? 0 : Convert.ToDecimal(d.SOD_UDF9))
            };
        }

        /// <summary>
        /// Validates the order id and DTO, and rejects a row that already has the same LPN_ID and
        /// CASE_ID. It builds the lpn_detail from the DTO and the order header, optionally
        /// increments each listed line's SOD_UDF9, then inserts. The single Commit saves the
        /// counter updates and the insert together.
        /// </summary>
        public void AddLPNDetailAndUpdateOrderDetailUdf(LpnDetailEditDTO addDto, List<LpnDetailSaveUDF9> lpnDetails, string SHIPPING_ORDER_ID, bool isUPdate = true)
        {
            #region 输入参数校验

            if (string.IsNullOrEmpty(SHIPPING_ORDER_ID))
            {
                throw new Exception(C.R("CustomsDeclaration_000134")); 
            }

            CheckLPNDetail(addDto);
            #endregion

            var shippingHeaderInfo = _repo.GetByID<shipping_order>(SHIPPING_ORDER_ID);
            if (shippingHeaderInfo == null)
            {
                throw new Exception(string.Format(C.R("CustomsDeclaration_000247"), SHIPPING_ORDER_ID));
            }

            #region 判断二段码是否重复
            var lpncheck = _repo.Get<lpn_detail>(l => addDto.LPN_ID == l.LPN_ID && l.CASE_ID == addDto.CASE_ID, false);
            if (lpncheck != null)
            {
                throw new Exception($"LPN_ID:{addDto.LPN_ID},CASE_ID:{addDto.CASE_ID}," + C.R("CustomsDeclaration_000248") + " ");
            }
            #endregion
            var lpnDetail = WmsAutoMapper.Mapper.Map<LpnDetailEditDTO, lpn_detail>(addDto, new lpn_detail());
            lpnDetail.GUID = Guid.NewGuid().ToString("N");
            AutoFillModelData(lpnDetail);
            // Uses the same last-four-characters item key as GetLPNDetailEX. An unmatched item
            // still inserts, with SKU_ID set from a resource text and SKU_NAME left empty.
            var itemInfo = GetItemByItemUdf2(lpnDetail.CASE_ID.Substring(lpnDetail.CASE_ID.Length - 4, 4));
            lpnDetail.LPN_DUDF2 = shippingHeaderInfo.WAYBILL_NO;
            lpnDetail.LPN_DUDF3 = shippingHeaderInfo.EXTERNAL_ORDER_ID2;
            lpnDetail.SKU_ID = itemInfo == null ? C.R("未找到对应货品") : itemInfo.ItemID;
            lpnDetail.SKU_NAME = itemInfo == null ? "" : itemInfo.ItemName;
            foreach (var item in lpnDetails)
            {
                // Each iteration overwrites LPN_DUDF4, so the inserted row keeps the LINE_ID of
                // the last entry.
                lpnDetail.LPN_DUDF4 = item.LINE_ID.ToString();

                if (isUPdate)
                {
                    UpdateOrderDetail(item.LINE_ID, item.QTY, SHIPPING_ORDER_ID);
                }
            }
           
            _repo.Insert<lpn_detail>(lpnDetail);
            _unitofWork.Commit();
        }

        /// <summary>
        /// Adds the scanned quantity to the order line's scan counter SOD_UDF9 (shipping_detail_udf; GetLPNDetailEX sums it
        /// against the picked quantity), adding the line's udf row when it has none; the caller commits.
        /// </summary>
        private void UpdateOrderDetail(decimal lineId, decimal? qty, string shippingOrderId)
        {
            var udf = _repo.Get<shipping_detail_udf>(d => d.SHIPPING_ORDER_ID == shippingOrderId && d.LINE_ID == lineId);
            if (udf == null)
            {
                // A new udf row starts at the scanned qty, or 0 when qty is null.
                _repo.Insert(new shipping_detail_udf { SHIPPING_ORDER_ID = shippingOrderId, LINE_ID = lineId, SOD_UDF9 = (qty ?? 0).ToString() });
                return;
            }
            // Parses the stored text, adds qty and writes the sum back as text. For example, "3"
            // plus 2 stores "5", and a null qty adds 0.
            udf.SOD_UDF9 = ((string.IsNullOrEmpty(udf.SOD_UDF9) ? 0 : Convert.ToDecimal(udf.SOD_UDF9)) + (qty ?? 0)).ToString();
            _repo.Update(udf);
        }


        public ItemQueryDTO GetItemByItemUdf2(string ItemUdf2)
        {
            // Builds a single equality condition on ItemUdf2 and queries the configuration client.
            // When several items match, the first returned is used, and no match gives null.
            SearchParameters criteria = new SearchParameters();
            criteria.QueryModel.Items.Add(new ConditionItem
            {
                Field = "ItemUdf2",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = ItemUdf2
            });
            var list = SCMConfigrationClinet.GetInstance().GetQueryItemModeList(ref criteria);
            if (list.Any())
            {
                return list.First();
            }
            return null;
        }
    }
}
