/*
 * Base class for builders of device task requests. It holds the work context, the task ids, the
 * shared task-data cache and the template parser. Init must be called before Build, because it
 * stores TaskIds and registers them with the cache that Build implementations read. ParameterParse
 * fills a request template from common values: the login user, the warehouse, the given order and
 * the current task details, both as one object and as a list for foreach blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.WES;
using SCM.WMS7.Service.WES.LpnReturnLoc;

namespace SCM.WMS7.Service.WES
{
    public partial interface IBuildDeviceTaskRequestBase
    {
        /// <summary>
        /// 交互指令请求报文公共参数化
        /// </summary>
        /// <param name="requestParameter">交互指令配置的参数报文</param>
        /// <param name="order">发送任务的单据</param>
        /// <typeparam name="Source">单据类型</typeparam>
        /// <returns>参数化后的请求报文</returns>
        string ParameterParse<Source>(string requestParameter, Source order);
    }

    /// <summary>
    /// T is whatever Build produces; the DEC builder, for example, returns a list of
    /// TaskGroupEquiment.
    /// </summary>
    public abstract class BuildDeviceTaskRequestAbstractService<T> : IBuildDeviceTaskRequestBase
    {
        public abstract T Build();

        protected Quantum.Framework.IWmsWorkContext Unity;
        protected List<string> TaskIds;
        protected CacheDeviceInteractiveTaskData relatedData;
        protected ParseTemplateData parseTemplateData;

        public BuildDeviceTaskRequestAbstractService(IWmsWorkContext unity, CacheDeviceInteractiveTaskData relatedData,
            ParseTemplateData parseTemplateData)
        {
            this.relatedData = relatedData;
            Unity = unity;
            this.parseTemplateData = parseTemplateData;
        }

        /// <summary>
        /// The same list is kept in TaskIds and registered with relatedData, so Build can fetch
        /// exactly these tasks from the cache.
        /// </summary>
        public void Init(List<string> taskIds)
        {
            TaskIds = taskIds;
            relatedData.Register(taskIds);
        }

        /// <summary>
        /// 参数化公共方法
        /// </summary>
        /// <param name="requestParameter">请求报文</param>
        /// <param name="order">发送任务的单据</param>
        /// <typeparam name="Source">单据类型</typeparam>
        /// <returns></returns>
        public virtual string ParameterParse<Source>(string requestParameter, Source order)
        {
            // A null or empty template returns an empty string, and the parser is never touched.
            if (string.IsNullOrEmpty(requestParameter))
            {
                return string.Empty;
            }

            // The parser instance is shared across calls, so it is reset first and each call
            // starts with only this order's registrations.
            parseTemplateData.Reset();
            // These values are wrapped in Lazy, so the user, warehouse and order are fetched only
            // if the parser reads them.
            parseTemplateData.RegisterParseData("LoginUser", new Lazy<object>(() => UserContext.GetLoginUser()));
            parseTemplateData.RegisterParseData("Warehouse", new Lazy<object>(() => CommonMethod.GetWh(Unity)));
            parseTemplateData.RegisterParseData("Order", new Lazy<object>(() => order));
            // "Details" is registered twice: once as a single object, the first detail or null
            // when there are none, and once below as the full list for foreach parsing. The Lazy
            // one reads relatedData when it is evaluated, while the foreach list is read at once.
            parseTemplateData.RegisterParseData("Details",
                new Lazy<object>(() => relatedData.GetDetails().FirstOrDefault()));
            parseTemplateData.RegisterForeachParseData("Details", relatedData.GetDetails());
            var request = parseTemplateData.Parse(requestParameter);
            return request;
        }
    }
}
