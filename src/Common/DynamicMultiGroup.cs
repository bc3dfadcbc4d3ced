/*
 * Rolls rows of T up into one R per distinct combination of group-field values. GroupTo recurses
 * level by level, keeping each level's current key in a dictionary shared down the recursion. At
 * the last level it creates an R and fills its key properties from that dictionary. It copies
 * first-row fields, sums the sum fields, joins distinct text values, then adds the R to the
 * instance's result list. Properties are matched by name through the reflection cache, and names
 * missing on R are skipped.
 */
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Service.Common.Processor;
using BillingPriceMethodGroup = SCM.WMS7.Service.Common.Processor.BillingPriceMethodGroup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
	/// <summary>
	/// 动态多重分组统计
	/// 维护：指定分组字段根据GroupFieldInfo获取GroupingWrapper
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class DynamicMultiGroup<T, R> where R : class, new()
	{
		/// <summary>
		/// Field names the T property grouped on; Name names the R property and dictionary entry
		/// that receive the key.
		/// </summary>
		public class GroupFieldInfo
		{
			public string Field { get; set; }
			public string Name { get; set; }
			public string Format { get; set; }
		}
		/// <summary>
		/// Holds the current GroupTo result and is replaced on each call, so concurrent calls on
		/// one instance share it.
		/// </summary>
		List<R> sums;
		protected readonly Type typeT;
		protected readonly Type typeR;
		private List<GroupFieldInfo> groupFields;
		/// <summary>
		/// Must not be null; firstFields and joinFields are null-checked, this list is not.
		/// </summary>
		private List<string> sumFields;
		private List<string> firstFields;
		private List<string> joinFields;

		/// <summary>
		/// 初始化分组统计
		/// </summary>
		/// <param name="groupFields">分组的字段</param>
		public DynamicMultiGroup(List<string> groupFields, List<string> firstFields, List<string> sumFields, List<string> joinFields)
			: this(groupFields.Select(n => new GroupFieldInfo() { Field = n, Name = n }).ToList(),
				  firstFields, sumFields, joinFields)
		{
		}

		/// <summary>
		/// 初始化分组统计, without joined fields
		/// </summary>
		public DynamicMultiGroup(List<string> groupFields, List<string> firstFields, List<string> sumFields)
			: this(groupFields, firstFields, sumFields, new List<string>())
		{
		}

		public DynamicMultiGroup(List<GroupFieldInfo> groupFields, List<string> firstFields, List<string> sumFields, List<string> joinFields)
		{
			this.groupFields = groupFields;
			this.sumFields = sumFields;
			this.firstFields = firstFields;
			this.joinFields = joinFields;

			typeT = typeof(T);
			typeR = typeof(R);
		}

		/// <summary>
		/// 多级分组统计
		/// </summary>
		/// <param name="list"></param>
		/// <returns></returns>
		public List<R> GroupTo(List<T> list)
		{
			sums = new List<R>();
			CalcGroup(list, new Dictionary<string, string>(), 0);
			return sums;
		}

		/// <summary>
		///  多级分组统计 返回字典结果集
		/// </summary>
		/// <param name="list"></param>
		/// <returns></returns>
		public Dictionary<string, R> GroupToDictionary(List<T> list)
		{
			// Each R is keyed by its group values joined with "|"; ToDictionary throws on a
			// repeated key.
			var data = GroupTo(list);
			return data.ToDictionary(x => GenerateKey(x), x => x);
		}

		/// <summary>
		/// 生产字典Key
		/// <para>注：列表中分组的Key(对应R)的值用|隔开</para>
		/// </summary>
		/// <typeparam name="T0"></typeparam>
		/// <param name="item"></param>
		/// <returns></returns>
		private string GenerateKey<T0>(T0 item)
		{
			// R needs a property for every group Name, or GetProperty returns null; null values
			// print as "null", so Owner "A" with no date gives "A|null".
			return string.Join("|", groupFields.Select(n =>
				 typeR.GetProperty(n.Name).GetValue(item) ?? "null"
				).ToArray());
		}

		private void CalcGroup(List<T> list, Dictionary<string, string> keys, int level)
		{
			if (level < groupFields.Count)
			{
				var last = groupFields[level];
				IEnumerable<IGrouping<string, T>> groups = GroupList(list, last.Field, last.Name);
				// Any exception while grouping, including from deeper levels, is passed on to
				// the caller.
				try
				{
					foreach (IGrouping<string, T> group in groups)
					{
						// One dictionary serves all branches; each level overwrites its entry per
						// group, so at a leaf every entry holds the current path's key.
						if (!keys.ContainsKey(last.Name)) keys.Add(last.Name, null);
						keys[last.Name] = group.Key;
						CalcGroup(group.ToList(), keys, level + 1);
					}
				}
				catch (Exception)
				{
					throw;
				}
			}
			else
			{
				var summary = new R();
				foreach (var key in keys.Keys)
				{
					PropertyInfo prop = ReflectionTool.GetPropertyInfoFromCache(typeR, key);
					if (prop != null)
					{
						// Date keys arrive as text; text that fails to parse, including the ""
						// used for null dates, is stored as null. Other key properties receive the
						// string unchanged, so they must be string-typed.
						if (Utility.IsDateTime(prop.PropertyType))
						{
							DateTime tempTime;
							DateTime.TryParse(keys[key], out tempTime);
							if (tempTime == DateTime.MinValue)
								prop.SetValue(summary, null);
							else
								prop.SetValue(summary, tempTime);
						}
						else
							prop.SetValue(summary, keys[key]);
					}
				}

				if (firstFields != null)
				{
					// Grouping never yields an empty group, so only a call with no group fields
					// and an empty list has no row here.
					T tempData = list[0];
					foreach (var sumField in firstFields)
					{
						PropertyInfo tempProp = ReflectionTool.GetPropertyInfoFromCache(typeT, sumField);
						PropertyInfo prop = ReflectionTool.GetPropertyInfoFromCache(typeR, sumField);
						if (prop != null && tempProp != null)
						{
							prop.SetValue(summary, tempProp.GetValue(tempData));
						}
					}
				}

				// Sums are decimal; string properties get the decimal's text, and other types must
				// accept a decimal.
				foreach (string sumField in sumFields)
				{
					PropertyInfo prop = ReflectionTool.GetPropertyInfoFromCache(typeR, sumField);
					if (prop != null)
					{
						if (prop.PropertyType == typeof(string))
						{
							prop.SetValue(summary, GetQtyValue(list, sumField).ToString());
						}
						else
						{
							prop.SetValue(summary, GetQtyValue(list, sumField));
						}
					}
				}


				if (joinFields != null)
				{
					foreach (var joinField in joinFields)
					{
						PropertyInfo prop = ReflectionTool.GetPropertyInfoFromCache(typeR, joinField);
						if (prop != null)
						{
							prop.SetValue(summary, GetJoinValue(list, joinField));
						}
					}
				}

				sums.Add(summary);
			}
		}

		/// <summary>
		/// 按指定字段分组
		/// </summary>
		/// <param name="list"></param>
		/// <param name="gField"></param>
		/// <param name="gFieldName"></param>
		protected IEnumerable<IGrouping<string, T>> GroupList(List<T> list, string gField, string gFieldName, string timeFormat = null)
		{
			// The key selector is a property-access body built on a throwaway builder and
			// compiled. Only string and date properties are allowed; any other type throws a
			// BusinessException with a localized message.
			DefaultLambdaExpression<T> param = new DefaultLambdaExpression<T>();
			var tProp = ReflectionTool.GetPropertyInfoFromCache(typeT, gField);

			if (tProp == null)
			{
				throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R(gFieldName) + Quantum.FrameWorkCore.WebUI.C.R("Common_000082"));
			}
			if (!Utility.IsString(tProp.PropertyType) && !Utility.IsDateTime(tProp.PropertyType))
			{
				throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R(gFieldName) + Quantum.FrameWorkCore.WebUI.C.R("Common_000083"));
			}
			param.Append(tProp.Name);
			if (Utility.IsString(tProp.PropertyType))
			{
				return list.GroupBy(param.GetExpression<string>().Compile());
			}

			// IsGenericType separates DateTime? from DateTime. Grouping uses the full value and
			// formatting happens afterwards, so times that format alike remain separate groups
			// with equal keys. Null dates group under "". CalcGroup passes no format, so keys use
			// the default DateTime text.
			return tProp.PropertyType.IsGenericType
				? list.GroupBy(param.GetExpression<DateTime?>().Compile()).Select(n => new BillingPriceMethodGroup.GroupingWrapper<string, T>(n.Key.HasValue ? string.Format("{0}", n.Key.Value.ToString(timeFormat)) : "", n.ToList()))
				: list.GroupBy(param.GetExpression<DateTime>().Compile()).Select(n => new BillingPriceMethodGroup.GroupingWrapper<string, T>(n.Key.ToString(timeFormat), n.ToList()));
		}

		/// <summary>
		/// 统计对应字段合计
		/// </summary>
		/// <param name="list"></param>
		/// <param name="sumField"></param>
		/// <returns></returns>
		private decimal GetQtyValue(List<T> list, string sumField)
		{
			return CommonMethod.GetSumValue(list, sumField, null);
		}

		/// <summary>
		/// 查找对应字段拼接成字符串(去除重复) 
		/// 注：非string类型的属性直接返回null
		/// </summary>
		/// <param name="list"></param>
		/// <param name="joinField">目标属性</param>
		/// <returns></returns>
		private string GetJoinValue(List<T> list, string joinField)
		{
			PropertyInfo prop = ReflectionTool.GetPropertyInfoFromCache(typeT, joinField);
			// Distinct non-empty texts are joined with commas, so "A", "", "B", "A" give "A,B".
			if (prop == null || !Utility.IsString(prop.PropertyType)) return null;
			List<String> joinDatas = new List<string>();
			foreach (var i in list)
			{
				string val = Convert.ToString(prop.GetValue(i));
				if (!string.IsNullOrEmpty(val))
				{
					joinDatas.Add(val);
				}
			}
			joinDatas = joinDatas.Distinct().ToList();
			return string.Join(",", joinDatas);
		}
	}
}
