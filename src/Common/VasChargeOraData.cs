/*
 * Supplies the lookup data used to map value-added-service charge rows, keyed by VAS_CHARGE_ID.
 * Before handling a field, GenerateMappingData reads the distinct VAS_CHARGE_ID values from
 * OraData by reflection. A VAS_CHARGE_ID field adds vas_charge stubs carrying only the ID to
 * DefaultDatas. Any other field loads vas_charge or vas_charge_detail rows for those IDs into
 * Datas, keyed by table type.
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
	public class VasChargeOraData<T> : OraDataMapping<T>
	{
		private string[] vaschargeIDS;
		private bool isGenerateOraPrimaryData;

		#region 构造函数
		public VasChargeOraData(CrudRepositoryBase repo, Type t)
			: base(repo, t)
		{
		}
		#endregion

		#region 方法

		protected override string[] InitPrimaryKeys()
		{
			return new String[] { "VAS_CHARGE_ID" };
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
			if (new String[] { "VAS_CHARGE_ID" }.Contains(fieldInfo.Field.Name))
			{
				if (DefaultDatas == null)
				{
					DefaultDatas = new Dictionary<Type, IList>();
				}
				// One stub is built per distinct ID; a repeated table type makes Dictionary.Add
				// throw.
				DefaultDatas.Add(fieldInfo.Table, vaschargeIDS.Select(n => new vas_charge() { VAS_CHARGE_ID = n }).ToList());
				return;
			}

			if (Datas == null)
			{
				Datas = new Dictionary<Type, IList>();
			}

            IList fillData = null;
			if (fieldInfo.Table == typeof(vas_charge))
			{
				// Both queries filter on the same ID array, so header and detail rows cover the
				// same charges.
				fillData = Repo.GetByQuery<vas_charge>(n => vaschargeIDS.Contains(n.VAS_CHARGE_ID));
			}
			else if (fieldInfo.Table == typeof(vas_charge_detail))
			{
				fillData = Repo.GetByQuery<vas_charge_detail>(n => vaschargeIDS.Contains(n.VAS_CHARGE_ID));
			}
			else
			{
				// Only vas_charge and vas_charge_detail are handled; any other table raises a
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
			PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "VAS_CHARGE_ID");
			if (orderIdProp == null)
			{
				throw new ArgumentException(C.R("Common_000076"));
			}

			// Example: VAS_CHARGE_ID values V1, V2, V1 give [V1, V2].
			vaschargeIDS = OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n)))
				.Distinct()
				.ToArray();
		}
		#endregion
	}
}
