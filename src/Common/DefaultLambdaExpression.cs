/*
 * Builds a Func<T, bool> predicate by AND-joining conditions onto one body expression over one
 * shared parameter. Conditions come from lambdas, property/value pairs, IN lists through
 * Enumerable.Contains, or substring matches through string.Contains. When there is no body yet, a
 * condition becomes the body; otherwise it is joined to the body with AndAlso. GetExpression wraps
 * the body with the parameter, and Reset clears the body so the builder can be reused. A bare
 * property access can also become the body, so that GetExpression<T2> returns a selector.
 */
using Quantum.FrameWorkCore.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
	public class DefaultLambdaExpression<T>
	{
		/// <summary>
		/// Every generated member access uses this parameter, and the body must reference this same
		/// instance, or compiling the final lambda fails on an unbound parameter.
		/// </summary>
		ParameterExpression parameter = null;
		Expression body = null;
		public DefaultLambdaExpression(Expression<Func<T, bool>> lambda)
		{
			parameter = lambda.Parameters.First();
			body = lambda.Body;
		}


		public DefaultLambdaExpression()
		{
			parameter = Expression.Parameter(typeof(T), "n");
		}

		/// <summary>
		/// 追加条件
		/// </summary>
		/// <param name="lambda"></param>
		public void Append(Expression<Func<T, bool>> lambda)
		{
			if (lambda == null) return;
			// A body that is not a binary node, such as a bare bool member or a method call, is
			// dropped without effect.
			BinaryExpression exp = lambda.Body as BinaryExpression;
			if (exp == null) return;
			// On an empty builder the lambda's body is stored unchanged, so its parameter has to
			// become the shared one.
			if (body == null) parameter = lambda.Parameters.First();
			// An AndAlso body is split and each side retried as a lambda over the same parameter.
			if (lambda.Body.NodeType == ExpressionType.AndAlso)
			{
				// Example: x => x.Qty > 5 && x.Code == "A" on an empty builder stores x.Qty > 5 as
				// the body, then rebuilds Code == "A" on x and joins it.
				Append(Expression.Lambda<Func<T, bool>>(exp.Left, lambda.Parameters));
				Append(Expression.Lambda<Func<T, bool>>(exp.Right, lambda.Parameters));
				return;
			}
			Append(exp);
		}


		/// <summary>
		/// An empty builder takes the node unchanged. Otherwise the left side must be a member
		/// access; its name is looked up again on the shared parameter and the right side is
		/// reused. A right side that itself uses the lambda's parameter would therefore not bind.
		/// </summary>
		public void Append(BinaryExpression exp)
		{
			if (body == null)
			{
				body = exp;
				return;
			}
			BinaryExpression u = null;

			switch (exp.NodeType)
			{
				case ExpressionType.Equal:
					u = Expression.Equal(Expression.PropertyOrField((Expression)parameter, (exp.Left as MemberExpression).Member.Name), exp.Right);
					break;
				case ExpressionType.GreaterThan:
					u = Expression.GreaterThan(Expression.PropertyOrField((Expression)parameter, (exp.Left as MemberExpression).Member.Name), exp.Right);
					break;
				case ExpressionType.GreaterThanOrEqual:
					u = Expression.GreaterThanOrEqual(Expression.PropertyOrField((Expression)parameter, (exp.Left as MemberExpression).Member.Name), exp.Right);
					break;
				case ExpressionType.LessThan:
					u = Expression.LessThan(Expression.PropertyOrField((Expression)parameter, (exp.Left as MemberExpression).Member.Name), exp.Right);
					break;
				case ExpressionType.LessThanOrEqual:
					u = Expression.LessThanOrEqual(Expression.PropertyOrField((Expression)parameter, (exp.Left as MemberExpression).Member.Name), exp.Right);
					break;
				case ExpressionType.NotEqual:
					u = Expression.NotEqual(Expression.PropertyOrField((Expression)parameter, (exp.Left as MemberExpression).Member.Name), exp.Right);
					break;
				default:
					u = Expression.Equal(Expression.PropertyOrField((Expression)parameter, (exp.Left as MemberExpression).Member.Name), exp.Right);
					break;
			}

			// New conditions go on the right, so the result nests as ((a AndAlso b) AndAlso c).
			body = Expression.AndAlso(body, u);
			return;
		}

		/// <summary>
		/// Takes effect only on an empty builder; once a condition exists, the member is ignored.
		/// GroupList uses it to make the body a key selector.
		/// </summary>
		public void Append(MemberExpression exp)
		{
			if (body == null)
			{
				body = exp;
				return;
			}
		}

		public void Contains<T2>(string propName, List<T2> val)
		{
			PropertyInfo prop = ReflectionTool.GetPropertyInfoFromCache(typeof(T), propName);
			Contains(prop, val.ToArray());
		}

		public void Contains<T2>(string propName, T2[] val)
		{
			PropertyInfo prop = ReflectionTool.GetPropertyInfoFromCache(typeof(T), propName);
			if (prop == null) return;
			Contains(prop, val);
		}

		public void Contains<T2>(PropertyInfo prop, List<T2> val)
		{
			Contains(prop, val.ToArray());
		}

		/// <summary>
		/// Adds Enumerable.Contains(val, n.Prop). Taking the first two-parameter Contains selects
		/// the overload without a comparer. The property must be passable as T2, so an int?
		/// property with an int[] makes Expression.Call throw. An empty array matches nothing.
		/// </summary>
		public void Contains<T2>(PropertyInfo prop, params T2[] val)
		{
			MemberExpression left = Expression.Property(parameter, prop);
			MethodInfo method = typeof(Enumerable).GetMethods().First(n => n.Name == "Contains" && n.GetParameters().Count() == 2)
				.MakeGenericMethod(new Type[] { typeof(T2) });

			Expression contains = Expression.Call(method, Expression.Constant(val), left);

			if (body == null)
			{
				body = contains;
				return;
			}
			body = Expression.AndAlso(body, contains);
		}

		/// <summary>
		/// 追加条件In
		/// </summary>
		/// <param name="prop"></param>
		/// <param name="val"></param>
		public void Contains(PropertyInfo prop, IList val)
		{
			MemberExpression left = Expression.Property(parameter, prop);
			// This overload closes Contains over the property type.
			MethodInfo method = typeof(Enumerable).GetMethods().First(n => n.Name == "Contains" && n.GetParameters().Count() == 2)
				.MakeGenericMethod(new Type[] { prop.PropertyType });
			Array values = Array.CreateInstance(prop.PropertyType, val.Count);
			val.CopyTo(values, 0);
			Expression contains = Expression.Call(method, Expression.Constant(values), left);

			if (body == null)
			{
				body = contains;
				return;
			}
			body = Expression.AndAlso(body, contains);
		}


		/// <summary>
		/// 追加条件like
		/// </summary>
		/// <param name="propName"></param>
		/// <param name="val"></param>
		public void Contains(string propName, string val)
		{
			PropertyInfo prop = ReflectionTool.GetPropertyInfoFromCache(typeof(T), propName);
			Contains(prop, val);
		}

		/// <summary>
		/// 追加条件like
		/// </summary>
		/// <param name="prop"></param>
		/// <param name="val"></param>
		public void Contains(PropertyInfo prop, string val)
		{
			MemberExpression left = Expression.Property(parameter, prop);
			MethodInfo method = typeof(string).GetMethods().FirstOrDefault(n => n.Name == "Contains" && n.GetParameters().Length == 1 && Utility.IsString(n.GetParameters()[0].ParameterType));
			Expression contains = Expression.Call(left, method, Expression.Constant(val));

			if (body == null)
			{
				body = contains;
				return;
			}
			body = Expression.AndAlso(body, contains);
		}


		/// <summary>
		/// 追加条件
		/// </summary>
		/// <param name="propName"></param>
		/// <param name="val"></param>
		public DefaultLambdaExpression<T> Append(string propName, object val)
		{
			PropertyInfo prop = ReflectionTool.GetPropertyInfoFromCache(typeof(T), propName);
			Append(prop, val);
			return this;
		}

		/// <summary>
		/// 追加条件
		/// </summary>
		/// <param name="prop"></param>
		/// <param name="val"></param>
		public void Append(PropertyInfo prop, object val)
		{
			BinaryExpression exp = GenerateBinary(prop, val);
			Append(exp);
		}

		/// <summary>
		/// 追加已存在条件的字段
		/// </summary>
		/// <param name="propName"></param>
		public void Append(string propName)
		{
			MemberExpression exp = GenerateProperty(propName);
			Append(exp);
		}

		/// <summary>
		/// 获取表达式
		/// </summary>
		/// <returns></returns>
		public Expression<Func<T, bool>> GetExpression()
		{
			if (body != null)
			{
				Expression<Func<T, bool>> lambda = Expression.Lambda(body, parameter) as Expression<Func<T, bool>>;
				return lambda;
			}
			else
			{
				return null;
			}
		}

		public Expression<Func<T, T2>> GetExpression<T2>()
		{
			if (body != null)
			{
				Expression<Func<T, T2>> lambda = Expression.Lambda(body, parameter) as Expression<Func<T, T2>>;
				return lambda;
			}
			else
			{
				return null;
			}
		}

		public bool HasExpression()
		{
			return body != null;
		}

		/// <summary>
		/// 将数据模型转化表达式
		/// </summary>
		/// <param name="data"></param>
		public void Build(T data)
		{
			Reset();
			PropertyInfo[] props = data.GetType().GetProperties();
			decimal number = 0;
			foreach (PropertyInfo prop in props)
			{
				var value = prop.GetValue(data);
				if (value == null) continue;
				if (prop.PropertyType.IsPrimitive || value is string || Utility.IsDecimal(prop.PropertyType) || Utility.IsDateTime(prop.PropertyType))
				{
					if (string.IsNullOrEmpty(value.ToString())) continue;
					if (decimal.TryParse(value.ToString(), out number) && number == 0)
						continue;
					BinaryExpression exp = GenerateBinary(prop, value);
					Append(exp);
				}
			}
		}

		/// <summary>
		/// Only the body is cleared; the parameter is kept.
		/// </summary>
		public void Reset()
		{
			body = null;
		}

		private BinaryExpression GenerateBinary(PropertyInfo prop, object val)
		{
			MemberExpression left = Expression.Property(parameter, prop);
			ConstantExpression right = Expression.Constant(val, prop.PropertyType);
			return Expression.Equal(left, right);
		}

		private MemberExpression GenerateProperty(string propName)
		{
			return Expression.Property(parameter, propName);
		}

	}

	public static class DefaultLambdaExpression
	{
		/// <summary>
		/// Compiles a fresh getter on each call; TResult must equal the property type exactly, or
		/// the as-cast yields null.
		/// </summary>
		public static Func<T, TResult> Property<T, TResult>(System.Reflection.PropertyInfo prop)
		{
			ParameterExpression parameter = Expression.Parameter(typeof(T), "n");
			MemberExpression left = Expression.Property(parameter, prop);
			return (Expression.Lambda(left, parameter) as Expression<Func<T, TResult>>).Compile();
		}
	}
}
