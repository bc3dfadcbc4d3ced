/*
 * Maintains next_number_gen rows, which are number-generation settings keyed by KEY_NAME.
 * SaveNextNumberGenNew maps a DTO onto a new or existing row, fills standard fields and defaults
 * six flag columns, then stages an insert or update without committing. SaveNextNumberGen wraps it
 * with a commit of the unit of work resolved from the work context, followed by a clear of the
 * cached rows. Reads and deletes go through BaseDataServiceEx.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    public class NextNumberGenService : BaseService, INextNumberGenService
    {
        private BaseDataServiceEx _baseDataEx;
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;

        /// <summary>Takes the services the fields name from the container (the class had no constructor).</summary>
        public NextNumberGenService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity, CrudRepositoryBase repo) => (_baseDataEx, _unity, _repo) = (baseDataEx, unity, repo);
        /// <summary>
        /// 自动补充标准字段的数据
        /// </summary>
        /// <param name="model"></param>
        /// <typeparam name="T"></typeparam>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        #region 每笔对象的增删改查

        /// <summary>
        /// 根据传入的行对象 删除 行对象
        /// </summary>
        /// <param name="NextNumberGenIDs"></param>
        /// <returns></returns>
		public bool DeleteNextNumberGenById(List<string> NextNumberGenIDs)
		{

			// Deletes the rows whose KEY_NAME is in the list; names that match no row delete
			// nothing.
			_baseDataEx.Delete<next_number_gen>(d => NextNumberGenIDs.Contains(d.KEY_NAME));
			return true;
		}



		/// <summary>
		/// 根据ID查询返回NextNumberGenDTO类型的实体
		/// </summary>
		/// <param name="NextNumberGenId">主键id</param>
		/// <returns></returns>
		public NextNumberGenDTO GetNextNumberGenEditDTOById(string NextNumberGenId)
        {
			// One-part key: the KEY_NAME.
			return _baseDataEx.GetEditModel<next_number_gen, NextNumberGenDTO>(new object[] { NextNumberGenId });
        }



		/// <summary>
		/// 根据参数查询记录数据
		/// </summary>
		/// <param name="searchParameters">参数</param>
		/// <returns></returns>
        public List<NextNumberGenSearchDTO> GetNextNumberGenQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<next_number_gen, NextNumberGenSearchDTO>(seachParameters);
        }


        #region 编辑单笔对象		
        /// <summary>
  /// 新方法
  /// </summary>
  /// <param name="NextNumberGenDto"></param>
  /// <returns></returns>
        public void SaveNextNumberGenNew(NextNumberGenDTO nextNumberGenDto)
        {
            #region
            // The lookup by KEY_NAME decides between insert and update.
            var nextNumberGenModel = _repo.GetByID<next_number_gen>(new object[] { nextNumberGenDto.KEY_NAME });
            if (nextNumberGenModel == null)
            {
                nextNumberGenModel = new next_number_gen();
                // Both branches map the DTO, fill standard fields, then default the flags in that
                // order, so a blank flag coming from the DTO ends up as "N".
                WmsAutoMapper.Mapper.Map<NextNumberGenDTO, next_number_gen>(nextNumberGenDto,nextNumberGenModel);
                AutoFillModelData(nextNumberGenModel);
                FillNextNumberData(nextNumberGenModel);
                // The insert is only staged here; nothing is written until a caller commits, as
                // SaveNextNumberGen does.
                _repo.Insert(nextNumberGenModel);
            }
            else
            {
                WmsAutoMapper.Mapper.Map<NextNumberGenDTO, next_number_gen>(nextNumberGenDto,nextNumberGenModel);
                AutoFillModelData(nextNumberGenModel);
                FillNextNumberData(nextNumberGenModel);
                // The update is staged the same way and waits for the caller's commit.
                _repo.Update(nextNumberGenModel);
            }
            #endregion
        }

        /// <summary>
        /// 保存NextNumberGen: the insert or update of SaveNextNumberGenNew, saved at once.
        /// </summary>
        /// <param name="NextNumberGenDto"></param>
        /// <returns></returns>
        public bool SaveNextNumberGen(NextNumberGenDTO NextNumberGenDto)
        {
            SaveNextNumberGenNew(NextNumberGenDto);
            // Commits what SaveNextNumberGenNew staged, then clears the cache so later reads see
            // the saved settings.
            _unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
            CacheMethod.ClearCache<next_number_gen>();
            return true;
        }

        private void FillNextNumberData(next_number_gen model)
        {
            // Each of the six flags keeps a non-empty value as given and becomes "N" when null or
            // empty; e.g. IS_GUID "" becomes "N", while IS_GUID "Y" stays "Y".
            model.IS_DATE_BASED = string.IsNullOrEmpty(model.IS_DATE_BASED) ? "N" : model.IS_DATE_BASED;
            model.IS_INCREASE_LENGTH = string.IsNullOrEmpty(model.IS_INCREASE_LENGTH) ? "N" : model.IS_INCREASE_LENGTH;
            model.IS_RESET_YEAR = string.IsNullOrEmpty(model.IS_RESET_YEAR) ? "N" : model.IS_RESET_YEAR;
            model.IS_RESET_MONTH = string.IsNullOrEmpty(model.IS_RESET_MONTH) ? "N" : model.IS_RESET_MONTH;
            model.IS_GUID = string.IsNullOrEmpty(model.IS_GUID) ? "N" : model.IS_GUID;
            model.LEADING_ZEROS = string.IsNullOrEmpty(model.LEADING_ZEROS) ? "N" : model.LEADING_ZEROS;
        }

        #endregion
        #endregion
    }
}
