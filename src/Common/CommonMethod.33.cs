/*
 * Declares the business-log callback signatures and a few shared helpers for the service layer: a
 * comparer that orders strings by the number formed from their digits, a set-backed collection, a
 * filter-condition model, and static helpers that fetch attachment lists through the base-info
 * service proxy. The attachment helpers either build a single-condition search or forward the
 * caller's own search parameters to the same proxy call.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Edit;
using SCM.Configration.DTO.Query;
using SCM.Configration.DTO.QueryModel;
using SCM.Configration.DTO.Response;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.TMS7.IService.Proxy;
using SCM.Contract.WebApi;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.Service.Configration.Tools;
using SCM.TMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.MiddlewareModel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.BaseInfo;
using SCM.WMS7.DTO.Query.MiddlewareModel;
using SCM.WMS7.DTO.Query.SysSet;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// 业务日志委托
        /// </summary>
        public delegate void BusinessLogDelegate(Dictionary<string, List<string>> dicLogBusinessList, DTO_LOGIN_USER_INFO loginUser, string userssid);

        /// <summary>
        /// 业务日志委托（带日志ID）
        /// </summary>
        public delegate void BusinessLogDelegate2(string logid, Dictionary<int, List<string>> dicLogBusinessList, DTO_LOGIN_USER_INFO loginUser, string userssid);
    }

    /// <summary>
    /// 自定义类
    /// </summary>
    public class UdfStringComparer : IComparer<string>
    {
        /// <summary>
        /// Orders strings by the digits they contain, ignoring all other characters and leading
        /// zeros. For example, "A12" vs "B9" compares "12" with "9", so x sorts after y, while
        /// "007" and "x7" both reduce to "7" and compare equal, as do any two strings without
        /// digits.
        /// </summary>
        public int Compare(string x, string y)
        {
            // 提取字符串中的数字部分进行比较
            string xDigits = ExtractDigits(x).TrimStart('0');
            string yDigits = ExtractDigits(y).TrimStart('0');

            // With leading zeros removed, a longer digit run is always the larger number, so
            // length decides first and an ordinal compare settles equal lengths; no numeric
            // parsing happens, so very long digit runs cannot overflow.
            int lengthCompare = xDigits.Length.CompareTo(yDigits.Length);
            return lengthCompare != 0 ? lengthCompare : string.CompareOrdinal(xDigits, yDigits);
        }

        private static string ExtractDigits(string input)
        {
            var digits = new System.Text.StringBuilder();
            foreach (char c in input)
            {
                // Only ASCII '0' to '9' count as digits here.
                if (c >= '0' && c <= '9')
                {
                    digits.Append(c);
                }
            }
            return digits.ToString();
        }
    }

    /// <summary>
    /// 组合模式
    /// </summary>
    public class CompositePattern<T> : ICompositePattern<T> where T : class
    {

        /// <summary>
        /// A HashSet, so adding an item already present under T's equality is silently ignored and
        /// enumeration order is not guaranteed.
        /// </summary>
        private HashSet<T> composites;

        public CompositePattern()
        {
            composites = new HashSet<T>();
        }

        public void Add(T composite)
        {
            composites.Add(composite);
        }


        /// <summary>
        /// Returns the set itself rather than a snapshot, so later Add calls are visible through an
        /// enumerable obtained earlier.
        /// </summary>
        public IEnumerable<T> Get()
        {
            return composites;
        }
    }

    public class ConditionSetting
    {
        public int SortId { get; set; }//顺序
        public string Logic { get; set; }//逻辑过滤，and 、or
        public string Group { get; set; }//分组过滤
        public string Table { get; set; }//表
        public string Field { get; set; }//列
        public string Op { get; set; }//过滤条件：=、like、!=、>、<字符串
        public string Val { get; set; }//值
    }

    public static class CommonProxyLogic
    {

        #region 获取生成信箱的验证图片
        /// <summary>
        /// 获取生成信箱的验证图片
        /// </summary>
        public static List<AttachmentQueryDTO> GetLogoAttachment(string logoName)
        {
            // Requests only the first page, with a page size of 999.
            SearchParameters searchParameters = new SearchParameters()
            {
                PageInfo = new PageInfo()
                {
                    PageSize = 999,
                    CurrentPage = 1
                }
            };
            // Matches attachments whose RELATED_KEY equals the given logo name exactly.
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "RELATED_KEY",
                Method = QueryMethod.EQ,
                Value = logoName
            });
            return BaseInfoServiceProxy.GetInstance().GetQueryAttachmentList(searchParameters);

        }
        #endregion

        #region 根据条件项获取附件信息

        /// <summary>
        /// Passes the caller's search parameters through unchanged, so paging and conditions are
        /// entirely up to the caller.
        /// </summary>
        public static List<AttachmentQueryDTO> GetAttachments(SearchParameters searchParameters)
        {
            return BaseInfoServiceProxy.GetInstance().GetQueryAttachmentList(searchParameters);
        }
        #endregion
    }
}
