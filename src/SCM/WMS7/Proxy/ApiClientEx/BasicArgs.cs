using Quantum.Framework.Core.StandardLib;
using System;

namespace SCM.WMS7.Proxy.ApiClientEx
{
    /// <summary>
    /// api client 数据入参模型
    /// </summary>
    [Serializable]
    public class BasicArgs<T>
    {
        /// <summary>
        /// 校验和
        /// </summary>
        private string checkSum;

        /// <summary>
        /// 传输数据
        /// </summary>
        private T _value;

        /// <summary>
        /// 开启加密
        /// </summary>
        private bool isCiphertext;

        /// <summary>
        /// 路由地址
        /// </summary>
        private string routerUri;

        /// <summary>
        /// 默认语言
        /// </summary>
        private string language;

        /// <summary>
        /// 校验和
        /// </summary>
        public string cs
        {
            // The checksum is only stored here. Nothing in this class computes or verifies it.
            get { return this.checkSum; }
            set { this.checkSum = value; }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public T v
        {
            // v holds the payload. It is default(T) until set, so null for reference types.
            get { return this._value; }
            set { this._value = value; }
        }

        /// <summary>
        /// 是否开启加密
        /// </summary>
        public bool icp
        {
            // icp defaults to false. This class itself never encrypts or decrypts v.
            get { return this.isCiphertext; }
            set { this.isCiphertext = value; }
        }

        /// <summary>
        /// 路由地址，内部路由分发
        /// </summary>
        public string uri
        {
            get { return this.routerUri; }
            set { this.routerUri = value; }
        }

        /// <summary>
        /// 默认语言
        /// </summary>
        public string lg
        {
            get
            {
                return this.language;
            }

            set
            {
                this.language = value;
            }
        }
    }
}
