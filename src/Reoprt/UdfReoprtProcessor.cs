/*
 * Fetches a user-defined report from the cloud client and maps its JSON rows onto instances of a
 * type the caller chooses. GetWMSUdfReport adds the current warehouse to both the search
 * conditions and the parameter list, sends them with the report id, and hands the returned data
 * text to ParseUdfReport. Parsing matches each public property to a JSON field by its name, or by
 * a NamedMappingAttribute name, ignoring case.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.Cloud.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Reflection;
using SCM.WMS7.DTO.Attributes;

namespace SCM.WMS7.Service.Reoprt
{
    public class UdfReoprtProcessor
    {
        /// <summary>
        /// 前后端通讯基类
        /// </summary>
        private IWmsWorkContext context;
        public UdfReoprtProcessor(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// 获取自定义报表数据
        /// UdfReoprtProcessor.GetWMSUdfReport<SkuRankStaticsQueryResult>("10031", new List<UdfReportPara> { 
        ///     new UdfReportPara { Field="SKU_GID", Value=8067557112500736}
        /// }, this.GetAllConditionForQuery("Query"));
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="reportId">报表ID</param>
        /// <param name="paraList">传递参数</param>
        /// <param name="search">额外传递查询参数</param>
        /// <param name="isNotDefaultWh">是否不带默认wh参数</param>
        /// <returns></returns>
        public List<T> GetWMSUdfReport<T>(string reportId, List<UdfReportPara> paraList, SearchParameters search = null,bool isNotDefaultWh = false) where T : class, new()
        {
            // result.Data is passed on as text, so it must hold valid JSON for JToken.Parse.
            var result = SCMCloudClinet.GetInstance().GetUdfReoprt(reportId, BuildSearchParameter(search,isNotDefaultWh), BuildParaList(paraList));
            return ParseUdfReport<T>(result.Data.ToString());
        }


        private List<UdfReportPara> BuildParaList(List<UdfReportPara> paraList)
        {
            if (paraList == null)
            {
                paraList = new List<UdfReportPara>();
            }
            // DB_NAME, set to the warehouse gid, is appended to the caller's own list, not to a
            // copy.
            paraList.Add(new UdfReportPara { Field = "DB_NAME", Value = CommonMethod.GetWhGid(context) });
            return paraList;
        }

        private SearchParameters BuildSearchParameter(SearchParameters search,bool isNotDefaultWh)
        {
            if (search == null)
            {
                search = new SearchParameters();
            }
            // Unless isNotDefaultWh is true, the condition WH_GID equal to the current warehouse
            // gid is added to the caller's search object itself.
            if (!isNotDefaultWh)
            {
                search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "WH_GID", Value = CommonMethod.GetWhGid(context), Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal });
            }
            return search;
        }

        /// <summary>
        /// 解析报表数据，先简易处理[]结构，处理后的数据返回
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="strData"></param>
        /// <returns></returns>

        private List<T> ParseUdfReport<T>(string strData) where T : class, new()
        {
            var data = JToken.Parse(strData);
            var pros = typeof(T).GetProperties();
            // Enumerating the parsed token yields an array's elements, and only object elements
            // become rows. A top-level object enumerates its properties, none of which is a
            // JObject, so it gives an empty list.
            return
            data.Where(w => w is JObject).Select(s =>
            {
                var t = new T();
                SetProVal(s, pros, t);
                return t;
            }).ToList();

        }

        private static void SetProVal<T>(JToken s, PropertyInfo[] pros, T data) where T : class, new()
        {
            foreach (var item in pros)
            {
                //先判断是否是附加的，如果不是继续其他处理
                var mappingAttr = item.GetCustomAttribute<NamedMappingAttribute>(false);
                // A NamedMappingAttribute name, when present, replaces the property name as the
                // JSON key. Every public property gets a SetValue call, so a property whose field
                // is absent receives whatever GetVal returns for a missing field.
                item.SetValue(data, GetVal(s as JObject, mappingAttr?.MappingName ?? item.Name, item.PropertyType));
            }
        }

        private static object GetVal(JObject o, string field, Type t)
        {
            if (o.TryGetValue(field, StringComparison.OrdinalIgnoreCase, out JToken jt))
            {
                // Nullable property types are converted through their underlying type; a JSON
                // null yields null.
                if (jt.Type == JTokenType.Null)
                {
                    return null;
                }
                // e.g. an int? property with JSON 5 converts 5 to Int32. A value that cannot be
                // converted makes ChangeType throw.
                return Convert.ChangeType(jt.Value<object>(), Nullable.GetUnderlyingType(t) ?? t);
            }
            // A missing field gives null.
            return null;
        }
    }
}
