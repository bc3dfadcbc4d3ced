/*
 * Maintains carton records: deletion and lookup by a list of ids, fetching one carton for editing,
 * filtered listing, and saving. Each method hands its work to the shared base data helper or the
 * repository, and the only state kept is the three injected services.
 */
using SCM.WMS7.Service.Common;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using System.Linq;
using System;

namespace SCM.WMS7.Service
{
    public class CartonService : BaseService, ICartonService
    {
        private BaseDataServiceEx _baseDataEx;
        private IWmsWorkContext _unity;
        private CrudRepositoryBase repo;

        public CartonService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this._baseDataEx = baseDataEx;
            this._unity = unity;
            this.repo = repo;
        }

        #region 对数据库进行操作的相关方法
        /// <summary>
        /// 自动为Model设置创建和修改人信息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Both fills run in turn: the common helper first, with the work context, then the
            // base class.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity,false,true);
            base.AutoFillModelData(oraModel);
        }
        #endregion

        #region 方法
        public bool DeleteCartonById(List<string> CartonIDs)
        {
            // Deletes every carton whose id is in the list, and reports true once the call
            // returns.
            _baseDataEx.Delete<carton>(d => CartonIDs.Contains(d.CARTON_ID));
            return true;
        }
        public List<carton> SearchCarton(List<string> cartonIds)
        {
            // Filters in the query on the id list; ids with no carton simply add no row.
            return repo.GetQueryableByQuery<carton>().Where(w => cartonIds.Contains(w.CARTON_ID)).ToList();
        }        

        public CartonEditDTO GetCartonEditDTOById(string CartonId)
        {
            return _baseDataEx.GetEditModel<carton, CartonEditDTO>(CartonId);
        }

        /// <summary>
        /// 按条件获取Carton列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<CartonQueryDTO> GetCartonQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<carton, CartonQueryDTO>(seachParameters);
        }

        public bool SaveCarton(CartonEditDTO CartonDto)
        {
            // Saves under CARTON_ID as the key and returns true once the call returns.
            _baseDataEx.SaveModel<carton, CartonEditDTO>(CartonDto, CartonDto.CARTON_ID);
            return true;
        }
        #endregion

    }
}
