/*
 * Request envelope for the API client: Args<A> adds call fields (method name and version, client
 * type and version, request id, token, headers) and warehouse context to what it inherits from
 * BasicArgs<A>, which holds the payload, checksum, encryption flag, route and language. Each
 * property either passes straight through to its own private field or is an auto-property. None of
 * them validates, defaults or derives a value, so a reader gets back exactly what the caller last
 * set, and null for anything never set, including the Headers dictionary.
 */
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.Framework.Core.StandardLib.ObjectEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Proxy.ApiClientEx
{
    /// <summary>
    /// api client 数据入参模型
    /// </summary>
    public class Args<A> : BasicArgs<A>
    {
        /// <summary>
        /// 方法名
        /// </summary>
        private string methodName;

        /// <summary>
        /// 方法版本
        /// </summary>
        private string methodVersion;

        /// <summary>
        /// 客户端类型
        /// </summary>
        private string clientType;

        /// <summary>
        /// 客户端版本
        /// </summary>
        private string clientVersion;

        /// <summary>
        /// 请求Id
        /// </summary>
        private string requestId;

        /// <summary>
        /// Token
        /// </summary>
        private string _token;

        /// <summary>
        /// 客户端头
        /// </summary>
        private Dictionary<string, HeaderValue> headers;


        /// <summary>
        /// 函数名
        /// </summary>
        public string m
        {
            // The short name m is the public surface and methodName is only its storage, so
            // serializers that work from public properties see m and not methodName; the same
            // holds for mv, ct, cv, rid and tk.
            get
            {
                return this.methodName;
            }

            set
            {
                this.methodName = value;
            }
        }

        /// <summary>
        /// 版本号
        /// </summary>
        public string mv
        {
            get
            {
                return this.methodVersion;
            }

            set
            {
                this.methodVersion = value;
            }
        }

        /// <summary>
        /// 客户端类型
        /// </summary>
        public string ct
        {
            get
            {
                return this.clientType;
            }

            set
            {
                this.clientType = value;
            }
        }

        /// <summary>
        /// 客户端版本
        /// </summary>
        public string cv
        {
            get
            {
                return this.clientVersion;
            }

            set
            {
                this.clientVersion = value;
            }
        }

        /// <summary>
        /// 请求序列号
        /// </summary>
        public string rid
        {
            get
            {
                return this.requestId;
            }

            set
            {
                this.requestId = value;
            }
        }

        /// <summary>
        /// 获取或设置Token
        /// </summary>
        public string tk
        {
            // The token is kept as a plain string, and nothing here checks it.
            get
            {
                return this._token;
            }

            set
            {
                this._token = value;
            }
        }

        /// <summary>
        /// 请求Header
        /// </summary>
        public Dictionary<string, HeaderValue> Headers
        {
            // The getter returns the dictionary instance itself, so entries added through it
            // change this object's headers directly.
            get
            {
                return this.headers;
            }

            set
            {
                this.headers = value;
            }
        }

        /// <summary>
        /// 客户端传递的仓库ID
        /// </summary>
        public DTO_WMS_WAREHOUSE_INFO WmsWarehouseInfo { get; set; }

        /// <summary>
        /// 物流中心配置信息（v220预约清卡同步）
        /// </summary>
        public SCM.RoleManage.DTO.WHConfigQueryDTO whModel { get; set; }

        private string _whgid;

        /// <summary>
        /// whgid is a plain pass-through to _whgid and is kept apart from WmsWarehouseInfo, so
        /// setting one does not update the other.
        /// </summary>
        public string whgid
        {
            get { return _whgid; }
            set { _whgid = value; }
        }


        /// <summary>
        /// transactionId is an independent auto-property; setting rid leaves it untouched.
        /// </summary>
        public string transactionId
        {
            get;
            set;
        }
    }
}
