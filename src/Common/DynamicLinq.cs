/*
 * Groups a sequence by property or field names given at run time. DynamicGroupBy compiles one
 * object-returning getter per name. It then groups by the first getter, regroups each group by the
 * rest, and flattens the result to the innermost groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common
{
	/// <summary>
	/// 动态Linq
	/// </summary>
	public static class DynamicLinq
	{
		/// <summary>
		/// 动态多重GroupBy
		/// </summary>
		/// <param name="source"></param>
		/// <param name="fieldNames">分组字段</param>
		/// <returns></returns>
		public static IEnumerable<IEnumerable<T>> DynamicGroupBy<T>(this IEnumerable<T> source, List<string> fieldNames)
		{
			// Names are resolved eagerly here, so an unknown name throws before any grouping.
			var lambdaColumns = fieldNames.Select(x => DynamicLambda<T, object>(x)).ToArray();
			Func<IEnumerable<T>, Func<T, object>[], IEnumerable<IEnumerable<T>>> inner = null;
			inner = (d, ss) =>
			{
				if (ss == null || ss.Length == 0)
				{
					// No fields gives the whole source as one group; fields A, B over rows
					// (a1,b1), (a1,b2), (a2,b1) give three groups.
					return new[] { d };
				}
				else
				{
					var column = ss.First();
					return d.GroupBy(column).Select(g => inner(g.Select(x => x), ss.Skip(1).ToArray())).SelectMany(x => x);
				}
			};
			return inner(source, lambdaColumns);
		}

		/// <summary>
		/// 动态Linq查询标量结果:select new TResult(fieldName);
		/// </summary>
		/// <typeparam name="TSource"></typeparam>
		/// <typeparam name="TResult"></typeparam>
		/// <returns></returns>
		public static Func<TSource, TResult> DynamicLambda<TSource, TResult>(this string fieldName)
		{
			var param_Data_Expression = Expression.Parameter(typeof(TSource), "data");
			var orderbyBody_Expression = Expression.PropertyOrField(param_Data_Expression, fieldName);
			// Convert boxes value-typed members when TResult is object.
			return Expression.Lambda<Func<TSource, TResult>>(Expression.Convert(orderbyBody_Expression, typeof(TResult)), param_Data_Expression).Compile();
		}
	}
}
