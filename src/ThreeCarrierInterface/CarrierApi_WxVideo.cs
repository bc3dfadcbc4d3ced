/*
 * Requests waybills from an external waybill service and prepares the data needed to cloud-print
 * them. The base proxy drives the calls, and this class fills in its override points. BuildData
 * uses the access token to fetch a shop account and a print template, checks both, and registers
 * them as template parse data. ParseWebResponse keeps the returned print_info keyed by waybill id
 * in wayBillPrintInfo. BuildResponse and BuilderRequestPrintStr then turn that stored data into
 * the response and the print command JSON. The access token is fetched again on each read of
 * AccessToken, so every use makes a separate call to wxVideoApi.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Quantum;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.WxVideo;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.ThreeCarrierInterface.Interface;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 微信运单
    /// </summary>
    public class CarrierApi_WxVideo : ThreeCarrierInterfaceAPIProxy
    {
        /// <summary>
        /// Holds the scheme, host and port of the carrier interface URL. It is filled on the first
        /// read of ApiBaseUrl and reused after that.
        /// </summary>
        private string apiBaseUrl;
        private IWxVideoApi wxVideoApi;

        /// <summary>
        /// Holds the print data returned with each created waybill, keyed by waybill_id.
        /// ParseWebResponse writes it and BuildResponse reads it, so both calls must run on the
        /// same instance.
        /// </summary>
        private Dictionary<string, string> wayBillPrintInfo;

        public CarrierApi_WxVideo(IWmsWorkContext unity, IWxVideoApi wxVideoApi) : base(unity)
        {
            this.wxVideoApi = wxVideoApi;
            wayBillPrintInfo = new Dictionary<string, string>();
        }

        protected override WaybillPrintType PrintType => WaybillPrintType.CloudPrinting;

        protected override string Port => "12705";
        
        protected override bool IsUsingParseTemplate => true;

        private string ApiBaseUrl
        {
            get
            {
                if (string.IsNullOrEmpty(apiBaseUrl))
                {
                    Uri uri = new Uri(CarrierInterface.CARRIER_INTERFACE_URL);
                    apiBaseUrl = uri.Scheme + Uri.SchemeDelimiter + uri.Host + ":" + uri.Port;
                }

                return apiBaseUrl;
            }
        }

        private string AccessToken
        {
            get
            {
                // Points the API client at the same host as the carrier interface URL before each
                // token request, using the AppId and AppSecret from args.Common.
                wxVideoApi.SetApiBaseUrlUrl(ApiBaseUrl);
                return wxVideoApi.GetAccessToken(args.Common.AppId, args.Common.AppSecret);
            }
        }

        /// <summary>
        /// Returns only the separator and the token parameter, not the whole URL. For example, a
        /// url that already contains ?a=1 gives &amp;access_token=…, and one without a query gives
        /// ?access_token=…. An empty token throws before anything is built.
        /// </summary>
        protected override string AppendRequestParams(string url)
        {
            if (string.IsNullOrEmpty(AccessToken))
            {
                throw new InvalidOperationException("Access token is missing or invalid.");
            }

            return (url.Contains("?") ? "&" : "?") + "access_token=" + Uri.EscapeDataString(AccessToken);
        }

        protected override string BuildData(string orgData)
        {
            // The account and template are fetched first and checked before RegisterParseData
            // runs. RegisterParseData dereferences the account and takes an entry from
            // template_list, so this order keeps a missing account or an empty list from reaching
            // it as a null dereference.
            WxVideoAccount account = GetAccount();
            WxVideoPrintTotalTemplate template = GetTemplate();
            CheckAccountExist(account);
            CheckPrintTemplateExist(template);
            RegisterParseData(account, template);
            return base.BuildData(orgData);
        }

        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            // The request body carries a single field, data, taken from args.Data.
            return new Dictionary<string, string>
            {
                {"data", args.Data}
            };
        }

        protected override HttpBaseInfo SetHttpInfo()
        {
            HttpBaseInfo httpInfo = new HttpBaseInfo();
            httpInfo.Url = CarrierInterface.CARRIER_INTERFACE_URL;
            httpInfo.Method = System.Net.Http.HttpMethod.Post;
            httpInfo.ContentType = "application/json;charset=UTF-8";
            return httpInfo;
        }

        protected override Result<string> ParseWebResponse(string response)
        {
            // A response whose errcode is not 0 is stopped by CheckIsSucess before any value is
            // stored. Dictionary.Add throws ArgumentException if the same waybill_id is returned
            // twice on this instance.
            var result = JsonConvert.DeserializeObject<WxVideoOrderCreate>(response);
            CheckIsSucess(result);
            wayBillPrintInfo.Add(result.waybill_id, result.print_info);
            return new Result<string>
            {
                data = result.waybill_id,
                flag = true
            };
        }
        
        private static void CheckIsSucess(WxVideoOrderCreate result)
        {
            if (result.errcode != 0)
            {
                throw new BusinessException(string.Format("获取信息运单失败:{0}".R(), result.errmsg));
            }
        }

        protected override CarrierInterfaceResponse BuildResponse(string wayBill)
        {
            return new CarrierInterfaceResponse()
            {
                CarrierInterfaceId = CarrierInterface.CARRIER_INTERFACE_ID,
                WayBill = wayBill,
                UdfSetingDto = Request.ReportValueInfo,
                PrintInfo = wayBillPrintInfo.ContainsKey(wayBill)?wayBillPrintInfo[wayBill]:null,
                WayBillResult = new Result<string>()
                {
                    flag = true,
                    data = wayBill
                },
            };
        }

        protected override string BuilderRequestPrintStr(string printName, string printTemplateUrl, string wayBill, string printInfo)
        {
            // Builds a print command holding one task, whose data is the stored print_info.
            // requestID is a new GUID in N format, which is 32 hex digits with no hyphens.
            var request = new
            {
                requestID = Guid.NewGuid().ToString("N"),
                version = "2.0",
                command = "print",
                taskList = new List<object>()
                {
                    new
                    {
                        template_id = "wayBill",
                        data = printInfo,
                        client_info = new { dpi = 1, width = 1 },
                        bixu = 0
                    }
                },
                printType = 1,
                printer = printName
            };
            // NullValueHandling.Ignore leaves out any property whose value is null. So a null
            // printInfo drops the data field rather than sending null.
            var serializerSettings = new Newtonsoft.Json.JsonSerializerSettings
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
            };
            return Newtonsoft.Json.JsonConvert.SerializeObject(request, serializerSettings);
        }

        public override void Print()
        {
        }

        #region 解析模板

        private void RegisterParseData(WxVideoAccount account, WxVideoPrintTotalTemplate template)
        {
            // Prefers the template marked is_default. If none is marked, it takes the first entry,
            // which exists because CheckPrintTemplateExist has already rejected an empty list.
            var templateId = template.template_list.FirstOrDefault(f => f.is_default)?.template_id;
            if (string.IsNullOrWhiteSpace(templateId))
            {
                templateId = template.template_list.FirstOrDefault().template_id;
            }

            var accountParameter = new
            {
                sender_name = account.acct_id,
                shop_id = account.shop_id,
                templates_id = templateId
            };

            // Merges packing rows by SKU. For example, two rows for SKU A with quantities 2 and 3
            // become one entry for A with quantity 5 and the first row's name. Sum skips null
            // quantities.
            var packingDetails = ShippingPackingDetailList.GroupBy(g => g.SKU_ID)
                .Select(s =>
                    new
                    {
                        SKU_ID = s.Key,
                        SKU_NAME = s.First().SKU_NAME,
                        PACKING_QTY = s.Sum(b => b.PACKING_QTY).Value.ToIntNum()
                    }).ToList();
            parseTemplateData.RegisterForeachParseData("SkuPackingDetails", packingDetails);
            // Registered under the name AccountParameter, wrapped in a Lazy so the template parser
            // gets the object when it asks for it.
            parseTemplateData.RegisterParseData("AccountParameter", new Lazy<object>(() => accountParameter));
        }

        private WxVideoPrintTotalTemplate GetTemplate()
        {
            // Only the first template set returned for the carrier is used. A null result from the
            // API becomes null, which CheckPrintTemplateExist then rejects.
            var template = wxVideoApi.GetTemplate(AccessToken, Request.CARRIER_ID);
            if (template == null)  return null;
            return template.FirstOrDefault();
        }
        
        private WxVideoAccount GetAccount()
        {
            var accounts = wxVideoApi.GetAcccount(AccessToken, Request.CARRIER_ID);
            // Looks for the account whose sender address matches the carrier's province, city,
            // county and address exactly. If none matches, it falls back to the first account. It
            // returns null when the API returns null or an empty list.
            var account = accounts?.FirstOrDefault(f => f.sender_address != null &&
                                                        f.sender_address.province == Carrier.CARRIER_STATE &&
                                                        f.sender_address.city == Carrier.CARRIER_CITY &&
                                                        f.sender_address.county == Carrier.CARRIER_COUNTY &&
                                                        f.sender_address.address == Carrier.CARRIER_ADDRESS);
            return account ?? (accounts?.FirstOrDefault());
        }

        private void CheckAccountExist(WxVideoAccount account)
        {
            if (account == null)
            {
                throw new BusinessException("未获取到店铺网点信息".R());
            }
        }

        private void CheckPrintTemplateExist(WxVideoPrintTotalTemplate template)
        {
            // Rejects both a missing template set and one whose template_list has no entries.
            if (template == null || template.template_list.IsEmpty())
            {
                throw new BusinessException(string.Format("承运商:{0}未获取到打印模板信息".R(), Request.CARRIER_ID));
            }
        }
        #endregion
        
        #region 签名相关

        protected override string MakeSign()
        {
            // No signature string is built here; the request carries the access token appended by
            // AppendRequestParams.
            return null;
        }

        protected override string GetOriginalSignStr(Args args)
        {
            return null;
        }

        protected override EncryptType EncryptType => EncryptType.MD5;

        protected override EncodeType EncodeType => EncodeType.Hex;

        protected override TSType TSType => TSType.DateTime;

      
        #endregion
    }
}
