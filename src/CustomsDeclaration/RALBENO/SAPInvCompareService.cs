/*
 * Builds a WMS-versus-SAP stock comparison. GetDataList turns the filter into query conditions,
 * reads the warehouse's stock rows and looks up each SKU's SAP material code. It then calls SAP
 * with a SOAP envelope sent by SendToReturn and parses the reply into SapInv rows. Both sides are
 * grouped by SKU, factory, storage location and lot, with SAP material codes mapped back to WMS
 * SKU ids, and each key from either side yields one row with both quantities and their difference.
 * The SKU filter is rewritten to the SAP code between the WMS read and the SAP call, so that order
 * matters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.CustomsDeclaration.RALBENO;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Query;
using System.Xml.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration.RALBENO
{
    public partial class SAPInvCompareService : BaseService, ISAPInvCompareService
    {
        private Quantum.Framework.IWmsWorkContext _unity;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        public SAPInvCompareService(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        }

        /// <summary>The warehouse's stock rows for the query, as BaseInfoService.GetInventoryListByQuery gives them.</summary>
        private List<VInvLotLocLpnCaseQueryDTO> GetInventoryListByQuery(SearchParameters sp)
        {
            return _unity.Resolve<BaseInfoService>().GetInventoryListByQuery(sp, _unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>());
        }

        /// <summary>The SKUs of the given ids, with their SAP material code (SKU_UDF3) and name.</summary>
        private List<SCM.WMS7.Model.Models.v_sku_list> GetSkuUdfByID(List<string> skuIDList)
        {
            // An empty id list matches no SKU, so every later lookup falls back to the raw ids.
            return _repo.GetByQuery<SCM.WMS7.Model.Models.v_sku_list>(p => skuIDList.Contains(p.SKU_ID));
        }

        /// <summary>
        /// SAP's batch stock for the filter, read through SendToReturn (SOAP with credentials) from the address, user, password and
        /// function named by the settings SYS-RALBENO-SAPINV-URL/-USER/-PASSWORD/-FUNCTION, filtered by MATNR, WERKS, LGORT and CHARG;
        /// every reply element holding a MATNR becomes one SapInv, its child elements read by property name.
        /// </summary>
        private List<SapInv> GetSapInvData(InvCompare invCompare)
        {
            // Yields the setting's VALUE, or null when the setting is absent; only the URL is
            // checked below.
            string Setting(string key) => SCM.WMS7.Service.Common.CacheMethod.GetSysSetting(key, _unity)?.VALUE;
            var url = Setting("SYS-RALBENO-SAPINV-URL");
            if (string.IsNullOrEmpty(url))
            {
                throw new BusinessException(C.R("SYS_SETTING_ID") + "SYS-RALBENO-SAPINV-URL，未设置");
            }
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace rfc = "urn:sap-com:document:sap:rfc:functions";
            // The RFC function element is named by the setting and sits in the rfc namespace,
            // while its four parameters carry no namespace; an empty filter field still goes out
            // as an empty element.
            var envelope = new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(rfc + Setting("SYS-RALBENO-SAPINV-FUNCTION"),
                new XElement("MATNR", invCompare.SKU_ID), new XElement("WERKS", invCompare.FACTORY_CODE),
                new XElement("LGORT", invCompare.STORAGE_LOCATION), new XElement("CHARG", invCompare.EXTERNAL_LOT))));
            // Only an empty reply is rejected, since SendToReturn also returns an HTTP error body
            // as text.
            var reply = SendToReturn(new Uri(url), new StringBuilder(envelope.ToString()), Setting("SYS-RALBENO-SAPINV-USER"), Setting("SYS-RALBENO-SAPINV-PASSWORD"));
            if (string.IsNullOrEmpty(reply))
            {
                throw new BusinessException(C.R("SAP库存查询无返回,请检查!"));
            }
            var props = typeof(SapInv).GetProperties();
            // Any element at any depth with a direct child whose local name is MATNR becomes one
            // row, so namespace prefixes in the reply do not matter; a property whose element is
            // missing stays null.
            return XDocument.Parse(reply).Descendants().Where(e => e.Elements().Any(c => c.Name.LocalName == "MATNR")).Select(e =>
            {
                var inv = new SapInv();
                foreach (var prop in props)
                {
                    prop.SetValue(inv, e.Elements().FirstOrDefault(c => c.Name.LocalName == prop.Name)?.Value);
                }
                return inv;
            }).ToList();
        }

        /// <summary>
        /// 获取wms-sap库存比较列表
        /// </summary>
        /// <param name="invCompare"></param>
        /// <returns></returns>
        public List<InvCompareDetail> GetDataList( InvCompare invCompare)
        {
            // Asks for one page of 99999 rows, so the comparison covers WMS stock only up to that
            // many rows.
            SearchParameters sp = new SearchParameters { PageInfo = { PageSize = 99999 } };
            // Each filter field is added only when non-empty; an empty field leaves that dimension
            // unfiltered on the WMS side.
            if (!string.IsNullOrEmpty(invCompare.EXTERNAL_LOT))
            {
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "EXTERNAL_LOT",
                    Method = QueryMethod.Equal,
                    Value = invCompare.EXTERNAL_LOT
                });
            }
            if (!string.IsNullOrEmpty(invCompare.SKU_ID))
            {
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "SKU_ID",
                    Method = QueryMethod.Equal,
                    Value = invCompare.SKU_ID
                });
            } 
            if (!string.IsNullOrEmpty(invCompare.FACTORY_CODE))
            {
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "FACTORY_CODE",
                    Method = QueryMethod.Equal,
                    Value = invCompare.FACTORY_CODE
                });
            } 
            if (!string.IsNullOrEmpty(invCompare.STORAGE_LOCATION))
            {
                var valList = new List<string>();
                // A comma list becomes an In condition, e.g. "1000,2000" gives "1000" and "2000";
                // parts are not trimmed, so "1000, 2000" gives " 2000". SAP still receives the
                // whole string as LGORT.
                if (invCompare.STORAGE_LOCATION.Contains(","))
                {
                    valList = invCompare.STORAGE_LOCATION.Split(",").ToList();
                }
                else
                {
                    valList.Add(invCompare.STORAGE_LOCATION);
                }
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "STORAGE_LOCATION",
                    Method = QueryMethod.In,
                    Value =  valList
                });
            } 
            var wmsList = GetInventoryListByQuery(sp);
            // SKU master rows are fetched only for SKUs that have WMS stock, so a SAP material
            // with no WMS stock cannot be mapped back to a SKU id.
            List<string> skuIDList = wmsList.Select(d => d.SKU_ID).Distinct().ToList();
            var skuUdfList = GetSkuUdfByID(skuIDList);
            // Rewrites the caller's SKU_ID to its SAP material code (SKU_UDF3) for the SAP call;
            // with no WMS stock or no mapping, the WMS id is sent unchanged.
            if (invCompare.SKU_ID.IsNotNullOrEmpty())
            {
                var sapSkuID = skuUdfList.FirstOrDefault(d => d.SKU_ID == invCompare.SKU_ID);
                invCompare.SKU_ID = sapSkuID?.SKU_UDF3 ?? invCompare.SKU_ID;
            } 
            var sapList = GetSapInvData(invCompare);
            // The groups are used only for their distinct keys; quantities are summed from the
            // full lists in the loop below.
            var wmsGroup = wmsList.GroupBy(d => new 
                    {d.SKU_ID, d.FACTORY_CODE, d.STORAGE_LOCATION, d.EXTERNAL_LOT});
            // SAP rows without MATNR are dropped, and each material code is mapped back to the SKU
            // whose SKU_UDF3 equals it. For example, MATNR "M-9" with SKU A100 holding SKU_UDF3
            // "M-9" gives key A100, which meets the WMS group A100.
            var sapGroup = sapList.FindAll(d => !string.IsNullOrEmpty(d.MATNR)).GroupBy(d => new 
                {SKU_ID = skuUdfList.FirstOrDefault(s => s.SKU_UDF3 == d.MATNR)?.SKU_ID ?? d.MATNR, FACTORY_CODE = d.WERKS, STORAGE_LOCATION = d.LGORT, EXTERNAL_LOT = d.CHARG});
            var wmsKeys = wmsGroup.Select(d => d.Key);
            var sapKeys = sapGroup.Select(d => d.Key);
            // Both key types have the same property names and order, so they are one anonymous
            // type compared by value, and Union leaves one key for each SKU, factory, location and
            // lot seen on either side.
            var keys = wmsKeys.Union(sapKeys).ToList();
            var invCompares = new List<InvCompareDetail>();
            keys.ForEach(key =>
            {
                //SKU转换
                var sapSkuID = skuUdfList.FirstOrDefault(d => d.SKU_ID == key.SKU_ID || d.SKU_UDF3 == key.SKU_ID);
                var wmsInvList = wmsList.FindAll(d => d.SKU_ID == (sapSkuID?.SKU_ID ?? key.SKU_ID) && d.FACTORY_CODE == key.FACTORY_CODE
                                            && d.STORAGE_LOCATION == key.STORAGE_LOCATION  && d.EXTERNAL_LOT == key.EXTERNAL_LOT);
                var sapInvList = sapList.FindAll(d => d.MATNR == (sapSkuID?.SKU_UDF3 ?? key.SKU_ID) && d.WERKS == key.FACTORY_CODE
                                            && d.LGORT == key.STORAGE_LOCATION  && d.CHARG == key.EXTERNAL_LOT);
                var invCompareDetail = new InvCompareDetail();
                invCompareDetail.SKU_ID = key.SKU_ID;
                invCompareDetail.SKU_NAME = sapSkuID?.SKU_NAME;
                invCompareDetail.FACTORY_CODE = key.FACTORY_CODE;
                invCompareDetail.STORAGE_LOCATION = key.STORAGE_LOCATION;
                invCompareDetail.EXTERNAL_LOT = key.EXTERNAL_LOT;
                // Worked example: WMS available 10 and SAP CLABS 12 give DIFF_INV_QTY -2; a key
                // seen on one side only gets 0 for the other, since the sum over an empty list is
                // 0.
                invCompareDetail.WMS_INV_QTY = wmsInvList.Sum(d => d.AVAILABLE_QTY);
                invCompareDetail.SAP_INV_QTY = sapInvList.Sum(d => decimal.Parse(d.CLABS));
                invCompareDetail.DIFF_INV_QTY = invCompareDetail.WMS_INV_QTY - invCompareDetail.SAP_INV_QTY;
                // The UOM comes from the first WMS row, so a SAP-only key has none.
                invCompareDetail.UOM_ID = wmsInvList?.FirstOrDefault()?.UOM_NAME;
                // Joins SKU and lot, e.g. "A100|L01".
                invCompareDetail.KEY = $"{invCompareDetail.SKU_ID}|{invCompareDetail.EXTERNAL_LOT}";
                invCompareDetail.WMS_HOLD_QTY = wmsInvList.Sum(d => d.HOLD_QTY);
                // CSPEM is summed as SAP's hold quantity, set against the WMS HOLD_QTY.
                invCompareDetail.SAP_HOLD_QTY = sapInvList.Sum(d => decimal.Parse(d.CSPEM)); 
                invCompares.Add(invCompareDetail);
            });
            return invCompares;
        }

        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="_uri"></param>
        /// <param name="_str"></param>
        /// <param name="userName"></param>
        /// <param name="passWord"></param>
        /// <returns></returns>
        public static string SendToReturn(Uri _uri, StringBuilder _str, string userName, string passWord)
        {
            // Posts the text as a UTF-8 SOAP request with the given user and password and returns
            // the response body. On an HTTP error it returns the error body instead, and it
            // returns an empty string when there is no response or the body cannot be read.
            string result = "";
            WebRequest request = WebRequest.Create(_uri);
            //设置WebRequest请求的相关属性
            request.ContentType = "text/xml; charset=utf-8";
            request.Method = "POST";
            //设置凭证（同样适用于Password保护的服务的访问）
            NetworkCredential nc = new NetworkCredential(userName, passWord);
            request.Credentials = nc;
            // The body has to be fully written and the stream closed before GetResponse sends the
            // request.
            using (var r = request.GetRequestStream())
            {
                var bodyBytes = Encoding.UTF8.GetBytes(_str.ToString());
                r.Write(bodyBytes, 0, bodyBytes.Length);
            }
            //接收SOAP的响应
            try
            {
                WebResponse response = request.GetResponse();
                LogEx.LogInfo("Response:" + JsonConvert.SerializeObject(response));
                if (response == null)
                    return result;
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    result = sr.ReadToEnd();
                }
            }
            catch (WebException e)
            {
                LogEx.LogError(e);
                // A WebException can carry the server's error body, such as a SOAP fault. Reading
                // it fails when e.Response is null; that failure is logged and the result stays
                // empty.
                try
                {
                    result = new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                }
            }
            return result;
        }
    }
}
