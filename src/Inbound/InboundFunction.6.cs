/*
 * Builds inbound receipt history records from a receipt line and its pallet (LPN) or lot rows, and
 * fills their derived fields. OrganizationReceiptDetailHistory is the main path. When the line is
 * palletized, it makes one history row for each LPN not yet received and marks that LPN received.
 * Otherwise it makes a single row for the quantity still open. Each row gets a receiving location
 * through a fixed fallback chain, then has its volume and weight totals filled by
 * FullReceiptDetailHistoryTotal. SetLotAttrDefaultValue applies owner defaults first and SKU
 * property defaults second. GenerateReceiptDetailHistory builds a similar edit DTO from one LPN
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO.Api.Inbound;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.DynamicSearch;
using SCM.WMS7.DTO.SearchDTO;
using SCM.WMS7.DTO.Api.WMS3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Internal;
using SCM.WMS7.DTO.ApiDTO;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        #region  收货历史表
        /// <summary>
        /// 生成收货历史表编辑DTO
        /// </summary>
        /// <returns></returns>
        public ReceiptDetailHistoryEditDTO GenerateReceiptDetailHistory(receipt_detail detailmodel, receipt_detail_lpn detaillpnmodel, receipt_detail_lot detaillotmodel)
        {
            #region 收货历史表
            // Both EXPECTED_QTY and RECEIVED_QTY come from the LPN's PALLETIZED_QTY, so a null
            // quantity becomes 0 in each. LOT and KEY_LOT start empty. LOC uses the LPN's location
            // unless it is null or empty, in which case the receipt line's LOC is used.
            ReceiptDetailHistoryEditDTO history_dto = new ReceiptDetailHistoryEditDTO()
            {
                RECEIPT_ID = detailmodel.RECEIPT_ID,
                RECEIPT_LINE_ID = detailmodel.LINE_ID,
                RDL_LINE_ID = detaillpnmodel.LINE_ID,
                OWNER_ID = detailmodel.OWNER_ID,
                SKU_ID = detailmodel.SKU_ID,
                SKU_NAME = detailmodel.SKU_NAME,
                LOT = "",
                KEY_LOT = "",
                LPN_ID = detaillpnmodel.LPN_ID,
                CASE_ID = detaillpnmodel.CASE_ID,
                EXPECTED_QTY = detaillpnmodel.PALLETIZED_QTY.GetValueOrDefault(),
                RECEIVED_QTY = detaillpnmodel.PALLETIZED_QTY ?? 0,
                PACK_ID = detailmodel.PACK_ID,
                UOM_ID = detailmodel.UOM_ID,
                EA_UOM_ID = detailmodel.EA_UOM_ID,
                PACK_QTY = detailmodel.PACK_QTY,
                LENGTH = detailmodel.LENGTH,
                WIDTH = detailmodel.WIDTH,
                HEIGHT = detailmodel.HEIGHT,
                VOLUME = detailmodel.VOLUME,
                GROSS_WGT = detailmodel.GROSS_WGT,
                NET_WGT = detailmodel.NET_WGT,
                UNIT_PRICE = detailmodel.UNIT_PRICE,
                LOT_ATTR01 = detaillpnmodel.LOT_ATTR01,
                LOT_ATTR02 = detaillpnmodel.LOT_ATTR02,
                LOT_ATTR03 = detaillpnmodel.LOT_ATTR03,
                LOT_ATTR04 = detaillpnmodel.LOT_ATTR04,
                LOT_ATTR05 = detaillpnmodel.LOT_ATTR05,
                LOT_ATTR06 = detaillpnmodel.LOT_ATTR06,
                LOT_ATTR07 = detaillpnmodel.LOT_ATTR07,
                LOT_ATTR08 = detaillpnmodel.LOT_ATTR08,
                LOT_ATTR09 = detaillpnmodel.LOT_ATTR09,
                LOT_ATTR10 = detaillpnmodel.LOT_ATTR10,
                LOT_ATTR11 = detaillpnmodel.LOT_ATTR11,
                LOT_ATTR12 = detaillpnmodel.LOT_ATTR12,
                LOT_ATTR13 = detaillpnmodel.LOT_ATTR13,
                LOT_ATTR14 = detaillpnmodel.LOT_ATTR14,
                LOT_ATTR15 = detaillpnmodel.LOT_ATTR15,
                LOT_ATTR16 = detaillpnmodel.LOT_ATTR16,
                LOT_ATTR17 = detaillpnmodel.LOT_ATTR17,
                LOT_ATTR18 = detaillpnmodel.LOT_ATTR18,
                LOT_ATTR19 = detaillpnmodel.LOT_ATTR19,
                LOT_ATTR20 = detaillpnmodel.LOT_ATTR20,
                LOT_ATTR21 = detaillpnmodel.LOT_ATTR21,
                LOT_ATTR22 = detaillpnmodel.LOT_ATTR22,
                LOT_ATTR23 = detaillpnmodel.LOT_ATTR23,
                LOT_ATTR24 = detaillpnmodel.LOT_ATTR24,
                LOT_ATTR25 = detaillpnmodel.LOT_ATTR25,
                LOT_ATTR26 = detaillpnmodel.LOT_ATTR26,
                LOT_ATTR27 = detaillpnmodel.LOT_ATTR27,
                LOT_ATTR28 = detaillpnmodel.LOT_ATTR28,
                LOT_ATTR29 = detaillpnmodel.LOT_ATTR29,
                LOT_ATTR30 = detaillpnmodel.LOT_ATTR30,
                FACTORY_CODE = detaillpnmodel.FACTORY_CODE,
                STORAGE_LOCATION = detaillpnmodel.STORAGE_LOCATION,
                EXTERNAL_LOT = detaillpnmodel.EXTERNAL_LOT,
                PRODUCE_DATE = detaillpnmodel.PRODUCE_DATE,
                EXPIRE_DATE = detaillpnmodel.EXPIRE_DATE,
                SKU_PROPERTY = detaillpnmodel.SKU_PROPERTY,
                VENDOR_ID = detaillpnmodel.VENDOR_ID,
                IS_EDI_SYNC_FLG = "N",
                LOC = string.IsNullOrEmpty(detaillpnmodel.LOC) ? detailmodel.LOC : detaillpnmodel.LOC,
            };

            // The DTO is only built and returned; nothing is written to a repository here.
            return history_dto;
            #endregion
        }

        /// <summary>
        ///入库收货详细历史记录
        /// </summary>
        /// <param name="unity">上下文对象</param>
        /// <param name="detailmodel">收货详细对象</param>
        /// <param name="ispalletized">是否组盘标识</param>
        public List<receipt_detail_history> OrganizationReceiptDetailHistory(IWmsWorkContext unity,
    receipt_detail detailmodel, bool ispalletized, receipt_detail_lot detaillotmodel,
     owner_work_setting owsmodel, sku skumodel, sku_loc skulocmodel, InvKey receivingInfo,
     LotAttributeEditDTO lotAttributeInfo)
        {
            #region
            // Collects the rows built below. They are returned to the caller rather than saved in
            // this method.
            List<receipt_detail_history> list = new List<receipt_detail_history>();
            var owssearch = unity.Resolve<CrudRepository<owner_work_setting>>();
            var sysssearch = unity.Resolve<CrudRepository<sys_setting>>();
            var rdhsearch = unity.Resolve<CrudRepository<receipt_detail_history>>();
            var skulocsearch = unity.Resolve<CrudRepository<sku_loc>>();
            var skusearch = unity.Resolve<CrudRepository<sku>>();
            if (skumodel == null)
            {
                // The SKU is loaded only when the caller passed none. It is needed for the
                // GetReceivingLoc fallback when no other location is known.
                skumodel = CommonMethod.GetSku(unity, detailmodel.SKU_OWNER_ID, detailmodel.SKU_ID);
            }

            if (skulocmodel == null)
            {
                // Same lazy load for sku_loc, read through the cache; it also feeds only the
                // GetReceivingLoc fallback.
                skulocmodel = CacheMethod.GetSkuLoc(detailmodel.SKU_OWNER_ID, detailmodel.SKU_ID, unity);
            }
            // The receipt time defaults to now. The line's own RECEIPT_DATE replaces it only while
            // the line is New or Arrival and the date is set. For example, an Arrival line dated
            // 08:00 records 08:00, while a line in any other status records the current time.
            DateTime receiptTime = DateTime.Now;
            if (new List<int>() {
                ReceiptStatus.New ,
                ReceiptStatus.Arrival
            }.Contains(detailmodel.RECEIPT_STATUS_SC))
            {
                if (detailmodel.RECEIPT_DATE != null)
                {
                    // DateTime.MinValue is treated the same as an unset date, so a
                    // default-initialised value never becomes the receipt time.
                    if (detailmodel.RECEIPT_DATE.Value != DateTime.MinValue)
                    {
                        receiptTime = detailmodel.RECEIPT_DATE.Value;
                    }
                }
            }
            // Palletized lines are received per LPN, and each LPN becomes its own history row with
            // its own quantity and lot attributes.
            if (ispalletized)
            {
                if (detailmodel.receipt_detail_lpn != null)
                {
                    // Rejects the call once the LPN rows already marked received cover the
                    // expected quantity. For example, with EXPECTED_QTY 10 and received LPNs of 6
                    // and 4, the sum is 10 and the call throws. Every LPN row needs a non-null
                    // IS_RECEIVED because Equals is called on it.
                    if (detailmodel.EXPECTED_QTY <= detailmodel.receipt_detail_lpn.Where(w => w.IS_RECEIVED.Equals("Y")).Sum(s => s.PALLETIZED_QTY))
                    {
                        throw new BusinessException(C.R("Inbound_000015"));
                    }
                    #region 理论上只有一条没有收货的lpn记录
                    // ToList takes a snapshot of the unreceived LPNs. This means setting
                    // IS_RECEIVED to "Y" inside the loop does not change the set being walked. If
                    // no LPN is unreceived, no row is added and the method returns an empty list.
                    foreach (var lpn in detailmodel.receipt_detail_lpn.Where(w => !w.IS_RECEIVED.Equals("Y")).ToList())
                    {
                        // Lot attributes, factory, storage location and dates come from the LPN,
                        // while pack, dimension, weight and price fields come from the receipt
                        // line. The LOC given in this initializer is replaced by the chain that
                        // follows.
                        receipt_detail_history model = new receipt_detail_history()
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            RECEIPT_ID = detailmodel.RECEIPT_ID,
                            RECEIPT_LINE_ID = detailmodel.LINE_ID,
                            RDL_LINE_ID = lpn.LINE_ID,
                            OWNER_ID = detailmodel.OWNER_ID,
                            SKU_OWNER_ID = detailmodel.SKU_OWNER_ID,
                            SKU_ID = detailmodel.SKU_ID,
                            SKU_NAME = detailmodel.SKU_NAME,
                            LOT = "",
                            LOC = lpn.LOC == null ? GetReceivingLoc(unity,owsmodel,skumodel,skulocmodel,null,null):lpn.LOC, 
                            LPN_ID = lpn.LPN_ID,
                            CASE_ID = lpn.CASE_ID,
                            KEY_LOT = "",
                            RECEIVED_QTY = lpn.PALLETIZED_QTY ?? 0,
                            PACK_ID = detailmodel.PACK_ID,
                            UOM_ID = detailmodel.UOM_ID,
                            EA_UOM_ID = detailmodel.EA_UOM_ID,
                            PACK_QTY = detailmodel.PACK_QTY,
                            LENGTH = detailmodel.LENGTH,
                            WIDTH = detailmodel.WIDTH,
                            HEIGHT = detailmodel.HEIGHT,
                            VOLUME = detailmodel.VOLUME,
                            GROSS_WGT = detailmodel.GROSS_WGT,
                            NET_WGT = detailmodel.NET_WGT,
                            UNIT_PRICE = detailmodel.UNIT_PRICE,
                            LOT_ATTR01 = lpn.LOT_ATTR01,
                            LOT_ATTR02 = lpn.LOT_ATTR02,
                            LOT_ATTR03 = lpn.LOT_ATTR03,
                            LOT_ATTR04 = lpn.LOT_ATTR04,
                            LOT_ATTR05 = lpn.LOT_ATTR05,
                            LOT_ATTR06 = lpn.LOT_ATTR06,
                            LOT_ATTR07 = lpn.LOT_ATTR07,
                            LOT_ATTR08 = lpn.LOT_ATTR08,
                            LOT_ATTR09 = lpn.LOT_ATTR09,
                            LOT_ATTR10 = lpn.LOT_ATTR10,
                            LOT_ATTR11 = lpn.LOT_ATTR11,
                            LOT_ATTR12 = lpn.LOT_ATTR12,
                            LOT_ATTR13 = lpn.LOT_ATTR13,
                            LOT_ATTR14 = lpn.LOT_ATTR14,
                            LOT_ATTR15 = lpn.LOT_ATTR15,
                            LOT_ATTR16 = lpn.LOT_ATTR16,
                            LOT_ATTR17 = lpn.LOT_ATTR17,
                            LOT_ATTR18 = lpn.LOT_ATTR18,
                            LOT_ATTR19 = lpn.LOT_ATTR19,
                            LOT_ATTR20 = lpn.LOT_ATTR20,
                            LOT_ATTR21 = lpn.LOT_ATTR21,
                            LOT_ATTR22 = lpn.LOT_ATTR22,
                            LOT_ATTR23 = lpn.LOT_ATTR23,
                            LOT_ATTR24 = lpn.LOT_ATTR24,
                            LOT_ATTR25 = lpn.LOT_ATTR25,
                            LOT_ATTR26 = lpn.LOT_ATTR26,
                            LOT_ATTR27 = lpn.LOT_ATTR27,
                            LOT_ATTR28 = lpn.LOT_ATTR28,
                            LOT_ATTR29 = lpn.LOT_ATTR29,
                            LOT_ATTR30 = lpn.LOT_ATTR30,
                            FACTORY_CODE = lpn.FACTORY_CODE,
                            STORAGE_LOCATION = lpn.STORAGE_LOCATION,
                            EXTERNAL_LOT = lpn.EXTERNAL_LOT,
                            PRODUCE_DATE = lpn.PRODUCE_DATE,
                            EXPIRE_DATE = lpn.EXPIRE_DATE,
                            SKU_PROPERTY = lpn.SKU_PROPERTY,
                            RECEIPT_DATE = receiptTime,
                            VENDOR_ID = lpn.VENDOR_ID,
                            IS_EDI_SYNC_FLG = "N",
                        };
                        // Location priority is the explicit receivingInfo.LOC, then the LPN's LOC,
                        // then the receipt line's LOC, and last the location worked out by
                        // GetReceivingLoc from the owner setting, SKU and sku_loc.
                        if (receivingInfo != null && !string.IsNullOrEmpty(receivingInfo.LOC))
                        {
                            model.LOC = receivingInfo.LOC;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(lpn.LOC))
                            {
                                model.LOC = lpn.LOC;
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(detailmodel.LOC))
                                {
                                    model.LOC = detailmodel.LOC;
                                }
                                else
                                {
                                    model.LOC = GetReceivingLoc(unity, owsmodel, skumodel, skulocmodel, null, null);
                                }
                            }
                        }

                        // 整理收货数量
                        FullReceiptDetailHistoryTotal(ref model);

                        // AutoFillModelData runs before the LPN is updated, because
                        // lpn.RECEIVED_BY is copied from the row's UPDATED_BY just below.
                        AutoFillModelData<receipt_detail_history>(model);
                        // This branch also runs CommonMethod.ConvertNULL on the row; the
                        // non-palletized branch does not.
                        CommonMethod.ConvertNULL(model, true);
                        list.Add(model);
                        // Marks the LPN entity passed in as received. A later call on the same
                        // line then counts it in the guard above and skips it in the loop.
                        lpn.RECEIVED_BY = model.UPDATED_BY;
                        lpn.RECEIVED_DATE = DateTime.Now;
                        lpn.IS_RECEIVED = "Y";
                    }
                    #endregion
                }
                else
                {
                    // A palletized line with no LPN collection loaded cannot be received and
                    // raises a business error.
                    throw new BusinessException(C.R("Common_000022"));
                }
            }
            else
            {
                // Without pallets, one row records whatever is still open on the line, and lot
                // attributes come from detaillotmodel, which must be non-null here. RECEIVED_QTY
                // is expected minus already received minus rejected. For example, with 10
                // expected, 3 received and 2 rejected, the row records 5, and a null REJECTED_QTY
                // counts as 0.
                receipt_detail_history model = new receipt_detail_history()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    RECEIPT_ID = detailmodel.RECEIPT_ID,
                    RECEIPT_LINE_ID = detailmodel.LINE_ID,
                    RDL_LINE_ID = null,
                    SKU_OWNER_ID = detailmodel.SKU_OWNER_ID,
                    OWNER_ID = detailmodel.OWNER_ID,
                    SKU_ID = detailmodel.SKU_ID,
                    SKU_NAME = detailmodel.SKU_NAME,
                    LOT = "",
                    LPN_ID = detailmodel.LPN_ID,
                    CASE_ID = detailmodel.CASE_ID,
                    KEY_LOT = "",
                    RECEIVED_QTY = (detailmodel.EXPECTED_QTY - detailmodel.RECEIVED_QTY) - (detailmodel.REJECTED_QTY ?? 0) ,
                    PACK_ID = detailmodel.PACK_ID,
                    UOM_ID = detailmodel.UOM_ID,
                    EA_UOM_ID = detailmodel.EA_UOM_ID,
                    PACK_QTY = detailmodel.PACK_QTY,
                    LENGTH = detailmodel.LENGTH,
                    WIDTH = detailmodel.WIDTH,
                    HEIGHT = detailmodel.HEIGHT,
                    VOLUME = detailmodel.VOLUME,
                    GROSS_WGT = detailmodel.GROSS_WGT,
                    NET_WGT = detailmodel.NET_WGT,
                    UNIT_PRICE = detailmodel.UNIT_PRICE,
                    LOT_ATTR01 = detaillotmodel.LOT_ATTR01,
                    LOT_ATTR02 = detaillotmodel.LOT_ATTR02,
                    LOT_ATTR03 = detaillotmodel.LOT_ATTR03,
                    LOT_ATTR04 = detaillotmodel.LOT_ATTR04,
                    LOT_ATTR05 = detaillotmodel.LOT_ATTR05,
                    LOT_ATTR06 = detaillotmodel.LOT_ATTR06,
                    LOT_ATTR07 = detaillotmodel.LOT_ATTR07,
                    LOT_ATTR08 = detaillotmodel.LOT_ATTR08,
                    LOT_ATTR09 = detaillotmodel.LOT_ATTR09,
                    LOT_ATTR10 = detaillotmodel.LOT_ATTR10,
                    LOT_ATTR11 = detaillotmodel.LOT_ATTR11,
                    LOT_ATTR12 = detaillotmodel.LOT_ATTR12,
                    LOT_ATTR13 = detaillotmodel.LOT_ATTR13,
                    LOT_ATTR14 = detaillotmodel.LOT_ATTR14,
                    LOT_ATTR15 = detaillotmodel.LOT_ATTR15,
                    LOT_ATTR16 = detaillotmodel.LOT_ATTR16,
                    LOT_ATTR17 = detaillotmodel.LOT_ATTR17,
                    LOT_ATTR18 = detaillotmodel.LOT_ATTR18,
                    LOT_ATTR19 = detaillotmodel.LOT_ATTR19,
                    LOT_ATTR20 = detaillotmodel.LOT_ATTR20,
                    LOT_ATTR21 = detaillotmodel.LOT_ATTR21,
                    LOT_ATTR22 = detaillotmodel.LOT_ATTR22,
                    LOT_ATTR23 = detaillotmodel.LOT_ATTR23,
                    LOT_ATTR24 = detaillotmodel.LOT_ATTR24,
                    LOT_ATTR25 = detaillotmodel.LOT_ATTR25,
                    LOT_ATTR26 = detaillotmodel.LOT_ATTR26,
                    LOT_ATTR27 = detaillotmodel.LOT_ATTR27,
                    LOT_ATTR28 = detaillotmodel.LOT_ATTR28,
                    LOT_ATTR29 = detaillotmodel.LOT_ATTR29,
                    LOT_ATTR30 = detaillotmodel.LOT_ATTR30,
                    FACTORY_CODE = detaillotmodel.FACTORY_CODE,
                    STORAGE_LOCATION = detaillotmodel.STORAGE_LOCATION,
                    EXTERNAL_LOT = detaillotmodel.EXTERNAL_LOT,
                    PRODUCE_DATE = detaillotmodel.PRODUCE_DATE,
                    EXPIRE_DATE = detaillotmodel.EXPIRE_DATE,
                    SKU_PROPERTY = detaillotmodel.SKU_PROPERTY,
                    RECEIPT_DATE = receiptTime,
                    VENDOR_ID = detaillotmodel.VENDOR_ID,
                    IS_EDI_SYNC_FLG = "N"
                };
                // Same location chain as the palletized branch, minus the LPN step:
                // receivingInfo.LOC, then the line's LOC, then GetReceivingLoc.
                if (receivingInfo != null && !string.IsNullOrEmpty(receivingInfo.LOC))
                {
                    model.LOC = receivingInfo.LOC;
                }
                else
                {
                    if (!string.IsNullOrEmpty(detailmodel.LOC))
                    {
                        model.LOC = detailmodel.LOC;
                    }
                    else
                    {
                        model.LOC = GetReceivingLoc(unity, owsmodel, skumodel, skulocmodel, null, null);
                    }
                }

                // 整理收货数量
                FullReceiptDetailHistoryTotal(ref model);

                AutoFillModelData<receipt_detail_history>(model);
                // This branch adds the row without the ConvertNULL pass and updates no receipt
                // rows.
                list.Add(model);
            }
            // 替换属性
            if (lotAttributeInfo != null)
            {
                // The lot attribute override runs last, over every row built, after each row's
                // location and totals have been set. What Extend copies onto the row is decided by
                // that method.
                list.ForEach(n =>
                {
                    n.Extend(lotAttributeInfo, "", false, null);
                });
            }
            // The list holds one row per newly received LPN, or a single row for a non-palletized
            // line.
            return list;
            #endregion
        }
        #endregion

        /// <summary>
        /// 整理收货历史数量
        /// </summary>
        /// <param name="rdhmodel"></param>
        #region
        public void FullReceiptDetailHistoryTotal(ref receipt_detail_history rdhmodel)
        {
            // Totals are per-unit values times RECEIVED_QTY. For example, VOLUME 0.2 with
            // RECEIVED_QTY 5 gives TOTAL_VOLUME 1.0. It must run after RECEIVED_QTY is final, or
            // the totals go stale.
            rdhmodel.TOTAL_VOLUME = rdhmodel.VOLUME * rdhmodel.RECEIVED_QTY;
            rdhmodel.TOTAL_GROSS_WGT = rdhmodel.GROSS_WGT * rdhmodel.RECEIVED_QTY;
            rdhmodel.TOTAL_NET_WGT = rdhmodel.NET_WGT * rdhmodel.RECEIVED_QTY;
        }
        #endregion

        /// <summary>
        /// 设置历史明细的批次属性值，自动矫正值
        /// </summary>
        /// <param name="unity">unity</param>
        /// <param name="rdhmodel">历史明细</param>
        public void SetLotAttrDefaultValue(IWmsWorkContext unity, receipt_detail_history rdhmodel)
        {
            //1. 设置归属方的默认值和自动矫正值
            SetLotAttrDefaultValueByOwner(unity, rdhmodel);

            //2. 设置商品属性的默认值和自动矫正值
            SetLotAttrDefaultValueForSkuProperty(unity, rdhmodel);
        }

        /// <summary>
        /// 设置商品属性的默认值: a received line without a SKU_PROPERTY takes the one of its receipt line, else the SKU's own.
        /// </summary>
        public void SetLotAttrDefaultValueForSkuProperty(IWmsWorkContext unity, receipt_detail_history rdhmodel)
        {
            // A SKU_PROPERTY already on the history row is kept, and no lookup is made.
            if (!string.IsNullOrEmpty(rdhmodel.SKU_PROPERTY))
            {
                return;
            }
            // Finds the originating receipt line by receipt ID and line ID. If none matches,
            // receiptDetail is null and the SKU fallback below is used.
            var receiptDetail = unity.Resolve<CrudRepositoryBase>().GetByQuery<receipt_detail>(n => n.RECEIPT_ID == rdhmodel.RECEIPT_ID && n.LINE_ID == rdhmodel.RECEIPT_LINE_ID).FirstOrDefault();
            // Takes the receipt line's SKU_PROPERTY when it is non-empty, else the cached SKU's.
            // The SKU is looked up under SKU_OWNER_ID, or OWNER_ID when that is empty. If neither
            // source yields a value, the row keeps a null property.
            rdhmodel.SKU_PROPERTY = !string.IsNullOrEmpty(receiptDetail?.SKU_PROPERTY) ? receiptDetail.SKU_PROPERTY
                : unity.Resolve<CacheOwnerInfo>().GetSku(!string.IsNullOrEmpty(rdhmodel.SKU_OWNER_ID) ? rdhmodel.SKU_OWNER_ID : rdhmodel.OWNER_ID, rdhmodel.SKU_ID, false)?.SKU_PROPERTY;
        }
    }
}
