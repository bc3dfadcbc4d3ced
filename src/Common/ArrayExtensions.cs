/*
 * Adds helpers over string arrays and in-memory collections. Concat joins two string arrays into a
 * new one. Where and OrderBy wrap a collection as a queryable so that System.Linq.Dynamic.Core can
 * parse a text predicate or ordering at run time, with args referenced from that text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// EntityFrameworkCore 数组相关扩展
    /// </summary>
    public static class ArrayExtensions
    {
        /// <summary>
        /// Returns the first array instance itself when nothing is appended. Otherwise it allocates
        /// a new array: for example, ["a","b"] with "c" gives a length-3 array with "c" at index 2.
        /// </summary>
        public static string[] Concat(this string[] array, params string[] otherArray)
        {
            if (otherArray.Length==0)
            {
                return array;
            }
            // array.Length is first read here, so a null first array throws only when something is
            // being appended.
            string[] newArray = new string[array.Length + otherArray.Length];
            array.CopyTo(newArray, 0);
            otherArray.CopyTo(newArray, array.Length);
            return newArray;
        }

        /// <summary>
        /// 扩展 <typeparamref name="TSource"/> 集合的数据查询接口。
        /// </summary>
        /// <typeparam name="TSource">集合元素类型。</typeparam>
        /// <param name="source">数据源</param>
        /// <param name="predicate">条件句</param>
        /// <param name="args">参数</param>
        /// <returns>返回符合条件的数据源。</returns>
        public static IEnumerable<TSource> Where<TSource>(this ICollection<TSource> source, string predicate, params object[] args)
            => source.AsQueryable().Where(predicate, args);

        /// <summary>
        /// 扩展 <typeparamref name="TSource"/> 集合的数据排序接口。
        /// </summary>
        /// <typeparam name="TSource">集合元素类型。</typeparam>
        /// <param name="source">数据源</param>
        /// <param name="predicate">条件句</param>
        /// <param name="args">参数</param>
        /// <returns>返回符合条件的数据源。</returns>
        public static IEnumerable<TSource> OrderBy<TSource>(this ICollection<TSource> source, string predicate, params object[] args)
    => source.AsQueryable().OrderBy(predicate, args);
    }
}
