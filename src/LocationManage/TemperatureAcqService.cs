/*
 * Reads, deletes and saves temperature_acquisition rows. Deletion fetches all requested rows in
 * one query, then deletes and commits each id on its own. It reports success or the error message
 * per id, so one failure does not stop the rest. Saving inserts or updates by the DTO's ID,
 * commits, and returns the outcome as a SyncResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.CommonLib.ConvertValue;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.LocationManage
{
    /// <summary>
    /// 温度采集点
    /// </summary>
    public partial class TemperatureAcqService : BaseService, ITemperatureAcqService
    {
        IWmsWorkContext _unity;
        UnitOfWork<scmwmsContext> _unitOfWork;
        CrudRepositoryBase _crud;

        public TemperatureAcqService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase crud)
        {
            _unity = unity;
            _unitOfWork = unitOfWork;
            _crud = crud;
        }

        /// <summary>
        /// 查询温度采集点
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<temperature_acquisition> GetTemperatureAcquisition(SearchParameters searchParameters)
        {
            // Applies the paging and filters in searchParameters and materializes the page into a
            // list.
            var tempAcqList = _crud.GetByPage<temperature_acquisition>(searchParameters).ToList();
            return tempAcqList;
        }
        /// <summary>
        /// 删除温度采集点
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteTemperatureAcquisition(List<string> ids)
        {
            var msg = new List<SyncResult>();
            #region 数据验证,先验证待删除的所有采集点是否存在
            // The conversion runs before any try block, so a non-numeric id throws out of the
            // method before anything is deleted.
            var idList = ids.ConvertAll(p => Convert.ToInt32(p));
            // One query covers all ids, so the loop checks existence in memory instead of querying
            // per id.
            var allTempData = _crud.GetByQuery<temperature_acquisition>(p => idList.Contains(p.ID), true, false).ToList();
            #endregion
            foreach (var id in idList)
            {
                try
                {
                    // An id missing from the fetched rows is recorded as a failure with the
                    // localized message, and the loop moves on to the next id.
                    var tempModel = allTempData.FirstOrDefault(p => p.ID == id);
                    if (tempModel == null)
                    {
                        throw new BusinessException(string.Format("StorageSpaceManagement_000808".R(), id));
                    }
                    _crud.Delete<temperature_acquisition>(id);
                    // Committing inside the loop keeps earlier deletions in place when a later id
                    // fails.
                    _unitOfWork.Commit(true);
                    msg.Add(new SyncResult() {DATA_ID = id.ToString(), IS_OK = "Y"});
                }
                catch (Exception e)
                {
                    msg.Add(new SyncResult()
                    {
                        DATA_ID = id.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                }
            }
            return msg;
        }
        /// <summary>
        /// 新增或保存温度采集点
        /// </summary>
        /// <param name="tempAcqEditDto"></param>
        /// <returns></returns>
        public SyncResult SaveTemperatureAcquisition(TemperatureAcquisitionEditDTO tempAcqEditDto)
        {
            var result = new SyncResult() { IS_OK = "N" };
            try
            {
                CheckData(tempAcqEditDto);
                // The DTO's ID decides the path: no row with that id means insert, and an existing
                // row means update.
                var oldRowData = _crud.GetByID<temperature_acquisition>(tempAcqEditDto.ID);
                if (oldRowData == null)
                {
                    oldRowData = new temperature_acquisition();
                    // Both branches map the DTO and fill with the same flag; they differ only in
                    // Insert versus Update.
                    WmsAutoMapper.Mapper.Map<TemperatureAcquisitionEditDTO, temperature_acquisition>(tempAcqEditDto, oldRowData);
                    oldRowData.AutoFillModelData(_unity, true);
                    _crud.Insert(oldRowData);
                }
                else
                {
                    WmsAutoMapper.Mapper.Map<TemperatureAcquisitionEditDTO, temperature_acquisition>(tempAcqEditDto, oldRowData);
                    oldRowData.AutoFillModelData(_unity, true);
                    _crud.Update(oldRowData);
                }
                _unitOfWork.Commit(true);
                // IS_OK stays N unless the commit succeeds; DATA_ID is read from the entity after
                // the commit.
                result.IS_OK = "Y";
                result.DATA_ID = oldRowData.ID.ToString();
            }
            catch (Exception e)
            {
                // Any exception, including the one CheckData throws for a null DTO, ends here as
                // ERROR_MSG, with DATA_ID left unset.
                result.ERROR_MSG = e.Message;
            }
            return result;
        }
        /// <summary>
        /// 校验: a save needs the point's data.
        /// </summary>
        private void CheckData(TemperatureAcquisitionEditDTO tempAcqEditDto)
        {
            if (tempAcqEditDto == null)
            {
                throw new BusinessException(C.R("数据不能为空"));
            }
        }

        /// <summary>
        /// 根据ID获取温度采集点实体
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public temperature_acquisition GetTemperatureAcquisitionById(string id)
        {
            //id 是实际是唯一值列
            var tempAcq = _crud.GetByID<temperature_acquisition>(Convert.ToInt32(id));
            return tempAcq;
        }
    }

}
