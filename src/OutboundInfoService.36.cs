/*
 * Requests courier waybills for a wave's cartons, making one remote create-order call per carton
 * and recording each returned waybill number. GeySFWillBill loads the customer, wave, carrier and
 * shipping orders, has CheckData reject missing or incomplete data, then counts the waybills
 * already stored for the wave so that repeat calls continue numbering instead of restarting. Each
 * request body is serialized to JSON, signed by MD5ToBase64String over UrlEncode of the body, the
 * GetTimeStamp value and a check word, then sent with headers. Every successful reply is inserted
 * as a carrier_waybill row and committed at once, and after the loop the shipping order ids and
 * carrier id are passed to ADChangeCarrierId. GetSysCodeDictonary is a separate lookup that
 * returns dictionary entries as name/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.Framework.Extensions;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using System.Net.Http;
using Quantum.FrameWorkCore.JsonEx;
using System.Text;
using SCM.WMS7.Service.ThreeCarrierInterface;
using System.Security.Cryptography;
using Quantum.FrameWorkCore.UserSession;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Cache;
using AutoMapper;
using System.Web;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 顺丰获取运单
        /// </summary>
        /// <param name="willBill"></param>
        /// <returns></returns>
        public List<string> GeySFWillBill(ParamGetWillBill willBill)
        {
            //构建UnitOfWork
            var unitOfWork = UnityTool.GetUnityContainer();
            var waveUnitOfWork = unitOfWork.Resolve<UnitOfWork<scmwmsContext>>();
            var waveRepository = unitOfWork.Resolve<CrudRepository<wave>>();
            var customerRepository = unitOfWork.Resolve<CrudRepository<customer>>();
            var carrierRepository = unitOfWork.Resolve<CrudRepository<carrier>>();
            var shippingOrderRepository = unitOfWork.Resolve<CrudRepository<shipping_order>>();
            var carrierWaybillRepository = unitOfWork.Resolve<CrudRepository<carrier_waybill>>();

            // Collects waybill numbers in the order they are received; the list is returned only
            // if every iteration and the final carrier update succeed, since any exception goes to
            // the catch block instead.
            List<string> carrierWaybillList = new List<string>();

            try
            {
                //获取预售服务类型
                string subTypes = "";
                // Builds a space-prefixed list of service names that is stored later in SUB_ORDER,
                // e.g. services named "A" and "B" give " A B"; with no services it stays empty.
                if (willBill.service.Count() > 0)
                {
                    foreach (ServiceItem serviceItem in willBill.service)
                    {
                        subTypes += " " + serviceItem.serviceName;
                    }
                }

                #region 通用获取数据
                //客户数据
                var customerModel = customerRepository.GetByID(willBill.customerid);
                //波次
                var waveModel = waveRepository.GetByID(willBill.waveId);
                //承运商数据
                var carrierModel = carrierRepository.GetByID(willBill.carrierId);
                //出库单
                var shippingList = shippingOrderRepository.GetByQuery(s => willBill.shippingOrderIds.Distinct().Contains(s.SHIPPING_ORDER_ID));
                //运单信息
                var carWaybillList = carrierWaybillRepository.GetByQuery(c => c.CW_UDF10 == willBill.waveId);

                #endregion 

                #region 参数Check
                // Runs after the lookups because it checks both the raw request fields and the
                // loaded records; any failure throws before a remote call is made.
                CheckData(willBill, customerModel, carrierModel, shippingList);

                #endregion

                #region 重复获取处理


                int addTime = 0;
                int index = 0;
                // Offsets the loop by the number of waybills already stored for the wave. Example:
                // 3 stored and cartonqty 2 gives i from 3 to 4, so two more requests numbered 3
                // and 4; with none stored, i runs from 0 to cartonqty-1.
                if (carWaybillList != null && carWaybillList.Count > 0)
                {
                    index = carWaybillList.Count  + willBill.cartonqty;
                    addTime = carWaybillList.Count;
                }
                else
                {
                    index = willBill.cartonqty;
                }

                #endregion

                LogEx.LogInfo("-------------SF下单开始-------------");
                // Because each pass commits its own row, a failure midway leaves the earlier
                // waybills saved, and a later call counts them and continues numbering after them.
                for (int i = addTime; i < index; i++) //请求单号以波次单单号为基础+序号+2位随机数
                {
                    RequestDTO requestDTO = new RequestDTO();
                    // Two-digit suffix from 10 to 99, so wave W at index 3 gives an order id such
                    // as "RQW3_57".
                    string num = new Random().Next(10, 100).ToString();
                    string orderId = "RQ" + willBill.waveId + i + "_" + num;
                    LogEx.LogInfo("请求单号：" + orderId);
                    requestDTO.cargoDesc = "生物制剂";

                    #region 收寄件人信息
                    List<ContactInfoListItem> contactInfoList = new List<ContactInfoListItem>();
                    ContactInfoListItem carrieinfoItem = new ContactInfoListItem();
                    carrieinfoItem.address = carrierModel.CARRIER_ADDRESS;
                    carrieinfoItem.city = carrierModel.CARRIER_CITY;
                    // Each contact field falls back from the first value to the second when the
                    // first is empty; CheckData has already ensured at least one of each pair is
                    // filled, for both the carrier and the customer.
                    carrieinfoItem.company = (string.IsNullOrEmpty(carrierModel.CARRIER_CONTACT1) ? carrierModel.CARRIER_CONTACT2 : carrierModel.CARRIER_CONTACT1);
                    carrieinfoItem.contact = (string.IsNullOrEmpty(carrierModel.CARRIER_CONTACT1) ? carrierModel.CARRIER_CONTACT2 : carrierModel.CARRIER_CONTACT1);
                    // The carrier record is sent with contact type 1 and the customer record with
                    // contact type 2.
                    carrieinfoItem.contactType = 1;
                    carrieinfoItem.mobile = (string.IsNullOrEmpty(carrierModel.CARRIER_PHONE1) ? carrierModel.CARRIER_PHONE2 : carrierModel.CARRIER_PHONE1);
                    carrieinfoItem.tel = (string.IsNullOrEmpty(carrierModel.CARRIER_PHONE1) ? carrierModel.CARRIER_PHONE2 : carrierModel.CARRIER_PHONE1);
                    carrieinfoItem.province = carrierModel.CARRIER_STATE;
                    
                    contactInfoList.Add(carrieinfoItem);


                    ContactInfoListItem customInfoItem = new ContactInfoListItem();
                    customInfoItem.address = customerModel.CUSTOMER_ADDRESS;
                    customInfoItem.city = customerModel.CUSTOMER_CITY;
                    customInfoItem.company = (string.IsNullOrEmpty(customerModel.CUSTOMER_CONTACT1) ? customerModel.CUSTOMER_CONTACT2 : customerModel.CUSTOMER_CONTACT1);
                    customInfoItem.contact = (string.IsNullOrEmpty(customerModel.CUSTOMER_CONTACT1) ? customerModel.CUSTOMER_CONTACT2 : customerModel.CUSTOMER_CONTACT1);
                    customInfoItem.contactType = 2;
                    customInfoItem.mobile = (string.IsNullOrEmpty(customerModel.CUSTOMER_PHONE1) ? customerModel.CUSTOMER_PHONE2 : customerModel.CUSTOMER_PHONE1);
                    customInfoItem.tel = (string.IsNullOrEmpty(customerModel.CUSTOMER_PHONE1) ? customerModel.CUSTOMER_PHONE2 : customerModel.CUSTOMER_PHONE1);
                    customInfoItem.province = customerModel.CUSTOMER_STATE;
                    contactInfoList.Add(customInfoItem);

                    requestDTO.contactInfoList = contactInfoList;
                    #endregion

                    requestDTO.expressTypeId = 2;
                    requestDTO.language = "zh_CN";
                    // The monthly card comes from CARRIER_UDF1, which CheckData requires to be
                    // non-empty.
                    requestDTO.monthlyCard = carrierModel.CARRIER_UDF1;
                    // One parcel per request, matching one carton per loop pass; only the first
                    // waybill number in the reply is read below.
                    requestDTO.parcelQty = 1;
                    requestDTO.orderId = orderId;
                    requestDTO.payMethod = 1;

                    // Services are sent by serviceValue here, while SUB_ORDER stores their
                    // serviceName.
                    if (willBill.service.Count() > 0)
                    {
                        List<ServiceListItem> service = new List<ServiceListItem>();
                        foreach (ServiceItem serviceItem in willBill.service)
                        {
                            ServiceListItem serviceListItem = new ServiceListItem()
                            {
                                name = serviceItem.serviceValue,
                            };
                            service.Add(serviceListItem);
                        }
                        requestDTO.serviceList = service;
                    }


                    string url = "https://sfapi.sf-express.com/std/service";
                    LogEx.LogInfo("请求地址url：" + url);

                    #region 请求报文签名
                    var msgData = JsonConvert.JsonSerializer(requestDTO, false);

                    string timeStamp = GetTimeStamp();
                    // The digest input is the exact JSON later placed in the msgData header,
                    // followed by the same timeStamp string sent in the timestamp header and the
                    // check word. It is URL-encoded with upper-case escapes, hashed with MD5 and
                    // Base64-encoded, so both header values and the digest come from one
                    // serialization.
                    string msgDigest = MD5ToBase64String(UrlEncode(msgData + timeStamp + "YOUR_SF_CHECK_WORD"));
                    #endregion
                    // A fresh GUID per request, logged with the other header values so each call
                    // can be traced.
                    var requestID = Guid.NewGuid().ToString();

                    #region 封装请求头
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("partnerID", "YOUR_SF_PARTNER_ID");
                    headers.Add("requestID", requestID);
                    headers.Add("serviceCode", "EXP_RECE_CREATE_ORDER");
                    headers.Add("timestamp", timeStamp);
                    headers.Add("msgDigest", msgDigest);
                    headers.Add("msgData", msgData);
                    #endregion

                    LogEx.LogInfo("请求报文：" + msgData);
                    LogEx.LogInfo("客户代码：YOUR_SF_PARTNER_ID"  );
                    LogEx.LogInfo("唯一码：" + requestID );
                    LogEx.LogInfo("校验码：EXP_RECE_CREATE_ORDER");
                    LogEx.LogInfo("时间戳：" + timeStamp );
                    LogEx.LogInfo("签名：" + msgDigest );
                    string result = HttpRequestHelper.GetWebResponse(url, headers, true);
                    LogEx.LogInfo("顺丰接口返回结果：" + result + "");

                    // The outer response carries apiResultData as a JSON string, so it is
                    // deserialized a second time into its own type.
                    var response = JsonConvert.DeserializeObject<OrderResponse>(result);
                    var apiResultData = JsonConvert.DeserializeObject<apiResultData>(response.apiResultData);
                    // An outer error message takes precedence; otherwise the inner success flag is
                    // checked, so code past this block runs only for successful replies and the
                    // test at 201 always holds when reached.
                    if (!string.IsNullOrEmpty(response.apiErrorMsg))
                    {
                        throw new BusinessException("调用接口返回错误:" + response.apiErrorMsg);
                    }
                    else
                    {
                        if (!apiResultData.success)
                        {
                            throw new BusinessException("调用接口返回错误:" + apiResultData.errorMsg );
                        }
                    }

                    if (apiResultData.success)
                    {
                        var waybillNo = apiResultData.msgData.waybillNoInfoList[0].waybillNo; //运单号
                        var routeLabelData = apiResultData.msgData.routeLabelInfo.FirstOrDefault().routeLabelData; //派件计算后的路由码等，路由前排条码等需要在面单打印接口获取

                        #region 保存运单信息
                        // Route label data goes into CW_UDF5 to CW_UDF9, the wave id into CW_UDF10
                        // for the repeat count above, the generated order id into CARTON_NO, the
                        // customer id into SHIPPING_PACKING_ID and the current log transaction id
                        // into PRINT_TEMPLATE.
                        carrier_waybill carrierWaybill = new carrier_waybill();
                        carrierWaybill.WH_ID = UserContext.GetLoginUser().WHID;
                        carrierWaybill.WAYBILL_NO = waybillNo;
                        carrierWaybill.CW_UDF5 = routeLabelData.destRouteLabel;
                        carrierWaybill.CW_UDF6 = routeLabelData.proCode;
                        carrierWaybill.CW_UDF7 = routeLabelData.codingMapping;
                        carrierWaybill.CW_UDF8 = routeLabelData.codingMappingOut;
                        carrierWaybill.CW_UDF9 = routeLabelData.twoDimensionCode;
                        carrierWaybill.CW_UDF10 = willBill.waveId;
                        // Every row from this call stores the same comma-joined distinct shipping
                        // order ids, e.g. ids "S1","S1","S2" give "S1,S2".
                        carrierWaybill.SHIPPING_ORDER_ID = string.Join(",", willBill.shippingOrderIds.Distinct().ToArray());
                        carrierWaybill.CARRIER_ID = carrierModel.CARRIER_ID;
                        carrierWaybill.CARTON_NO = orderId;
                        carrierWaybill.SHIPPING_PACKING_ID = willBill.customerid;
                        carrierWaybill.CREATED_BY = UserContext.GetLoginUser().TTID;
                        carrierWaybill.CREATED_DATE = System.DateTime.Now;
                        carrierWaybill.UPDATED_BY = UserContext.GetLoginUser().TTID;
                        carrierWaybill.UPDATED_DATE = System.DateTime.Now;
                        carrierWaybill.IS_ACTIVE = "Y";
                        carrierWaybill.PRINT_TEMPLATE = LogEx.GetTransactionId();
                        carrierWaybill.SUB_ORDER = subTypes;


                        carrierWaybillRepository.Insert(carrierWaybill);
                        // Committing inside the loop persists each waybill as soon as its reply
                        // arrives, which is what lets a retried call pick up from the stored
                        // count.
                        waveUnitOfWork.Commit(true);
                        #endregion

                        carrierWaybillList.Add(carrierWaybill.WAYBILL_NO);
                    }

                }
                //追加获取运单，更新出库单承运商信息(如果承运商有子类预售还有，的维护在出库单上，这里只更换承运商id)
                ADChangeCarrierId(willBill.shippingOrderIds, willBill.carrierId);
            }
            catch (Exception ex)
            {
                // Any exception, including the BusinessException thrown by CheckData or by the
                // reply checks, is rewrapped with its message plus the log transaction id, so
                // callers always see this one message form.
                throw new BusinessException("运单获取失败，失败信息：" + ex.Message + "。日志编号：" + LogEx.GetTransactionId());
            }

            return carrierWaybillList;
        }

        /// <summary>
        /// MD5 签名
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static string MD5ToBase64String(string str)
        {
            MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

            // The UTF-8 bytes of the input are hashed to the 16-byte MD5 digest, which Base64
            // turns into a 24-character string ending in "==".
            return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(str)));
        }

        /// <summary>
        /// 获取调用接口时间戳
        /// </summary>
        /// <returns></returns>
        private static string GetTimeStamp()
        {
            var timeStamp = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Seconds since 1970-01-01 are measured from DateTime.Now, the local clock, rounded by
            // Convert.ToInt64 to a whole second and returned as decimal text.
            var ts = Convert.ToInt64((DateTime.Now - timeStamp).TotalSeconds).ToString();
            return ts;
        }


        /// <summary>
        /// 字符转化UTF8
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static String UrlEncode(string str)
        {
            // Encodes one character at a time so each escape can be upper-cased on its own;
            // HttpUtility.UrlEncode emits lower-case hex, and a non-ASCII character becomes
            // several escapes for its UTF-8 bytes, all upper-cased together.
            StringBuilder builder = new StringBuilder();
            foreach (char c in str)
            {
                // A character whose encoding is longer than one character gets escaped in upper
                // case, for example "/" becomes "%2F". Other characters get appended as the encoder
                // gives them, so a space becomes "+".
                if (HttpUtility.UrlEncode(c.ToString()).Length > 1)
                {
                    builder.Append(HttpUtility.UrlEncode(c.ToString()).ToString().ToUpper());
                }
                else
                {
                    builder.Append(HttpUtility.UrlEncode(c.ToString()));
                }
            }
            string url = builder.ToString();

            return url;
        }




        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: required request fields, then
        /// the customer's existence, address, contact and phone, then the same for the carrier plus
        /// its monthly card field, and finally whether the shipping order query found anything.
        /// </summary>
        private void CheckData(ParamGetWillBill willBill, customer customerModel, carrier carrierModel, List<shipping_order> shippingList)
        {
            if (string.IsNullOrEmpty(willBill.waveId))
            {
                throw new BusinessException("波次单不能为空");
            }
            if (string.IsNullOrEmpty(willBill.customerid))
            {
                throw new BusinessException("客户不能为空");
            }
            if (string.IsNullOrEmpty(willBill.carrierId))
            {
                throw new BusinessException("承运商不能为空");
            }
            if (willBill.shippingOrderIds == null || (!willBill.shippingOrderIds.Any()))
            {
                throw new BusinessException("出库单不能为空");
            }
            // cartonqty must be at least 1, which guarantees that a call with no stored waybills
            // makes at least one request.
            if (willBill.cartonqty <= 0)
            {
                throw new BusinessException("箱数量必须大于0");
            }

            if (customerModel == null)
            {
                throw new BusinessException("客户" + willBill.customerid + "不存在");
            }
            if (string.IsNullOrEmpty(customerModel.CUSTOMER_STATE) || string.IsNullOrEmpty(customerModel.CUSTOMER_CITY) || string.IsNullOrEmpty(customerModel.CUSTOMER_ADDRESS))
            {
                throw new BusinessException("客户地址【省、市、详细地址】不能为空");
            }
            if (string.IsNullOrEmpty(customerModel.CUSTOMER_CONTACT1) && string.IsNullOrEmpty(customerModel.CUSTOMER_CONTACT2))
            {
                throw new BusinessException("客户联系人1、2不能同时为空，必须得维护其一");
            }
            if (string.IsNullOrEmpty(customerModel.CUSTOMER_PHONE1) && string.IsNullOrEmpty(customerModel.CUSTOMER_PHONE2))
            {
                throw new BusinessException("客户电话1、2不能同时为空，必须得维护其一");
            }


            if (carrierModel == null)
            {
                throw new BusinessException("承运商" + willBill.carrierId + "不存在");
            }
            if (string.IsNullOrEmpty(carrierModel.CARRIER_STATE) || string.IsNullOrEmpty(carrierModel.CARRIER_CITY) || string.IsNullOrEmpty(carrierModel.CARRIER_ADDRESS))
            {
                throw new BusinessException("承运商地址【省、市、详细地址】不能为空");
            }
            if (string.IsNullOrEmpty(carrierModel.CARRIER_CONTACT1) && string.IsNullOrEmpty(carrierModel.CARRIER_CONTACT2))
            {
                throw new BusinessException("承运商联系人1、2不能同时为空，必须得维护其一");
            }
            if (string.IsNullOrEmpty(carrierModel.CARRIER_PHONE1) && string.IsNullOrEmpty(carrierModel.CARRIER_PHONE2))
            {
                throw new BusinessException("承运商电话1、2不能同时为空，必须得维护其一");
            }
            if (string.IsNullOrEmpty(carrierModel.CARRIER_UDF1))
            {
                throw new BusinessException("承运商-自定义1【月结卡号】不能为空");
            }

            // Passes when at least one of the requested shipping orders exists; ids that were not
            // found are not reported one by one, and the message lists all requested ids only when
            // none were found.
            if (!(shippingList != null && shippingList.Any()))
            {
                throw new BusinessException("出库单" + string.Join(",", willBill.shippingOrderIds.Distinct().ToArray()) + "不存在");
            }
        }



        /// <summary>
        /// 获取数据字典
        /// </summary>
        /// <param name="sysCode"></param>
        /// <returns></returns>
        public List<COLUMNList> GetSysCodeDictonary(string sysCode)
        {
            // Each dictionary pair is reversed: its Value becomes filedName and its Key becomes
            // filedValue.
            return CommonMethod.GetSysCodeDictonary(sysCode, this.Unity).Select(s => new COLUMNList { filedName = s.Value, filedValue = s.Key }).ToList();
        }
    }
}
