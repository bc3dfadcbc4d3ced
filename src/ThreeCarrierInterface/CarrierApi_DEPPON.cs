/*
 * Holds the context of one DEPPON waybill request and offers helpers for signing it. SetParam
 * stores the order, carrier, packing and interface data, plus an interface-invoke flag, product
 * attributes and multi-package info. GetWayBill throws NotSupportedException on every call.
 * GetUdfSettingDto returns the UDF object that SetParam received. getDigest and getTimeStamp
 * produce a Base64 MD5 signature and a Unix-millisecond timestamp, and ReplaceSpecialString strips
 * or replaces given substrings.
 */
using Quantum.Framework;
using Quantum.Framework.Core.NetCore.WebApp;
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
    public class CarrierApi_DEPPON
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

        //是否是给wap终端打印快递单
        private bool _isInterfaceInvoke;

        private List<ProductAttrs> _productAttrs;
        private MultiPackageInfo _multiPackageInfo;

        public CarrierApi_DEPPON(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitOfWork)
        {
            _unity = unity;
            _crud = crud;
            _unitofWork = unitOfWork;
        }

        /// <summary>
        /// The last three parameters are optional and default to false, null and null. Like the
        /// other parameters, they are only stored here.
        /// </summary>
        public void SetParam(CarrierEditDTO carrier, ShippingOrderEditDTO order, ShippingPackingDetailQueryDTO packingDetail,
            List<ShippingPackingDetailListQueryDTO> packingDetailList, OwnerEditDTO owner
            , CarrierInterfaceEditDTO carrierInterface, UDFSettingDTO udfSettingDto, decimal cartonWeight,
            bool isWave, UDFSettingDTO reportValueInfo = null, WHConfigQueryDTO whModel = null,bool isInterfaceInvoke=false
            ,List<ProductAttrs> productAttrs=null,MultiPackageInfo multiPackageInfo=null)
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

            this._isInterfaceInvoke = isInterfaceInvoke;
            this._productAttrs = productAttrs;
            this._multiPackageInfo = multiPackageInfo;
        }

        /// <summary>
        /// Replaces each value in turn, so later values act on the result of earlier ones. Example:
        /// ("a-b_c", " ", "-", "_") gives "a b c". With no values the input comes back unchanged,
        /// even when it is null.
        /// </summary>
        private string ReplaceSpecialString(string originalVal, string replaceVal, params string[] specialVals)
        {
            if (specialVals.Length == 0)
                return originalVal;
            foreach (var t in specialVals)
            {
                // String.Replace throws if t is empty or null, or if originalVal is null.
                originalVal = originalVal.Replace(t, replaceVal);
            }
            return originalVal;
        }

        /// <summary>
        /// Gets the DEPPON waybill number for the order and box set by SetParam; the DEPPON request
        /// (its method, fields and URL) is not shown in this tree.
        /// </summary>
        public SCM.WMS7.Proxy.ApiClientEx.Result<string> GetWayBill()
        {
            // Callers get this exception instead of a failed Result, so any code that relies on
            // Result failures must catch it.
            throw new NotSupportedException("CarrierApi_DEPPON.GetWayBill is not in this tree.");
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
            // Nothing in this class changes the object, so this returns exactly what SetParam
            // received, possibly null.
            return _udfSettingDto;
        }

        #region//生成signature

        /// <summary>
        /// Hashes the UTF-8 text with MD5 and writes the 16 bytes as 32 lowercase hex characters.
        /// It then Base64-encodes those characters, which gives a 44-character string ending in one
        /// "=".
        /// </summary>
        public string getDigest(String plainText)
        {
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            byte[] hashedDataBytes = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(plainText));


            StringBuilder sBuilder = new StringBuilder();
            foreach (var t in hashedDataBytes)
            {
                sBuilder.Append(t.ToString("x2").ToLower());
            }
            // Writes the hex digest to standard output on every call.
            Console.WriteLine(sBuilder.ToString());
            string base64 = Convert.ToBase64String(Encoding.GetEncoding("utf-8").GetBytes(sBuilder.ToString()));
            return base64;
        }

        public string getTimeStamp()
        {
            // Counts milliseconds since 1970-01-01 UTC. One second after the epoch gives "1000",
            // and current times give 13 digits.
            TimeSpan st = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Convert.ToInt64 rounds the double to the nearest whole millisecond instead of
            // truncating it.
            return Convert.ToInt64(st.TotalMilliseconds).ToString();
        }
        #endregion
    }
}
