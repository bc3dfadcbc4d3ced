/*
 * Keeps sampling ratio records, at most one per logical warehouse for new records, through one
 * repository and one unit of work. The read methods page or fetch entities and map them to DTOs
 * with WmsAutoMapper. Save inserts or updates one record and commits once. Delete and SaveImport
 * commit each item separately, so one failure is reported without undoing the others, and they
 * return only the failures, an empty list meaning all succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Review
{
    /// <summary>
    /// 抽样比服务接口
    /// </summary>
    public class SamplingRatioService : BaseService, ISamplingRatioService
    {
        private UnitOfWork<scmwmsContext> _punitOfWork;
        private IWmsWorkContext _pubunity;
        private readonly CrudRepository<sampling_ratio> _samplingRatioRepository;

        /// <summary>
        /// 依赖注入构造函数
        /// </summary>
        /// <param name="punitOfWork"></param>
        /// <param name="pubunity"></param>
        /// <param name="samplingRatioRepository"></param>
        public SamplingRatioService(UnitOfWork<scmwmsContext> punitOfWork, IWmsWorkContext pubunity, CrudRepository<sampling_ratio> samplingRatioRepository)
        {
            _punitOfWork = punitOfWork;
            _pubunity = pubunity;
            _samplingRatioRepository = samplingRatioRepository;

        }

        /// <summary>
        /// 查询条件集合
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public List<SamplingRatioQueryDTO> GetQueryModeList(SearchParameters parameters)
        {
            // The page is materialised before the list is mapped to query DTOs.
            var verResult = _samplingRatioRepository.GetByPage(parameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<sampling_ratio>, List<SamplingRatioQueryDTO>>(verResult);
        }

        /// <summary>
        /// 通过id获取EditDTO
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public SamplingRatioEditDTO GetById(string id)
        {
            var item = _samplingRatioRepository.GetByID(id);
            return WmsAutoMapper.Mapper.Map<sampling_ratio, SamplingRatioEditDTO>(item);
        }

        /// <summary>
        /// 新增编辑
        /// </summary>
        /// <param name="itemDto"></param>
        /// <returns></returns>
        public string Save(SamplingRatioEditDTO itemDto)
        {
            sampling_ratio itemModel = null;
            // An empty ID means a new record; any other value is taken as the id of an existing
            // record to update.
            if (String.IsNullOrEmpty(itemDto.ID))
            {
                // A new record is refused when a row for the same logical warehouse already
                // exists.
                var hasItemModel = _samplingRatioRepository.Get(s => itemDto.LOGICAL_WH_ID == s.LOGICAL_WH_ID, false);
                if (hasItemModel != null)
                {
                    throw new Exception(string.Format(C.R("Review_000625"),
                        itemDto.LOGICAL_WH_ID));
                }

                // Format N gives 32 hex digits with no hyphens.
                itemDto.ID = Guid.NewGuid().ToString("N");
                itemModel = WmsAutoMapper.Mapper.Map<SamplingRatioEditDTO, sampling_ratio>(itemDto);
                AutoFillModelData(itemModel);
                _samplingRatioRepository.Insert(itemModel);
            }
            else
            {
                itemModel = _samplingRatioRepository.GetByID(itemDto.ID);
                // The DTO is mapped onto the loaded entity, so its fields overwrite the stored
                // ones before AutoFillModelData sets the audit fields.
                itemModel = WmsAutoMapper.Mapper.Map<SamplingRatioEditDTO, sampling_ratio>(itemDto, itemModel);
                AutoFillModelData(itemModel);
                _samplingRatioRepository.Update(itemModel);
            }

            _punitOfWork.Commit();
            // Returns the new id for inserts, or the given id for updates.
            return itemDto.ID;
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> Delete(List<string> ids)
        {
            var delResult = new List<SyncResult>();
            foreach (var item in ids)
            {
                try
                {
                    // Each id is deleted and committed on its own; a failure is caught and
                    // recorded with its id, and the loop moves on, so earlier deletions stay
                    // committed.
                    _samplingRatioRepository.Delete(s => s.ID == item);
                    _punitOfWork.Commit();
                }
                catch (Exception e)
                {
                    //抛出异常一定要加报错的ID
                    delResult.Add(new SyncResult
                    {
                        ERROR_MSG = string.Format(C.R("Review_000626"),
                            item, e.Message)
                    });
                }
            }
            // Successful ids leave no entry in the result.
            return delResult;
        }
        
        /// <summary>
        /// 保存导入数据
        /// </summary>
        /// <param name="samplingRatioList"></param>
        /// <returns></returns>
        public List<object> SaveImport(List<SamplingRatioQueryDTO> samplingRatioList)
        {
            //定义返回的错误集合
            var reList = new List<object>();
            // Null or empty input returns an empty error list without touching the database.
            if (samplingRatioList == null || !samplingRatioList.Any())
            {
                return reList;
            }

            //逻辑仓库ID
            var lids = samplingRatioList.Select(s => s.LOGICAL_WH_ID).ToList();
            // One query fetches the existing rows for every warehouse in the import, and this list
            // then grows with each row inserted.
            var lwhIds = _samplingRatioRepository.GetByQuery(s => lids.Contains(s.LOGICAL_WH_ID)).ToList();
            foreach (var item in samplingRatioList)
            {
                try
                {
                    // Duplicates are checked against rows that existed before the import began
                    // and rows inserted earlier in this import.
                    if (lwhIds.FirstOrDefault(e => e.LOGICAL_WH_ID == item.LOGICAL_WH_ID) != null)
                    {
                        // The duplicate test runs before the empty-value test, so an item failing
                        // both is reported as a duplicate.
                        throw new Exception(string.Format(C.R("Review_000628"),C.R("LOGICAL_WH_ID"),item.LOGICAL_WH_ID));
                    }
                    if (string.IsNullOrEmpty(item.LOGICAL_WH_ID))
                    {
                        throw new Exception(string.Format(C.R("Review_000629"),C.R("LOGICAL_WH_ID")));
                    }

                    // The range is 0 to 100 inclusive: 0 and 100 pass, while -1 and 101 fail.
                    if (item.SAMPLING_RATIO_COEFFICIENT < 0 || item.SAMPLING_RATIO_COEFFICIENT > 100)
                    {
                        throw new Exception(string.Format(C.R("Review_000630"),C.R("SAMPLING_RATIO_COEFFICIENT")));
                    }

                    var itemModel = WmsAutoMapper.Mapper.Map<SamplingRatioQueryDTO, sampling_ratio>(item);
                    itemModel.ID = Guid.NewGuid().ToString("N");
                    AutoFillModelData(itemModel);
                    _samplingRatioRepository.Insert(itemModel);
                    // Each row is committed on its own, so a later failing row does not undo
                    // earlier ones.
                    _punitOfWork.Commit();
                    // The row is added only after a successful commit, so a second row for the
                    // same warehouse later in this import is rejected.
                    lwhIds.Add(itemModel);
                }
                catch (Exception e)
                {
                    // Each failure entry is a two-item list holding the imported DTO and the error
                    // message.
                    reList.Add(new List<object> { item, e.Message });
                }
            }
            return reList;
        }
    }
}
