/*
 * Handles receiving for warehouse receipts. GenLpn picks a pallet (LPN) id, and BuildSerialData
 * loads the logged-in user's new serial-history rows for a receipt and SKU, fills the gaps from
 * lot defaults and that pallet id, then maps the rows to edit DTOs. The three public receiving
 * methods each first resolve a container from the warehouse config. They then swap external ids
 * for receipt ids where needed and hand the real work to _inboundInfoService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model;
using SCM.Contract.Configration;
using Quantum.Framework;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Other;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 托盘号: the explicit tolpnid, else the receiving info's LpnId, else one generated LPN_ID number
        /// when AutoGenLpn is set, else empty (as InboundInfoService chooses the receiving pallet)
        /// </summary>
        private string GenLpn(ReceivingSkuDTO receivingInfo, string tolpnid)
        {
            // An explicit tolpnid always wins. With no receiving info there is nothing else to
            // consult, so tolpnid is returned as is, even if null or empty.
            if (!string.IsNullOrEmpty(tolpnid) || receivingInfo == null)
            {
                return tolpnid;
            }
            if (!string.IsNullOrEmpty(receivingInfo.LpnId))
            {
                return receivingInfo.LpnId;
            }
            if (receivingInfo.AutoGenLpn)
            {
                var lpnList = unity.Resolve<NextNumGenService>().GenNextNumStr("LPN_ID", 1, null, unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>());
                // Exactly one number is requested, so any other count is treated as a failed
                // generation and raised as a business error.
                if (lpnList.Count != 1)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000234"));
                }
                return lpnList[0];
            }
            // Reached only when tolpnid is null or empty, the receiving info has no LpnId and
            // AutoGenLpn is off, so the result is that same empty value.
            return tolpnid;
        }

        private List<SCM.WMS7.DTO.Edit.ReceiptSerialDetailHistoryEditDTO> BuildSerialData(string asnid, string skuId, LotAttributeDTO skulot, string tolpnid, string tocaseid, string tolocid, string skuName, ReceivingSkuDTO receivingInfo, List<string> serialList)
        {
            var TokenLoginUser = UserContext.GetLoginUser();
            // Matches rows of this receipt and SKU that are in New status, were created by the
            // current user and have a serial number in serialList.
            DefaultLambdaExpression<receipt_serial_detail_history> Query = new DefaultLambdaExpression<receipt_serial_detail_history>();
            Query.Append("RECEIPT_ID", asnid);
            Query.Append("SKU_ID", skuId);
            Query.Append("RECEIPT_SERIAL_STATUS", CommonStatus.New);
            Query.Append("CREATED_BY", TokenLoginUser.UserID);
            Query.Contains("SERIAL_NO", serialList);

            var DBData = _unitofWork.DataContext.receipt_serial_detail_history.Where(Query.GetExpression()).ToList();

            // No matching rows is a business error. For example, an empty serialList, or serials
            // recorded by another user, stop the call here.
            if (DBData.Count() == 0)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000049"));
            }

            // Computed once before the loop, so every row lacking a pallet gets the same id. With
            // AutoGenLpn this takes one number per call, even when all rows already carry an
            // LPN_ID.
            string LPNID = GenLpn(receivingInfo, tolpnid);
            foreach (var d in DBData)
            {
                d.SKU_NAME = skuName;
                // Each lot attribute keeps its stored value and takes skulot's only when null.
                // When skulot itself is null, null attributes stay null.
                d.LOT_ATTR01 = d.LOT_ATTR01 ?? skulot?.LOT_ATTR01;
                d.LOT_ATTR02 = d.LOT_ATTR02 ?? skulot?.LOT_ATTR02;
                d.LOT_ATTR03 = d.LOT_ATTR03 ?? skulot?.LOT_ATTR03;
                d.LOT_ATTR04 = d.LOT_ATTR04 ?? skulot?.LOT_ATTR04;
                d.LOT_ATTR05 = d.LOT_ATTR05 ?? skulot?.LOT_ATTR05;
                d.LOT_ATTR06 = d.LOT_ATTR06 ?? skulot?.LOT_ATTR06;
                d.LOT_ATTR07 = d.LOT_ATTR07 ?? skulot?.LOT_ATTR07;
                d.LOT_ATTR08 = d.LOT_ATTR08 ?? skulot?.LOT_ATTR08;
                d.LOT_ATTR09 = d.LOT_ATTR09 ?? skulot?.LOT_ATTR09;
                d.LOT_ATTR10 = d.LOT_ATTR10 ?? skulot?.LOT_ATTR10;
                d.LOT_ATTR11 = d.LOT_ATTR11 ?? skulot?.LOT_ATTR11;
                d.LOT_ATTR12 = d.LOT_ATTR12 ?? skulot?.LOT_ATTR12;
                d.LOT_ATTR13 = d.LOT_ATTR13 ?? skulot?.LOT_ATTR13;
                d.LOT_ATTR14 = d.LOT_ATTR14 ?? skulot?.LOT_ATTR14;
                d.LOT_ATTR15 = d.LOT_ATTR15 ?? skulot?.LOT_ATTR15;
                d.LOT_ATTR16 = d.LOT_ATTR16 ?? skulot?.LOT_ATTR16;
                d.LOT_ATTR17 = d.LOT_ATTR17 ?? skulot?.LOT_ATTR17;
                d.LOT_ATTR18 = d.LOT_ATTR18 ?? skulot?.LOT_ATTR18;
                d.LOT_ATTR19 = d.LOT_ATTR19 ?? skulot?.LOT_ATTR19;
                d.LOT_ATTR20 = d.LOT_ATTR20 ?? skulot?.LOT_ATTR20;
                d.LOT_ATTR21 = d.LOT_ATTR21 ?? skulot?.LOT_ATTR21;
                d.LOT_ATTR22 = d.LOT_ATTR22 ?? skulot?.LOT_ATTR22;
                d.LOT_ATTR23 = d.LOT_ATTR23 ?? skulot?.LOT_ATTR23;
                d.LOT_ATTR24 = d.LOT_ATTR24 ?? skulot?.LOT_ATTR24;
                d.LOT_ATTR25 = d.LOT_ATTR25 ?? skulot?.LOT_ATTR25;
                d.LOT_ATTR26 = d.LOT_ATTR26 ?? skulot?.LOT_ATTR26;
                d.LOT_ATTR27 = d.LOT_ATTR27 ?? skulot?.LOT_ATTR27;
                d.LOT_ATTR28 = d.LOT_ATTR28 ?? skulot?.LOT_ATTR28;
                d.LOT_ATTR29 = d.LOT_ATTR29 ?? skulot?.LOT_ATTR29;
                d.LOT_ATTR30 = d.LOT_ATTR30 ?? skulot?.LOT_ATTR30;
                d.FACTORY_CODE = d.FACTORY_CODE ?? skulot?.FACTORY_CODE;
                d.STORAGE_LOCATION = d.STORAGE_LOCATION ?? skulot?.STORAGE_LOCATION;
                // A stored DateTime.MinValue counts as unset, the same as null. For example, a
                // stored MinValue with a skulot EXPIRE_DATE of D becomes D.
                d.EXPIRE_DATE = d.EXPIRE_DATE != null && d.EXPIRE_DATE != DateTime.MinValue ? d.EXPIRE_DATE : skulot?.EXPIRE_DATE;
                d.EXTERNAL_LOT = d.EXTERNAL_LOT ?? skulot?.EXTERNAL_LOT;
                // Pallet, location and case fall back to the target values whenever
                // CommonMethod.CheckIsNull reports the stored value as empty.
                d.LPN_ID = CommonMethod.CheckIsNull(d.LPN_ID) ? LPNID : d.LPN_ID;
                d.LOC = CommonMethod.CheckIsNull(d.LOC) ? tolocid : d.LOC;
                d.CASE_ID = CommonMethod.CheckIsNull(d.CASE_ID) ? tocaseid : d.CASE_ID;
                d.PRODUCE_DATE = d.PRODUCE_DATE != null && d.PRODUCE_DATE != DateTime.MinValue ? d.PRODUCE_DATE : skulot?.PRODUCE_DATE;
                d.SKU_PROPERTY = d.SKU_PROPERTY ?? skulot?.SKU_PROPERTY;
                // The fallback date may itself be MinValue, so it is cleared to null here, and no
                // MinValue expiry or produce date reaches the returned DTOs.
                if (d.EXPIRE_DATE != null)
                {
                    if (d.EXPIRE_DATE == DateTime.MinValue)
                    {
                        d.EXPIRE_DATE = null;
                    }
                }
                if (d.PRODUCE_DATE != null)
                {
                    if (d.PRODUCE_DATE == DateTime.MinValue)
                    {
                        d.PRODUCE_DATE = null;
                    }
                }
            }

            var IList = new List<SCM.WMS7.DTO.Edit.ReceiptSerialDetailHistoryEditDTO>();
            // The DTO list is built from the updated rows, so it carries the filled-in values.
            AutoMapperTool.Map(DBData, IList);
            return IList;
        }
        /// <summary>
        /// Receives one SKU quantity across several receipts. When any result has status "N", only
        /// the first such result is returned; otherwise every result is returned.
        /// </summary>
        public List<ReceivingResult> ReceivingBySkuForMultiAsn(string[] asnid, string skuid, LotAttributeDTO skulot, string tolpnid, string tocaseid, string tolocid, decimal qty, WHConfigQueryDTO wh, string[] externalid = null)
        {
            var container = UnityTool.GetUnityContainer(ref wh);
            // When externalid is supplied, it replaces asnid completely with the receipt ids found
            // for those external ids.
            if (externalid != null)
            {
                // The external ids are sent to the lookup as one comma-joined string.
                asnid = _inboundInfoService.GetIdByExtID(container, string.Join(',', externalid.ToArray())).ToArray();
            }
            var ReceivingResultLst = _inboundInfoService.ReceivingForMultiAsn(asnid.ToList(), skuid, null, null, skulot, tolpnid, tocaseid, tolocid, qty, container, wh,false);
            var result = ReceivingResultLst.FirstOrDefault(f => f.ResultStatus == "N");
            if (result != null)
            {
                return new List<ReceivingResult> { result };
            }
            else
            {
                return ReceivingResultLst;
            }
        }
        /// <summary>
        /// Receives a single serial number. The external id is used only when asnid is empty, and
        /// then only the first matching receipt id is used, which is null when nothing matches.
        /// </summary>
        public string ReceivingBySN(string asnid, string sn, string tolpnid, string tocaseid, string tolocid, WHConfigQueryDTO wh, string externalid = "")
        {
            // wh is passed by ref, so the value later handed to the inbound service is whatever
            // GetUnityContainer leaves in it. The container is used only for the external id
            // lookup.
            var container = UnityTool.GetUnityContainer(ref wh);
            if (string.IsNullOrEmpty(asnid) && !string.IsNullOrEmpty(externalid))
            {
                asnid = _inboundInfoService.GetIdByExtID(container, externalid).FirstOrDefault();
            }
            return _inboundInfoService.ReceivingBySN(asnid, sn, tolpnid, tocaseid, tolocid, wh);
        }
        /// <summary>
        /// Blind receiving follows the same asnid and externalid rule as ReceivingBySN, then
        /// forwards the SKU and skukeylot unchanged to the inbound service.
        /// </summary>
        public string ReceivingByBlind(string asnid, string skuid, string skukeylot, string tolpnid, string tocaseid, string tolocid, WHConfigQueryDTO wh, string externalid = "")
        {
            var container = UnityTool.GetUnityContainer(ref wh);
            if (string.IsNullOrEmpty(asnid) && !string.IsNullOrEmpty(externalid))
            {
                asnid = _inboundInfoService.GetIdByExtID(container, externalid).FirstOrDefault();
            }
            return _inboundInfoService.ReceivingByBlind(asnid, skuid, skukeylot, tolpnid, tocaseid, tolocid, wh);
        }
    }
}
