using Newtonsoft.Json;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.Framework.Core.StandardLib.ObjectEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Net;

namespace SCM.WMS7.Proxy.ApiClientEx
{
    /// <summary>
    /// Api返回数据
    /// </summary>
    public class Result<R> : BasicArgs<R>
    {

        /// <summary>
        /// 响应序列号
        /// </summary>
        private string responseId;



        /// <summary>
        /// 消息码
        /// </summary>
        private string codeMsg;

        /// <summary>
        /// 请求序列号
        /// </summary>
        [JsonIgnore]
        public string rid
        {
            // The response id is kept off the wire by JsonIgnore.
            get
            {
                return this.responseId;
            }

            set
            {
                this.responseId = value;
            }
        }

        /// <summary>
        /// Json.NET writes this enum as its number unless a string converter is configured.
        /// </summary>
        public HttpStatusCode c { get; set; }

        /// <summary>
        /// 消息详情
        /// </summary>
        public string msg
        {
            get { return this.codeMsg; }
            set { this.codeMsg = value; }
        }

        [JsonIgnore]
        private string[] _msgParam;
        /// <summary>
        /// msg的参数
        /// </summary>
        [JsonIgnore]
        public string[] MsgParam
        {
            // Message parameters are JsonIgnore, so they exist only in process and are lost across
            // serialization.
            get
            {
                return _msgParam;
            }
            set
            {
                _msgParam = value;
            }
        }



        /// <summary>
        /// 异常对象
        /// </summary>
        [JsonIgnore]
        public Exception Exception { get; set; }

        /// <summary>
        /// 成功
        /// </summary>
        public Boolean Success { get; set; }

        /// <summary>
        /// Flag is nullable and separate from Success. Null means it was never set.
        /// </summary>
        public Boolean? Flag { get; set; }

        /// <summary>
        /// 表格查询方法
        /// </summary>
        public SearchParameters s { get; set; }

        /// <summary>
        /// 是否成功 (the same value as Success; kept off the wire)
        /// </summary>
        [JsonIgnore]
        public bool flag
        {
            get { return this.Success; }
            set { this.Success = value; }
        }

        /// <summary>
        /// 返回数据 (the same value as v; kept off the wire)
        /// </summary>
        [JsonIgnore]
        public R data
        {
            get { return this.v; }
            set { this.v = value; }
        }

        public static Result<R> CreateSuccess(R data)
        {
            return new Result<R>() { flag = true, data = data };
        }

        public static Result<R> CreateFail(string msg, R data = default(R))
        {
            return new Result<R>() { flag = false, msg = msg, data = data };
        }

    }

    /// <summary>
    /// Holds exception details as plain strings, so they can travel in JSON where the Exception
    /// property is ignored.
    /// </summary>
    public class MsgException
    {
        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; set; }

        public string ExceptionMessage { get; set; }

        public string StackTrace { get; set; }
    }


}
