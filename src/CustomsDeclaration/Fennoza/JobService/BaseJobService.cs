/*
 * Lets a subclass define a job with a typed request. The caller turns any object into the request
 * with SetRequest, then calls Execute. Execute checks every [Required] property, runs the
 * subclass's Handle between ProhibitCommit and ResetCommit on the unit of work taken from the work
 * context, and then commits once. BuildSearchParameters turns the field-to-value map that a
 * subclass returns from BuildSearch into paged Contains conditions on an entity type's properties.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.CustomsDeclaration.Fennoza.JobService
{
    public abstract class BaseJobService<TParam> 
    {


        protected IWmsWorkContext unity { get; set; }

        /// <summary>
        /// 请求
        /// </summary>
        protected TParam request;

        protected UnitOfWorkWrap<scmwmsContext> unitOfWorkWarp;

        protected CrudRepository repo;

        /// <summary>Takes the work context and the unit of work and repository its jobs use (nothing set them).</summary>
        protected BaseJobService(IWmsWorkContext unity)
        {
            this.unity = unity;
            unitOfWorkWarp = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            repo = unity.Resolve<CrudRepository>();
        }

        /// <summary>
        /// Converts any object into TParam by writing it to JSON and reading it back, so properties
        /// are matched by name and an anonymous object with the same property names works. A null
        /// param gives a null request, and ValidateParameter calls request.GetType(), so a non-null
        /// request must be set here before Execute.
        /// </summary>
        public void SetRequest(object param)
        {
            var txt = JsonConvert.SerializeObject(param);
            var result = JsonConvert.DeserializeObject(txt, typeof(TParam));
            this.request = (TParam)result;
        }

        public virtual void Execute()
        {
            // Validation comes first, so a request with a missing field throws before
            // ProhibitCommit is reached.
            this.ValidateParameter();
            // There is no try/finally around these steps: if Handle throws, both ResetCommit and
            // Commit are skipped and the exception propagates.
            unitOfWorkWarp.ProhibitCommit();
            this.Handle();
            unitOfWorkWarp.ResetCommit();
            unitOfWorkWarp.Commit();
        }


        /// <summary>
        /// A [Required] property counts as missing when its value is null or its ToString() is
        /// empty, so a whitespace string or a value-type default such as 0 passes. Every missing
        /// property is logged, using its [Description] text when it has one, and only then is a
        /// single BusinessException thrown, so one run reports all missing fields.
        /// </summary>
        protected virtual void ValidateParameter()
        {
            bool findIllegal = false;
            request.GetType().GetProperties().Where(p => p.GetCustomAttributes<RequiredAttribute>().Any()).ToList().ForEach(p =>
            {
                var value = p.GetValue(request);
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    findIllegal = true;
                    var name = p.Name;
                    var des = p.GetCustomAttribute<DescriptionAttribute>();
                    if (des != null)
                    {
                        name = des.Description;
                    }
                    this.AddErrorLog($"{name}为空此次不执行!");
                }
            });

            if (findIllegal)
            {
                throw new BusinessException("验证参数信息失败");
            }
        }


        /// <summary>
        /// Splits on commas and drops empty entries without trimming: "a,,b" gives [a, b] and "a,
        /// b" gives [a, " b"]. Null or whitespace gives an empty list.
        /// </summary>
        protected List<string> SplitStringToList(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return new List<string>();
            }
            return str.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
        }


        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="message"></param>
        protected void AddLog(string message)
        {
            LogEx.LogInfo(message);
        }
        protected void AddErrorLog(string message)
        {
            LogEx.LogError(message);
        }
        /// <summary>
        /// An IList is copied into a List&lt;object&gt; of its items before it is serialized; any
        /// other object, null included, is serialized as it is.
        /// </summary>
        protected virtual void AddJsonLog(object obj)
        {
            object logValue = null;
            if (obj is System.Collections.IList list)
            {
                logValue = new List<object>(list.Cast<object>());
            }
            else
            {
                logValue = obj;
            }


            AddLog(JsonConvert.SerializeObject(logValue));

        }

        protected abstract void Handle();

        /// <summary>
        /// Hook for BuildSearchParameters. Keys are property names of the searched entity and
        /// values are comma-separated filters; the base returns none, which gives a search with no
        /// conditions.
        /// </summary>
        protected virtual Dictionary<string, object> BuildSearch()
        {
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Defaults to page 1 with up to 9999 rows, and the sort field is set only when one is
        /// given. A BuildSearch entry is used only if its key names a property of T and its value
        /// is non-empty. For a string property, "A,B" becomes a Contains condition on [A, B]; for
        /// decimal or decimal?, each part goes through CommonMethod.ConvertString2Decimal. Entries
        /// for properties of any other type are skipped without notice.
        /// </summary>
        protected SearchParameters BuildSearchParameters<T>(int pageIndex = 1, int pageSize = 9999, string sortField = "") where T : class
        {
            var result = new SearchParameters()
            {

            };
            result.PageInfo.PageSize = pageSize;
            result.PageInfo.CurrentPage = pageIndex;
            if (!string.IsNullOrEmpty(sortField))
            {
                result.PageInfo.SortField = sortField;
            }
            var dtoProperties = BuildSearch();
            foreach (var item in dtoProperties)
            {
                var propertyInfo = ReflectionTool.GetPropertyInfoFromCache(typeof(T), item.Key);
                if (propertyInfo == null || item.Value == null || string.IsNullOrEmpty(item.Value.ToString()))
                {
                    continue;
                }
                if (propertyInfo.PropertyType == typeof(string))
                {
                    result.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = item.Key,
                        Method = QueryMethod.Contains,
                        Value = item.Value.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    });
                }
                if (propertyInfo.PropertyType == typeof(decimal) || propertyInfo.PropertyType == typeof(decimal?))
                {
                    result.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = item.Key,
                        Method = QueryMethod.Contains,
                        Value = item.Value.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => CommonMethod.ConvertString2Decimal(x)).ToArray()
                    });
                }
            }
            LogEx.LogInfo("查询条件:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(result, false));
            return result;
        }
    }
}
