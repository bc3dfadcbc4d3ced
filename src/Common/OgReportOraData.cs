/*
 * Supplies the lookup data used to map outgoing-report rows, keyed by OUTGOING_ID, taking them
 * from OraData itself instead of querying the repository. The first GenerateMappingData call
 * gathers the distinct OUTGOING_ID values by reflection. An OUTGOING_ID field adds og_report stubs
 * to DefaultDatas. An og_report field reuses the OraData list as it is. An og_report_detail field
 * flattens the Details of every report into one list.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
	public class OgReportOraData<T> : OraDataMapping<T>
	{
		private string[] ogReportIDS;
		private bool isGenerateOraPrimaryData;

		#region 构造函数

		public OgReportOraData(CrudRepositoryBase repo, Type t)
			: base(repo, t)
		{
		}
		#endregion

		#region 方法

		protected override string[] InitPrimaryKeys()
		{
			return new String[] { "OUTGOING_ID" };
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
			if (new String[] { "OUTGOING_ID" }.Contains(fieldInfo.Field.Name))
			{
				if (DefaultDatas == null)
				{
					DefaultDatas = new Dictionary<Type, IList>();
				}

				// One stub is built per distinct ID; a repeated table type makes Dictionary.Add
				// throw.
				DefaultDatas.Add(fieldInfo.Table, ogReportIDS.Select(n => new og_report() { OUTGOING_ID = n }).ToList());
				return;
			}

			if (Datas == null)
			{
				Datas = new Dictionary<Type, IList>();
			}

			IList fillData = null;
			if (fieldInfo.Table == typeof(og_report))
			{
				// The header rows are the OraData list itself, with no database query, so Datas
				// refers to the same objects the caller supplied.
				fillData = OraData;
			}
			else if (fieldInfo.Table == typeof(og_report_detail))
			{
				var ogReportDetails = new List<OgReportDetailEditDTO>();
				// This requires OraData to be a List<OgReportEditDTO>, because otherwise the
				// as-cast gives null, which foreach cannot enumerate. Example: two reports with 3
				// and 2 details give one list of 5 detail DTOs, and duplicates are kept.
				foreach (var ogReport in (object)OraData as List<OgReportEditDTO>)
				{
					ogReportDetails.AddRange(ogReport.Details);
				}
				fillData = ogReportDetails;
			}
			else
			{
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
			PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "OUTGOING_ID");
			if (orderIdProp == null)
			{
				throw new ArgumentException(C.R("Common_000080"));
			}

			// The ID array feeds only the default stubs, since both data branches read OraData
			// directly.
			ogReportIDS = OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n)))
				.Distinct()
				.ToArray();
			isGenerateOraPrimaryData = true;
		}
		#endregion
	}
}
