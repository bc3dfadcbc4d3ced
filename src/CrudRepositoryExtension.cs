/*
 * Adds grouping, copying and reloading helpers to CrudRepository<T>; Copy and Reload reach the
 * repository's private DbContext by reflection. Neither Copy nor Reload saves anything, so a copy
 * marked Added is inserted only when the context is later saved.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using AutoMapper;
using WmsAutoMapper;
using Dapper;
using System.Dynamic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service
{
    public static class CrudRepositoryExtension
    {

        /// <summary>
        /// 单次Groupby查询
        /// </summary>
        /// <param name="cr"></param>
        /// <param name="exp"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static Dictionary<string, List<T>> GetGroupByQuery<T>(this CrudRepository<T> cr, Expression<Func<T, bool>> exp, string key) where T : class, new()
        {
            // key must name a public string property of T exactly as declared. Rows whose key
            // value is null make ToDictionary throw, because dictionary keys cannot be null.
            return cr.GetByQuery(exp).GroupBy(DefaultLambdaExpression.Property<T, string>(typeof(T).GetProperty(key))).ToDictionary(n => n.Key, n => n.ToList());
        }

        /// <summary>
        /// 将DB对应数据复制到另外一个EntityFramework
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TDTO"></typeparam>
        /// <param name="cr"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public static T Copy<T, TDTO>(this CrudRepository<T> cr, T t) where T : class, new()
        {
            DbContext context = GetContent(cr);
            T newObj = new T();
            // The round trip through TDTO means only members carried by both mappings reach
            // newObj. t itself is left as it was in the context.
            TDTO dto = t.Map<T, TDTO>();
            dto.Map<TDTO, T>(newObj);
            context.Entry<T>(newObj).State = EntityState.Added;
            return newObj;
        }

        /// <summary>
        /// 直接从DB中加载对象。无缓存。
        /// </summary>
        /// <param name="cr"></param>
        /// <param name="t"></param>
        public static void Reload<T>(this CrudRepository<T> cr, T t) where T : class, new()
        {
            var context = GetContent(cr);
            context.Entry<T>(t).Reload();
        }

        static DbContext GetContent<T>(CrudRepository<T> cr) where T : class, new()
        {
            // Same reflection lookup as in CrudRepositoryBaseExtension, but on the closed generic
            // type CrudRepository<T>.
            return typeof(CrudRepository<T>).GetField("Context", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cr) as DbContext;
        }
    }
}
