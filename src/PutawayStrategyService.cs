/*
 * Maintains putaway strategies and their detail rows and SQL rows through BaseDataServiceEx. Reads
 * map table rows to edit or query DTOs. Deletes remove a strategy's child rows before its header
 * row. Saves rewrite a strategy's children in full before saving the header. Both the delete
 * method and the save method clear the putaway_strategy cache afterwards and return true whenever
 * they finish without an exception.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Core.Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Common;
using SCM.Contract.Http;
using SCM.Contract.WebWork.IService;
using SCM.Core;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Table;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using WmsAutoMapper;
namespace SCM.WMS7.Service
{
    /// <summary>
    ///  货主：上架策略维护接口实现
    /// </summary>
    public class PutawayStrategyService : BaseService, IPutawayStrategyService
    {
        /// <summary>
        /// Shared data helper behind every read, delete, insert and save in this service.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Work context passed on to CommonMethod.AutoFillModelData when a model is filled.
        /// </summary>
        private IWmsWorkContext _unity;

        public PutawayStrategyService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _unity = unity;
        }

        /// <summary>
        /// [Add] [Enter] [CreatePerson] [CreateDate] [Login] [Editor] [EditDate] [LoginWhGid]
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The object is filled by CommonMethod with the work context first and then by the
            // base service, so both act on the same instance in that order.
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 根据主键删除 Table
        /// </summary>
        /// <returns></returns>
        public bool DeletePutawayStrategyById(List<object[]> PutawayStrategyIDs)
        {
            // Each entry is a key array whose first element is the strategy id, and a null first
            // element makes ToString throw. Detail rows and SQL rows for that id are removed
            // before any header row is touched.
            foreach (var putawayStrategyID in PutawayStrategyIDs)
            {
                string putwayStrategyId = putawayStrategyID[0].ToString();
                _baseDataEx.Delete<putaway_strategy_detail>(q=>q.PUTAWAY_STRATEGY_ID == putwayStrategyId);
                _baseDataEx.Delete<putaway_strategy_sql>(q => q.PUTAWAY_STRATEGY_ID == putwayStrategyId);
            }
            // Headers are deleted last, in one call with the whole key list. An empty list skips
            // the loop and still reaches this call, the cache clear and the true result.
            _baseDataEx.Delete<putaway_strategy>(PutawayStrategyIDs);
            CacheMethod.ClearCache<putaway_strategy>(true);

            return true;
        }

        /// <summary>
        /// 根据主键  获取Table 编辑Dto
        /// </summary>
        /// <returns></returns>
        public PutawayStrategyEditDTO GetPutawayStrategyEditDTOById(string PutawayStrategyId)
        {
            return _baseDataEx.GetEditModel<putaway_strategy, PutawayStrategyEditDTO>(PutawayStrategyId);
        }

        /// <summary>
        /// 根据查询参数 获取Table列表 查询dto
        /// </summary>
        /// <returns></returns>
        public List<PutawayStrategyQueryDTO> GetPutawayStrategyQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<putaway_strategy, PutawayStrategyQueryDTO>(seachParameters);
        }
        /// <summary>
        /// 根据查询参数 获取Table列表 查询dto
        /// </summary>
        /// <returns></returns>
        public List<PutawayStrategyDetailQueryDTO> GetPutawayStrategyDetailQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<putaway_strategy_detail, PutawayStrategyDetailQueryDTO>(seachParameters);
        }
        /// <summary>
        /// 根据查询参数 获取Table列表 编辑Dto
        /// </summary>
        /// <returns></returns>
        public List<PutawayStrategySqlEditDTO> GetPutawayStrategySqlEditDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<putaway_strategy_sql, PutawayStrategySqlEditDTO>(seachParameters);
        }

        /// <summary>
        /// 保存 Table
        /// </summary>
        /// <returns></returns>
        public bool SavePutawayStrategy(PutawayStrategyEditDTO PutawayStrategyDto)
        {
            // Saving replaces the children rather than merging them. Every detail row and SQL row
            // under this strategy id is deleted, and then the DTO's two lists are inserted in
            // full, so a line left out of the DTO is gone after the save.
            _baseDataEx.Delete<putaway_strategy_detail>(q => q.PUTAWAY_STRATEGY_ID == PutawayStrategyDto.PUTAWAY_STRATEGY_ID);
            _baseDataEx.Delete<putaway_strategy_sql>(q => q.PUTAWAY_STRATEGY_ID == PutawayStrategyDto.PUTAWAY_STRATEGY_ID);
            _baseDataEx.BatchInsert<putaway_strategy_detail,PutawayStrategyDetailEditDTO>(PutawayStrategyDto.putaway_strategy_detail);
            _baseDataEx.BatchInsert<putaway_strategy_sql, PutawayStrategySqlEditDTO>(PutawayStrategyDto.PutawayStrategySqlEditList);
            // The header is saved only after its children have been rewritten, keyed by the same
            // PUTAWAY_STRATEGY_ID used in the deletes above.
            _baseDataEx.SaveModel<putaway_strategy, PutawayStrategyEditDTO>(PutawayStrategyDto, PutawayStrategyDto.PUTAWAY_STRATEGY_ID);
            // The cache is cleared only after all the writes above have been issued.
            CacheMethod.ClearCache<putaway_strategy>(true);
            return true;
        }
    }
}
