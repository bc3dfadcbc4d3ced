/*
 * Maintains palletized_rule rows keyed by PALLETIZED_RULE_ID, handing reads, deletes and saves to
 * BaseDataServiceEx and filling standard fields from the injected work context. Rows arrive either
 * from editing as a PalletizedRuleEditDTO or from an import as a PalletizedRuleImportQueryDTO. The
 * import path saves each row through the import overload of SavePalletizedRule and collects
 * failures instead of stopping.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Declared without an access modifier, so the class is internal to its assembly.
    /// </summary>
    class PalletizedRuleService : BaseService, IPalletizedRuleService
    {
        private BaseDataServiceEx _baseDataEx;
        private UnitOfWork<scmwmsContext> _punitOfWork;
        private IWmsWorkContext pubunity;
        private CrudRepositoryBase _crud;
        public PalletizedRuleService(BaseDataServiceEx baseDataEx,UnitOfWork<scmwmsContext> punitOfWork,IWmsWorkContext _pubunity)
        {
            pubunity = _pubunity;
            _baseDataEx = baseDataEx;
        }

        /// <summary>
        /// 自动补充标准字段的数据
        /// </summary>
        /// <param name="model"></param>
        /// <typeparam name="T"></typeparam>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, pubunity);
            base.AutoFillModelData(oraModel);
        }

        #region 标准单据的增删改

        /// <summary>
        /// 根据传入的行对象 删除 行对象
        /// </summary>
        /// <param name="PalletizedRuleIDs"></param>
        /// <returns></returns>
		public bool DeletePalletizedRuleById(List<object[]> PalletizedRuleIDs)
		{
			// Each entry is one complete key, and all entries go to a single Delete call.
			_baseDataEx.Delete<palletized_rule>(PalletizedRuleIDs);
			return true;
		}

		/// <summary>
		/// 根据ID查询返回PalletizedRuleQueryDTO类型的实体
		/// </summary>
		/// <param name="PalletizedRuleId">主键ID:操作类型(OPERATE_TYPE),仓库名称(WH_ID),作业编号(JOB_NO)</param>
		/// <returns></returns>
		public PalletizedRuleEditDTO GetPalletizedRuleEditDTOById(string PalletizedRuleId)
        {
			// The string is used whole as a one-part key and is not split.
			return _baseDataEx.GetEditModel<palletized_rule, PalletizedRuleEditDTO>(new object[] { PalletizedRuleId });
        }

		/// <summary>
		/// 根据参数查询记录数据
		/// </summary>
		/// <param name="seachParameters">参数</param>
		/// <returns></returns>
        public List<PalletizedRuleQueryDTO> GetPalletizedRuleQueryDTOByParam(SearchParameters seachParameters)
        {
			var palletizedRuleList= _baseDataEx.GetQueryModeList<palletized_rule, PalletizedRuleQueryDTO>(seachParameters);
			return palletizedRuleList;
        }


		#region 编辑单笔对象
		/// <summary>
		/// 保存PalletizedRuleEditDTO类型的实体
		/// </summary>
		/// <param name="PalletizedRuleDto"></param>
		/// <returns></returns>
		public bool SavePalletizedRule(PalletizedRuleEditDTO PalletizedRuleDto)
		{
			// Saved under the single key PALLETIZED_RULE_ID.
			_baseDataEx.SaveModel<palletized_rule, PalletizedRuleEditDTO>(PalletizedRuleDto, new object[] { PalletizedRuleDto.PALLETIZED_RULE_ID});
			return true;
		}

		/// <summary>
		/// 保存PalletizedRuleQueryDTO类型的实体
		/// </summary>
		/// <param name="PalletizedRuleDto"></param>
		/// <returns></returns>
		public bool SavePalletizedRule(PalletizedRuleImportQueryDTO PalletizedRuleDto)
		{
			// Same key as the edit overload, but the row is mapped from the import DTO.
			_baseDataEx.SaveModel<palletized_rule, PalletizedRuleImportQueryDTO>(PalletizedRuleDto, new object[] { PalletizedRuleDto.PALLETIZED_RULE_ID});
			return true;
		}

		/// <summary>
		/// 保存组托规则导入
		/// </summary>
		/// <param name="objectList">组托规则导入信息</param>
		/// <returns>the rows that failed, each with its message</returns>
		public List<object> SaveImportPalletizedRule(string operation, List<object> objectList)
		{
			// Each row is saved on its own, so one bad row does not stop the others.
			var result = new List<object>();
			// Because the static type is the import DTO, the import overload is called; an object
			// of another type becomes null through the 'as' cast, reading its key throws, and it
			// is recorded as a failure with a null row.
			foreach (var item in objectList.Select(n => n as PalletizedRuleImportQueryDTO))
			{
				try
				{
					SavePalletizedRule(item);
				}
				catch (System.Exception ex)
				{
					// Each failure is a two-element list: the row, then the exception message.
					result.Add(new List<object> { item, ex.Message });
				}
			}
			// An empty list means every row was saved.
			return result;
		}

		#endregion
		#endregion
	}
}
