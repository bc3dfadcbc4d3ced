/*
 * Maintains packaging records: a pack header with detail rows keyed by pack id and pack level.
 * Reads return edit or query DTOs through _baseDataEx, or raw detail entities through _crud.
 * Writes map DTOs onto entities, auto-fill them, normalise nulls and commit through the shared
 * unit of work one pack at a time. Batch methods catch each item's exception and record it in the
 * result list, so one bad pack does not stop the rest. Deletion first refuses packs still
 * referenced by a sku or sku_pack row, and save and update clear the pack and pack_detail caches
 * after the loop.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.DataServices;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 包装
    /// </summary>
    public partial class PackService : BaseService, IPackService
    {
        #region Ctor

        /// <summary>
        /// Builds edit and query DTOs for the read methods.
        /// </summary>
        BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Generic repository used for every lookup, insert, update and raw delete here.
        /// </summary>
        CrudRepositoryBase _crud;
        /// <summary>
        /// Its DataContext opens the delete transaction, and Commit(true) is called once per pack
        /// in all three write methods.
        /// </summary>
        UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Service locator that resolves the message tool and the unit-of-work wrap, and is passed
        /// to the shared auto-fill helper.
        /// </summary>
        IWmsWorkContext _unity;
        UdfMethod _udfmethod;

        UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>
        /// The fields above are read but were set nowhere: taken from the caller (BaseInfoService.16 /
        /// .22 build it this way), the unit-of-work wrap from the same work context.
        /// </summary>
        public PackService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork, IWmsWorkContext unity, UdfMethod udfmethod)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
            _udfmethod = udfmethod;
            // Resolved from the work context instead of arriving as a constructor argument.
            unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        public void AutoFillModelData<T>(T oraModel)
        {
            // The shared helper fills fields from the work context first, then the base class
            // fills its own; the write methods call this after mapping and before ConvertNULL.
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 包装信息修改推送消息: saved with the pack changes, only while PACK_INFO_MODIFY is registered.
        /// </summary>
        private void SendSavePackMessage(string packId)
        {
            // A new tool is resolved for each call and used for that one pack id.
            var standardPostEventMessage = _unity.Resolve<Tools.MessageTool>();
            standardPostEventMessage.RegisterStandardPostEventCode(Tools.StandardPostEventCode.PACK_INFO_MODIFY);
            standardPostEventMessage.SaveStandardPostEventLog(new { PACK_ID = packId }, packId);
        }

        #endregion

        #region 删除

        /// <summary>
        /// 通过ID删除包装
        /// </summary>
        /// <param name="packids"></param>
        /// <returns></returns>
        public List<SyncResult> DeletePackById(string packids)
        {
            // Empty entries are dropped, so "P1,,P2," yields two ids; duplicates are not removed
            // and are processed again.
            var idList = packids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var returnList = new List<SyncResult>();
            foreach (var packid in idList)
            {
                // Each id gets its own transaction, so a failure rolls back only that id while
                // earlier ids stay committed.
                using (var t = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        //判断商品使用
                        sku sku = _crud.GetByQuery<sku>(q => q.PACK_ID == packid).FirstOrDefault();
                        // The message begins with the pack id followed by a localised resource
                        // text; the throw skips both deletes and lands in the catch below.
                        if (sku != null) throw new BusinessException(packid + C.R("SkuManage_000705"));
                        //判断客户商品使用
                        sku_pack skuPack = _crud.GetByQuery<sku_pack>(q => q.PACK_ID == packid).FirstOrDefault();
                        if (skuPack != null) throw new BusinessException(packid + C.R("SkuManage_000706"));

                        string keyName = "PACK_ID";
                        // Detail rows are deleted before the header row they belong to.
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "PACK_DETAIL", keyName, packid, null);
                        CommonMethod.ExecuteDeleteSqlCommand(_crud, "PACK", keyName, packid, null);
                        // Saves pending context changes inside the open transaction, which
                        // t.Commit() then makes final.
                        this._unitofWork.Commit(true);


                        t.Commit();
                        returnList.Add(new SyncResult { WH_ID = "", DATA_ID = packid, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        // The failure row carries the exception text with IS_OK "N"; success rows
                        // carry "Y" and an empty message.
                        returnList.Add(new SyncResult { WH_ID = "", DATA_ID = packid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                        t.Rollback();
                        continue;
                    }
                }
            }
            return returnList;
        }

        #endregion
        #region 查询
        public PackEditDTO GetPackEditDTOById(string PackId)
        {
            // Returns the edit DTO for one pack key.
            return this._baseDataEx.GetEditModel<pack, PackEditDTO>(PackId);
        }

        /// <summary>
        /// 根据条件查询包装列表信息
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<PackQueryDTO> GetPackQueryDTOByParam(SearchParameters seachParameters)
        {
            // Both list queries use the same empty filter text, null argument and "PC" mode, and
            // differ only in the entity and DTO types.
            return _baseDataEx.GetQueryModeList<pack, PackQueryDTO>(seachParameters, "", null, "PC");
        }
        public List<PackDetailQueryDTO> GetPackDetailQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<pack_detail, PackDetailQueryDTO>(seachParameters, "", null, "PC");
        }

        public List<pack_detail> GetDetails(string packId)
        {
            // Returns every level stored for the pack, or an empty list when it has none.
            return _crud.GetByQuery<pack_detail>(n => n.PACK_ID == packId);
        }
        #endregion
        #region 保存
        /// <summary>
        /// 保存包装  (新增或修改)
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SavePack(List<PackEditDTO> objectList, bool isIncrementSave = false)
        {
            // Passed as null to both insert and update checks.
            import_setting importSetting = null;

            // Only failures are added, as [model, message] pairs, so an empty list means every
            // pack was saved.
            List<object> listResult = new List<object>();
            for (int i = 0; i < objectList.Count; i++)
            {
                var model = objectList[i];
                try
                {
                    // Whether the header already exists decides between the insert path and the
                    // update path.
                    var oraModel = _crud.GetByID<pack>(model.PACK_ID);
                    if (oraModel == null)
                    {
                        //新增
                        CommonMethod.CheckUpdateData("INSERT", importSetting);
                        oraModel = new pack();
                        WmsAutoMapper.Mapper.Map(model, oraModel);
                        this.AutoFillModelData(oraModel);
                        CommonMethod.ConvertNULL(oraModel);
                        _crud.Insert(oraModel);
                    }
                    else
                    {
                        //修改
                        model = CommonMethod.CheckUpdateData("UPDATE", importSetting, model, WmsAutoMapper.Mapper.Map(oraModel, new PackEditDTO())) as PackEditDTO;
                        // When true, DTO.AutoMapper.Extend is used instead of the full mapper,
                        // which is the default path.
                        if (isIncrementSave)
                        {
                            DTO.AutoMapper.Extend(oraModel, model);
                        }
                        else
                        {
                            WmsAutoMapper.Mapper.Map(model, oraModel);
                        }
                        this.AutoFillModelData(oraModel);
                        CommonMethod.ConvertNULL(oraModel);
                        _crud.Update(oraModel);
                        List<string> updateSkuList = new List<string>();
                        updateSkuList.Add(model.PACK_ID);
                    }
                    // Without a detail list only the header is written.
                    if (model.PackDetailList != null)
                    {
                        for (int x = 0; x < model.PackDetailList.Count; x++)
                        {
                            // Detail rows are found by pack id plus level, so each level is
                            // inserted once and later matched again.
                            var oraDetail = _crud.GetByID<pack_detail>(model.PACK_ID, model.PackDetailList[x].PACK_LEVEL);
                            if (oraDetail == null)
                            {
                                //新增
                                oraDetail = new pack_detail();
                                WmsAutoMapper.Mapper.Map(model.PackDetailList[x], oraDetail);
                                // The header's id always overwrites any pack id the detail DTO
                                // carried.
                                oraDetail.PACK_ID = model.PACK_ID;
                                this.AutoFillModelData(oraDetail);
                                CommonMethod.ConvertNULL(oraDetail);
                                _crud.Insert(oraDetail);
                            }
                            else
                            {
                                //修改
                                if (isIncrementSave)
                                {
                                    // The increment flag applies the same choice between mappers
                                    // to detail rows.
                                    DTO.AutoMapper.Extend(oraDetail, model.PackDetailList[x]);
                                }
                                else
                                {
                                    WmsAutoMapper.Mapper.Map(model.PackDetailList[x], oraDetail);
                                }
                                oraDetail.PACK_ID = model.PACK_ID;
                                this.AutoFillModelData(oraDetail);
                                CommonMethod.ConvertNULL(oraDetail);
                            }

                        }
                    }
                    // Runs for every pack that reaches this point, new or modified, before its
                    // commit.
                    SendSavePackMessage(model.PACK_ID);
                    this._unitofWork.Commit(true);
                }
                catch (Exception ex)
                {
                    // The caught model is the one after CheckUpdateData, which may differ from the
                    // input item on the update path.
                    listResult.Add(new List<object>() { model, ex.Message });
                    continue;
                }
            }
            // Runs once per call, even if every item failed.
            CacheMethod.ClearCache<pack>(true);
            CacheMethod.ClearCache<pack_detail>(true);
            return listResult;
        }


        /// <summary>
        /// 保存包装 (单纯修改 不要操作删除和插入一条明细)
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> UpdatePack(List<PackEditDTO> objectList)
        {
            import_setting importSetting = null;
            List<object> listResult = new List<object>();
            for (int i = 0; i < objectList.Count; i++)
            {
                var model = objectList[i];
                try
                {
                    // Packs not found are not inserted here; no header is written for them.
                    var oraModel = _crud.GetByID<pack>(model.PACK_ID);
                    if (oraModel != null)
                    {
                        //修改
                        model = CommonMethod.CheckUpdateData("UPDATE", importSetting, model, WmsAutoMapper.Mapper.Map(oraModel, new PackEditDTO())) as PackEditDTO;
                        WmsAutoMapper.Mapper.Map(model, oraModel);
                        this.AutoFillModelData(oraModel);
                        CommonMethod.ConvertNULL(oraModel);
                        _crud.Update(oraModel);
                        List<string> updateSkuList = new List<string>();
                        updateSkuList.Add(model.PACK_ID);
                    }
                    // Details are still checked when the header was not found, and only rows that
                    // already exist are updated.
                    if (model.PackDetailList != null)
                    {
                        for (int x = 0; x < model.PackDetailList.Count; x++)
                        {
                            var oraDetail = _crud.GetByID<pack_detail>(model.PACK_ID, model.PackDetailList[x].PACK_LEVEL);
                            if (oraDetail != null)
                            {
                                //修改
                                var packQty = oraDetail.PACK_QTY;
                                // PACK_QTY and UOM_ID are kept before mapping so they can be
                                // restored for some levels.
                                var uomId = oraDetail.UOM_ID;
                                WmsAutoMapper.Mapper.Map(model.PackDetailList[x], oraDetail);
                                oraDetail.PACK_ID = model.PACK_ID;
                                this.AutoFillModelData(oraDetail);
                                CommonMethod.ConvertNULL(oraDetail);
                                // Levels "2" and "3" keep their stored quantity and unit: with
                                // PACK_QTY 12 stored and 24 sent, the row goes back to 12, while a
                                // level "1" row takes 24.
                                if (new string[] { "2", "3" }.Contains(model.PackDetailList[x].PACK_LEVEL))
                                {
                                    oraDetail.PACK_QTY = packQty;
                                    oraDetail.UOM_ID = uomId;
                                }
                                _crud.Update(oraDetail);
                            }
                        }
                    }
                    // One commit per pack, so packs committed earlier stay saved if a later one
                    // throws.
                    this._unitofWork.Commit(true);
                }
                catch (Exception ex)
                {
                    // Failures use the same [model, message] pair format as SavePack.
                    listResult.Add(new List<object>() { model, ex.Message });
                    continue;
                }
            }
            // Both caches are cleared once after the loop, whatever the outcome.
            CacheMethod.ClearCache<pack>(true);
            CacheMethod.ClearCache<pack_detail>(true);
            return listResult;
        }
        #endregion
    }
}
