/*
 * Requests an electronic waybill from the DanNiao carrier for one shipping order and records the
 * sorting data it returns. SetParam stores the order, carrier, owner, packing and interface
 * context in fields, and GetWayBill then reads them. GetWayBill checks the recipient phone, builds
 * the request through ProcessCarrierInterfaceSetting, signs the JSON with an MD5 digest, posts it
 * as a form and parses the reply into a mail number. It also copies the sorting data from the
 * reply into the UDF settings. Call SetParam first, then GetWayBill, then GetUdfSettingDto.
 * GetWayBill reports failures as a failed Result, not as an exception.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core.ObjectEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// Instances hold state: GetWayBill reads whatever SetParam stored last, so calls for different
    /// shipments that are mixed between those two steps read each other's data.
    /// </summary>
    public class CarrierApi_DANNIAO
    {
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;

        ///<总部存储信息>
        private WHConfigQueryDTO _whModel;

        ///<生成电子面单接口返回结果额外SCM_UDFSetting
        ///SCM_UDFSetting设置
        ///UDF1\UDF2-第一个格口名\格口编码
        ///UDF3\UDF4-第二个格口名\格口编码
        ///UDF5-收派件员
        ///UDF6-组合码，分拨码+线路码+大头笔
        ///UDF7-始发地代码
        private UDFSettingDTO _udfSettingDto;

        private CarrierEditDTO _carrier;
        private ShippingOrderEditDTO _order;
        private ShippingPackingDetailQueryDTO _packingDetail;
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        private OwnerEditDTO _owner;
        private CarrierInterfaceEditDTO _carrierInterface;
        private decimal _cartonWeight;

        //是否是wave打印
        private bool _isWave;

        //报表信息
        private UDFSettingDTO _reportValueInfo;

        public CarrierApi_DANNIAO(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitOfWork)
        {
            _unity = unity;
            _crud = crud;
            _unitofWork = unitOfWork;
        }

        /// <summary>
        /// Only assigns the arguments to fields, so it must run before GetWayBill. udfSettingDto
        /// may be null, and GetWayBill then creates an empty one.
        /// </summary>
        public void SetParam(CarrierEditDTO carrier, ShippingOrderEditDTO order, ShippingPackingDetailQueryDTO packingDetail,
            List<ShippingPackingDetailListQueryDTO> packingDetailList, OwnerEditDTO owner
            , CarrierInterfaceEditDTO carrierInterface, UDFSettingDTO udfSettingDto, decimal cartonWeight,
            bool isWave, UDFSettingDTO reportValueInfo = null, WHConfigQueryDTO whModel = null)
        {
            this._carrier = carrier;
            this._order = order;
            this._packingDetail = packingDetail;
            this._packingDetailList = packingDetailList;
            this._owner = owner;
            this._carrierInterface = carrierInterface;
            this._udfSettingDto = udfSettingDto;
            this._cartonWeight = cartonWeight;
            this._isWave = isWave;
            this._reportValueInfo = reportValueInfo;
            this._whModel = whModel;
        }

        public Result<string> GetWayBill()
        {
            try
            {
                #region 丹鸟电子面单

                //收件人电话与手机必填一个
                if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) &&
                    string.IsNullOrWhiteSpace(_order.CUSTOMER_FAX))
                {
                    return Result<string>.CreateFail("收件人-电话与手机，必填一个!");
                }
                var remsg = "";

                // The factory turns the stored context into the request JSON, the app key, the
                // provider name and the print report id that the steps below use.
                ProcessCarrierInterfaceSetting factory = new ProcessCarrierInterfaceSetting();
                factory.SetParam(this._carrierInterface, this._order, this._carrier, this._packingDetailList,
                    this._owner, this._cartonWeight, this._packingDetail, this._whModel, this._reportValueInfo);
                CarrierInterfaceCommonArgs commonArgs = factory.BuildCarrierInterfaceSetting();
                if (!string.IsNullOrEmpty(remsg) || commonArgs == null)
                {
                    return Result<string>.CreateFail(remsg);
                }
                //建立链接
                string dataJson = commonArgs.RequestData;
                // The digest is Base64(MD5(dataJson + AppKey)) over UTF-8 bytes. The exact
                // dataJson string posted below must be the one signed here, or the signature no
                // longer matches.
                string dataDigest = encrypt(dataJson, commonArgs.AppKey, "UTF-8");
                // These three entries are posted as form fields with the content type given in the
                // call below.
                Dictionary<string, string> dicString = new Dictionary<string, string>();
                dicString.Add("logistic_provider_id", commonArgs.CustomerName);
                dicString.Add("logistics_interface", dataJson);
                dicString.Add("data_digest", dataDigest);
                LogEx.LogInfo("丹鸟接口地址:" + this._carrier.INTERFACE_URL);
                LogEx.LogInfo("丹鸟接口参数:logistic_provider_id=" + commonArgs.CustomerName + ",logistics_interface=" + dataJson + ",data_digest=" + dataDigest);
                string returnData = HttpRequestHelper.GetWebResponse(this._carrier.INTERFACE_URL, dicString, true
                    , true, "application/x-www-form-urlencoded;charset=utf-8", null);
                if (string.IsNullOrWhiteSpace(returnData))
                {
                    return Result<string>.CreateFail("调用接口返回为空!");
                }

                LogEx.LogInfo("丹鸟接口返回数据:" + returnData);
                // A reply with success false ends in a fixed failure text. The carrier's own error
                // detail is not passed back.
                DanNiaoResponse danNiaoResponse = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<DanNiaoResponse>(returnData);
                if (!danNiaoResponse.success)
                {
                    return Result<string>.CreateFail("调用接口返回错误:接口调用失败");
                }
                var outBoundNo = danNiaoResponse.mailNo;
                if (string.IsNullOrWhiteSpace(outBoundNo))
                {
                    return Result<string>.CreateFail("调用接口返回快递单号为空");
                }
                string msg = string.Empty;
                //如果打印对象不为空，追加WaveCode
                if (!string.IsNullOrEmpty(commonArgs.PrintReportID))
                {
                    outBoundNo = outBoundNo + "," + commonArgs.PrintReportID;
                }

                //赋值额外参数
                if (_udfSettingDto == null)
                {
                    _udfSettingDto = new UDFSettingDTO();
                }
                // The first chute goes to UDF1/UDF2 and the second to UDF3/UDF4. Any further
                // chutes are ignored. UDF6 joins two codes, for example "A1" + "B2" gives "A1B2",
                // and a null part adds nothing.
                if (danNiaoResponse.sortingDataResponseDTO != null)
                {
                    var fgList = danNiaoResponse.sortingDataResponseDTO.omsRdcChuteCodeDTOS;
                    if (fgList.Any())
                    {
                        if (fgList.Count > 0)
                        {
                            _udfSettingDto.UDF1 = danNiaoResponse.sortingDataResponseDTO.omsRdcChuteCodeDTOS[0].rdcShortName;
                            _udfSettingDto.UDF2 = danNiaoResponse.sortingDataResponseDTO.omsRdcChuteCodeDTOS[0].rdcShortCode;
                        }
                        if (fgList.Count > 1)
                        {
                            _udfSettingDto.UDF3 = danNiaoResponse.sortingDataResponseDTO.omsRdcChuteCodeDTOS[1].rdcShortName;
                            _udfSettingDto.UDF4 = danNiaoResponse.sortingDataResponseDTO.omsRdcChuteCodeDTOS[1].rdcShortCode;
                        }
                    }
                    _udfSettingDto.UDF5 = danNiaoResponse.sortingDataResponseDTO.siteAreaCode;
                    _udfSettingDto.UDF6 = danNiaoResponse.sortingDataResponseDTO.cpShortCode + danNiaoResponse.sortingDataResponseDTO.cityShortCode;
                    _udfSettingDto.UDF7 = danNiaoResponse.sortingDataResponseDTO.siteShortCode;
                }
                Result<string> result = Result<string>.CreateSuccess(outBoundNo);
                result.msg = msg;
                return result;

                #endregion
            }
            catch (Exception ex)
            {
                // Any exception in the steps above, such as a failed HTTP call or unreadable JSON,
                // becomes a failed Result carrying the exception message.
                return Result<string>.CreateFail("调用电子面单接口发生错误:" + ex.Message);
            }
        }

        /// <总部SCM_UDFSetting返回>
        /// 生成电子面单接口返回结果额外SCM_UDFSetting
        /// SCM_UDFSetting设置
        /// UDF1\UDF2-第一个格口名\格口编码
        /// UDF3\UDF4-第二个格口名\格口编码
        /// UDF5-收派件员
        /// UDF6-组合码，分拨码+线路码+大头笔
        /// UDF7-始发地代码
        /// 总部判定顺丰分拣默认参考菜鸟生成面单接口
        /// 非顺丰分拣将各个信息存入SCM_UDFSetting中
        /// </summary>
        /// <returns></returns>
        public UDFSettingDTO GetUdfSettingDto()
        {
            // Returns the same object that GetWayBill filled. Before GetWayBill it is whatever
            // SetParam received, which may be null.
            return _udfSettingDto;
        }

        /// <summary>
        /// Appends the key to the content and then Base64-encodes the raw 16-byte MD5 hash. That
        /// always gives 24 characters ending in "==".
        /// </summary>
        private string encrypt(string content, string keyValue, string charset)
        {
            content += keyValue;

            return Convert.ToBase64String(MD5(content, charset));
        }
        /// <summary>
        /// Creates a new MD5 instance on every call. An unknown charset name makes
        /// Encoding.GetEncoding throw.
        /// </summary>
        public byte[] MD5(string str, string charset)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            return md5.ComputeHash(Encoding.GetEncoding(charset).GetBytes(str));
        }
    }
}
