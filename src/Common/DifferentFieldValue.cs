/*
 * Records one changed field for a log entry and renders changes as text: each becomes
 * "#Field#[old->new];" and a list concatenates them in order, so FieldName Qty, OldValue 1,
 * NewValue 2 gives "#Qty#[1->2];".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common
{
	/// <summary>
	///写日志专用
	/// </summary>
	public class DifferentFieldValue
	{
		/// <summary>
		/// 字段对应的列名
		/// </summary>
		public string FieldName { get; set; }

		/// <summary>
		/// 上次的值
		/// </summary>
		public string OldValue { get; set; }

		/// <summary>
		/// 新值
		/// </summary>
		public string NewValue { get; set; }
	}

	/// <summary>
	/// 序列化使用
	/// </summary>
	public static class DifferentFieldValueExtension
	{

		/// <summary>
		/// A null old or new value prints as empty text, as in "#Qty#[-&gt;2];".
		/// </summary>
		public static string ConvertToString(this DifferentFieldValue differentFieldValue)
		{
			return string.Format("#{0}#[{1}->{2}];", differentFieldValue.FieldName, differentFieldValue.OldValue, differentFieldValue.NewValue);
		}

		/// <summary>
		/// An empty list gives an empty string; entries are separated only by their trailing
		/// semicolons.
		/// </summary>
		public static string ConvertToString(this List<DifferentFieldValue> differentFieldValues)
		{
			var sb = new StringBuilder();
			foreach (var differentFieldValue in differentFieldValues)
			{
				sb.Append(ConvertToString(differentFieldValue));
			}
			return sb.ToString();
		}

		public static string ConvertToString(this DifferentFieldValue differentFieldValue, bool isAddPlaceholder)
		{
			if (isAddPlaceholder)
			{
				return string.Format("#{0}#[{1}->{2}];", differentFieldValue.FieldName, differentFieldValue.OldValue, differentFieldValue.NewValue);
			}
			return ConvertToString(differentFieldValue);
		}
	}
}
