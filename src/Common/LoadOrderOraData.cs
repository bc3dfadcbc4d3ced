/*
 * Supplies the lookup data used to map load-order rows, keyed by LOAD_ID. The first
 * GenerateMappingData call reads the distinct LOAD_ID values from OraData by reflection and holds
 * them for the rest of the instance's life. A LOAD_ID field adds load_order stubs holding only the
 * ID to DefaultDatas. Any other field loads load_order or load_order_detail rows for those IDs
 * into Datas, keyed by table type.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
	public class LoadOrderOraData<T> : OraDataMapping<T>
	{
		private string[] loadOrderIDS;
		private bool isGenerateOraPrimaryData;

		#region 构造函数
		public LoadOrderOraData(CrudRepositoryBase repo, Type t)
			: base(repo, t)
		{
		}
		#endregion

		#region 方法

		protected override string[] InitPrimaryKeys()
		{
			return new String[] { "LOAD_ID" };
		}

		/// <summary>
		/// 根据字段信息生成映射数据
		/// </summary>
		/// <param name="fieldInfo"></param>
		protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
		{
			//只生成一次
			if (!isGenerateOraPrimaryData)
			{
				GenerateOraPrimaryData();
			}

			//添加系统默认数据
			if (new String[] { "LOAD_ID" }.Contains(fieldInfo.Field.Name))
			{
				if (DefaultDatas == null)
				{
					DefaultDatas = new Dictionary<Type, IList>();
				}
				// One stub per distinct ID; a second call for the same table type makes
				// Dictionary.Add throw.
				DefaultDatas.Add(fieldInfo.Table, loadOrderIDS.Select(n => new load_order() { LOAD_ID = n }).ToList());
				return;
			}

			if (Datas == null)
			{
				Datas = new Dictionary<Type, IList>();
			}

			IList fillData = null;
			if (fieldInfo.Table == typeof(load_order))
			{
				// The query runs against the ID array fixed on the first call, so later changes to
				// OraData are not seen.
				fillData = Repo.GetByQuery<load_order>(n => loadOrderIDS.Contains(n.LOAD_ID));
			}
			else if (fieldInfo.Table == typeof(load_order_detail))
			{
				fillData = Repo.GetByQuery<load_order_detail>(n => loadOrderIDS.Contains(n.LOAD_ID));
			}
			else
			{
				// Only load_order and load_order_detail are handled; any other table raises a
				// business error.
				throw new BusinessException(C.R("Common_000064"));
			}

			Datas.Add(fieldInfo.Table, fillData);
		}
		#endregion

		#region 私有方法

		/// <summary>
		/// 生成OraData的主键信息
		/// </summary>
		private void GenerateOraPrimaryData()
		{
			PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "LOAD_ID");
			if (orderIdProp == null)
			{
				throw new ArgumentException(C.R("Common_000079"));
			}

			// Example: LOAD_ID values L1, L1, L2 give [L1, L2], so each load order is fetched
			// once.
			loadOrderIDS = OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n)))
				.Distinct()
				.ToArray();
			isGenerateOraPrimaryData = true;
		}
		#endregion
	}
}
