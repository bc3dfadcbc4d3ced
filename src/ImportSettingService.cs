/*
 * Maintains import templates: setting headers (import_setting, keyed by setting id plus template
 * id) with their field rows (import_setting_detail), plus import headers and import_data field
 * rows. Save methods map an edit DTO onto the stored entity, or insert a new one, and may then
 * replace the detail rows wholesale. Query methods hand off to _baseDataEx. Copy methods duplicate
 * a template's header and fields under a new template id, either in the current warehouse or in
 * each chosen warehouse through a child container with its own repository and unit of work. Writes
 * become durable only at a unit-of-work Commit, and several methods clear the import caches after
 * committing.
 */
using AutoMapper;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications.Core;
using Quantum.Applications.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.SQLConnector;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using Nest;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using System.Data;
using SCM.WMS7.DTO.Other;
using WmsAutoMapper;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    public class ImportSettingService : BaseService, IImportSettingService
    {
        /// <summary>
        /// Generic edit and query mapping helper used by the read methods.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Repository for reads, inserts and deletes; its changes are written by
        /// _unitofWork.Commit.
        /// </summary>
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Work context handed to CommonMethod.AutoFillModelData when filling entity fields.
        /// </summary>
        private IWmsWorkContext _unity;

        public ImportSettingService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitOfWork, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitOfWork;
            _unity = unity;
        }

        #region  导出导入模板

        #region 导入设定
        /// <summary>
        /// 保存导入设定数据
        /// </summary>
        /// <param name="settingDTO"></param>
        /// <returns></returns>
        public bool SaveImportSetting(ImportSettingEditDTO settingDTO)
        {
            // A null DTO returns false without touching the database.
            if (settingDTO != null)
            {
                List<ImportSettingDetailEditDTO> items = settingDTO.ImportSettingDetailEditDTOList;

                // The header is looked up by its composite key of setting id and template id.
                var CurIMPORT = _crud.GetByID<import_setting>(settingDTO.IMPORT_SETTING_ID, settingDTO.IMPORT_TEMPLATE_ID);

                if (CurIMPORT != null)
                {
                    // The stored IMPORT_TYPE is copied into the DTO before mapping, so the mapping
                    // writes the same value back and an edit cannot change the import type.
                    settingDTO.IMPORT_TYPE = CurIMPORT.IMPORT_TYPE;

                    // Maps onto the loaded entity, so the changes are saved at commit without an
                    // explicit update call.
                    WmsAutoMapper.Mapper.Map(settingDTO, CurIMPORT);
                    AutoFillModelData(CurIMPORT);
                    CommonMethod.ConvertNULL(CurIMPORT);
                }
                else
                {
                    var NewImportSetting = WmsAutoMapper.Mapper.Map<ImportSettingEditDTO, import_setting>(settingDTO);
                    AutoFillModelData(NewImportSetting);
                    CommonMethod.ConvertNULL(NewImportSetting);
                    _crud.Insert(NewImportSetting);
                }

                // Replace-all: every detail row of this setting/template pair is deleted and then
                // rebuilt from the DTO list. A null or empty list leaves the template with no
                // fields.
                _crud.Delete<import_setting_detail>(d => d.IMPORT_SETTING_ID == settingDTO.IMPORT_SETTING_ID && d.IMPORT_TEMPLATE_ID ==settingDTO.IMPORT_TEMPLATE_ID);

                if (items != null && items.Count > 0)
                {
                    foreach (var item in items)
                    {
                        var Detail = WmsAutoMapper.Mapper.Map<ImportSettingDetailEditDTO, import_setting_detail>(item);
                        // WH_ID and IMPORT_TEMPLATE_ID come from the header and override whatever
                        // the item carried.
                        Detail.WH_ID = settingDTO.WH_ID;
                        Detail.IMPORT_TEMPLATE_ID = settingDTO.IMPORT_TEMPLATE_ID;
                        AutoFillModelData(Detail);
                        CommonMethod.ConvertNULL(Detail);
                        _crud.Insert(Detail);
                    }
                }

                // One commit covers the header write, the delete and all detail inserts.
                _unitofWork.Commit();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the submitted fields as new detail rows and import_data rows for the setting named
        /// by the first element. Fields already present are skipped. The result reports IS_OK "Y"
        /// or "N" with a message.
        /// </summary>
        public SyncResult SaveImportSettingDetail(List<SubmitTemelateField> fieldlist)
        {
            // Never incremented, so a sub type with no existing rows always gets
            // IMPORT_TYPE_SEQ_NO 1.
            int SubTypeSeqNo = 1;
            // An empty list returns the Setting_000652 failure. The check sits outside the try, so
            // a null list throws to the caller.
            if (fieldlist.Count > 0)
            {
                try
                {
                    // Only the first element's ID is used; every field is treated as belonging to
                    // that setting.
                    var id = fieldlist.FirstOrDefault().ID;

                    // Holds detail rows for all templates of the setting; they are filtered per
                    // template inside the loop.
                    var detaillist =
                        _crud.GetByQuery<import_setting_detail>(q => q.IMPORT_SETTING_ID == id);
                    var datalist =
                        _crud.GetByQuery<import_data>(q => q.IMPORT_SETTING_ID == id)
                            .ToList();
                    var ImportTypes = _crud.GetByQuery<import_setting>(q => q.IMPORT_SETTING_ID == id).ToList();
                    var TemplateIds = ImportTypes.Select(s => s.IMPORT_TEMPLATE_ID).Distinct().ToList();
                    // With no header rows, the setting id itself serves as the only template id.
                    if (!TemplateIds.Any())
                    {
                        TemplateIds = new List<string>() { id };

                    }
                    List<import_setting_detail> ImportDetailItem = new List<import_setting_detail>();
                    List<import_data> ImportDataItem = new List<import_data>();
                    string subType = string.Empty;
                    foreach (var item in TemplateIds)
                    {
                        var settingDetailList = detaillist.Where(w => w.IMPORT_TEMPLATE_ID == item).ToList();

                        var settingid = id;
                        // import_data is filtered by IMPORT_TEMPLATE_ID equal to the setting id,
                        // not the loop's template. The same stored data rows are therefore checked
                        // in every template iteration, and the ImportDataItem check below keeps
                        // data rows from being queued twice.
                        var dataDetaillist = datalist.Where(w => w.IMPORT_TEMPLATE_ID == settingid).ToList();
                        // S is the offset added to the per-template base numbers. It starts at 1
                        // and advances once per field handled, but not for fields skipped at the
                        // duplicate check. Example: MaxSeqNo 5 and lid 10 give the first new field
                        // seq 6 and LINE_ID 11, the next 7 and 12.
                        decimal S = decimal.One;
                        // Max over a nullable selector returns null for an empty list, so a
                        // template without details starts from base 1 and its first new field gets
                        // seq 2.
                        decimal MaxSeqNo = (settingDetailList.Max(m => m.IMPORT_SEQ_NO) == null)
                          ? decimal.One
                          : settingDetailList.Max(m => m.IMPORT_SEQ_NO).Value;
                        // LINE_ID is not nullable, and Max would throw on an empty list, hence the
                        // Count check.
                        decimal lid = settingDetailList.Count > 0 ? settingDetailList.Max(m => m.LINE_ID) : decimal.One;

                        decimal a = (dataDetaillist.Max(m => m.IMPORT_SEQ_NO) == null)
                            ? decimal.One
                            : dataDetaillist.Max(m => m.IMPORT_SEQ_NO).Value;
                        decimal l = dataDetaillist.Count > 0 ? dataDetaillist.Max(m => m.LINE_ID) : decimal.One;
                        foreach (var fielditem in fieldlist)
                        {
                            subType = fielditem.TEMPLATE_TYPE;

                            // A field already queued for this template and sub type is skipped,
                            // and S stays unchanged.
                            if (ImportDetailItem.Any(f => f.FIELD_ID == fielditem.FIELD && f.IMPORT_TEMPLATE_ID == item && f.IMPORT_SUB_TYPE == subType)) continue;
                            var Detail = new import_setting_detail();
                            if (settingDetailList.Count > 0)
                            {
                                // When the template already has fields, the new row starts as a
                                // copy of the last one, so columns not set below inherit its
                                // values.
                                Detail = settingDetailList.LastOrDefault().MapData<import_setting_detail, import_setting_detail>(Detail, null);
                            }

                            Detail.WH_ID = null;
                            Detail.IMPORT_SETTING_ID = id;
                            Detail.IMPORT_TEMPLATE_ID = item;
                            Detail.FIELD_ID = fielditem.FIELD;
                            Detail.FIELD_NAME = fielditem.FIELD.R();
                            Detail.IMPORT_NAME = fielditem.FIELD.R();
                            Detail.IMPORT_DEFAULT_VALUE = "";
                            Detail.IMPORT_SUB_TYPE = fielditem.TEMPLATE_TYPE;
                            // The first existing row of the same sub type supplies the sheet name
                            // and type sequence. Without one, the template header's sheet name and
                            // SubTypeSeqNo are used.
                            var maxsubtypeseq = settingDetailList.FirstOrDefault(f => f.IMPORT_SUB_TYPE == subType);

                            Detail.IMPORT_SUB_SHEET_NAME = maxsubtypeseq != null
                                        ? maxsubtypeseq.IMPORT_SUB_SHEET_NAME
                                        : ImportTypes.Where(s => s.IMPORT_TEMPLATE_ID == item).FirstOrDefault()?.IMPORT_SHEET_NAME;
                            Detail.IMPORT_TYPE_SEQ_NO = maxsubtypeseq != null ? maxsubtypeseq.IMPORT_TYPE_SEQ_NO : SubTypeSeqNo;
                            Detail.IS_ALLOW_EDIT = "Y";
                            Detail.IS_IMPORT = "N";
                            Detail.IS_KEY_FIELD = "N";
                            Detail.IS_MUST_INPUT = "N";
                            Detail.IS_PRIMARY_FIELD = "N";
                            Detail.IS_SYS_MUST = "N";
                            Detail.IS_UPDATE_DATA = "Y";
                            Detail.IMPORT_SEQ_NO = MaxSeqNo + S;
                            Detail.LINE_ID = lid + S;
                            AutoFillModelData(Detail);
                            CommonMethod.ConvertNULL(Detail);
                            // A detail row is queued only when this template lacks the field for
                            // this sub type. The row is still built either way, because the
                            // import_data branch below reuses it.
                            if (settingDetailList.FirstOrDefault(f => f.FIELD_ID == fielditem.FIELD && f.IMPORT_SUB_TYPE == subType) == null)
                            {
                                ImportDetailItem.Add(Detail);
                            }

                            // When stored or queued data already holds the field for this sub
                            // type, no data row is made, but S still advances so numbering stays
                            // in step.
                            if (!(dataDetaillist.FirstOrDefault(f => f.FIELD_ID == fielditem.FIELD && f.IMPORT_SUB_TYPE == subType) == null) ||
                                ImportDataItem.Any(f => f.FIELD_ID == fielditem.FIELD && f.IMPORT_SUB_TYPE == subType))
                            {
                                S++;
                                continue;
                            }
                            // The data row copies the built detail. Its seq and line numbers use
                            // the data-side bases a and l with the same offset S.
                            var DetailData = CommonMethod.MapData<import_setting_detail, import_data>(Detail, new import_data());
                            DetailData.IMPORT_SEQ_NO = a + S;
                            DetailData.LINE_ID = l + S;

                            DetailData.IMPORT_SETTING_ID = settingid;
                            // Both ids are set to the setting id, matching the filter used to read
                            // existing data rows.
                            DetailData.IMPORT_TEMPLATE_ID = settingid;
                            ImportDataItem.Add(DetailData);

                            S++;
                        }
                    }

                    if (ImportDetailItem.Count > 0)
                    {
                        // Added straight to the context; the commit below writes detail and data
                        // rows together.
                        _unitofWork.DataContext.import_setting_detail.AddRange(ImportDetailItem);
                    }
                    if (ImportDataItem.Count > 0)
                    {
                        _unitofWork.DataContext.import_data.AddRange(ImportDataItem);                        
                    }

                    _unitofWork.Commit();
                    return new SyncResult { IS_OK = "Y" };
                }
                catch (Exception ex)
                {
                    return new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    };
                }
            }
          
            return new SyncResult
            {
                IS_OK = "N",
                ERROR_MSG = "Setting_000652".R()
            };
        }

        /// <summary>
        /// 导入设定
        /// </summary>
        /// <param name="importDTO"></param>
        /// <returns></returns>
        public bool SaveImport(ImportEditDTO importDTO)
        {
            // A null DTO returns false with no writes.
            if (importDTO != null)
            {
                // The import header is keyed by IMPORT_SETTING_ID alone.
                var CurImport=_crud.GetByID<import>(importDTO.IMPORT_SETTING_ID);
		if (CurImport != null)
                {
                    WmsAutoMapper.Mapper.Map(importDTO, CurImport);
                    AutoFillModelData(CurImport);
                    CommonMethod.ConvertNULL(CurImport);
                }
                else
                {
                    var NewImport = WmsAutoMapper.Mapper.Map<ImportEditDTO, import>(importDTO);
                    AutoFillModelData(NewImport);
                    CommonMethod.ConvertNULL(NewImport);
                    _crud.Insert(NewImport);
                }

                // Every template header under this setting receives the import's IMPORT_MAX_COUNT,
                // so the limit stays the same across its templates.
                var ImportItem=_crud.GetByQuery<import_setting>(q => q.IMPORT_SETTING_ID == importDTO.IMPORT_SETTING_ID);
		if (ImportItem != null && ImportItem.Count > 0)
                {
                    foreach (var im in ImportItem)
                    {
                        im.IMPORT_MAX_COUNT = importDTO.IMPORT_MAX_COUNT;
                        AutoFillModelData(im);
                        CommonMethod.ConvertNULL(im);
                    }
                }

                _unitofWork.Commit(true);
                // Caches are cleared only after the commit, so later reads load the saved values.
                CacheMethod.ClearCache<import_setting>(true, null);
                CacheMethod.ClearCache<import_setting_detail>(true, null);
                return true;
            }

            return false;
        }

        /// <summary>
        /// 获取指定ID导入设定Edit对象
        /// </summary>
        /// <param name="keyValues">ID值集合</param>
        /// <returns>导入设定Edit对象</returns>
        public ImportSettingEditDTO GetImportSettingEditDTOById(params object[] keyValues)
        {
            return _baseDataEx.GetEditModel<import_setting, ImportSettingEditDTO>(keyValues);
        }

        public ImportEditDTO GetImportEditDTOById(string ImportId)
        {
            return _baseDataEx.GetEditModel<import, ImportEditDTO>(ImportId);
        }

        /// <summary>
        /// 根据输入参数获得导入设定QueryDTO集合
        /// </summary>
        /// <param name="seachParameters">输入参数</param>    
        /// <returns>导入设定QueryDTO集合</returns>
        public List<ImportSettingQueryDTO> GetImportSettingQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<import_setting, ImportSettingQueryDTO>(seachParameters, "");
        }

        /// <summary>
        /// 根据输入参数获得导入设定详情QueryDTO集合
        /// </summary>
        /// <param name="seachParameters">输入参数</param>    
        /// <returns>导入设定详情QueryDTO集合</returns>
        public List<ImportSettingDetailQueryDTO> GetImportSettingDetailQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<import_setting_detail, ImportSettingDetailQueryDTO>(seachParameters, "");
        }

        /// <summary>
        /// Reads import_data rows but returns them in the same query DTO shape used for setting
        /// details.
        /// </summary>
        public List<ImportSettingDetailQueryDTO> GetImportDataSettingDetailQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<import_data, ImportSettingDetailQueryDTO>(seachParameters, "");
        }

        /// <summary>
        /// 根据输入参数获得导入设定QueryDTO集合
        /// </summary>
        /// <param name="seachParameters">输入参数</param>    
        /// <returns>导入设定QueryDTO集合</returns>
        public List<ImportQueryDTO> GetImportQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<import, ImportQueryDTO>(seachParameters, "");
        }

        #endregion

        #endregion

        /// <summary>
        /// 删除：导入模板设定
        /// </summary>
        /// <param name="keyValues">ID集合</param>
        /// <returns>返回是否删除成功</returns>
        public bool DeleteImportSettingById(List<string[]> keyValues)
        {

            // Each string array is one header key; keys with no row are ignored. Detail rows go
            // before their header, one commit covers all keys, and the method always returns true.
            foreach (var id in keyValues)
            {

                var impItem = _crud.GetByID<import_setting>(id);
                if (impItem != null)
                {
                    var SettingId = impItem.IMPORT_SETTING_ID;
                    var TEMPLATE_ID = impItem.IMPORT_TEMPLATE_ID;
                    _crud.Delete<import_setting_detail>(d => d.IMPORT_SETTING_ID == SettingId && d.IMPORT_TEMPLATE_ID == TEMPLATE_ID);

                    _crud.Delete<import_setting>(impItem);
                }
            }

            _unitofWork.Commit();
            return true;
        }

        /// <summary>
        /// 删除：导入设定详情
        /// </summary>
        /// <param name="list">ID集合</param>
        /// <returns>返回是否删除成功</returns>
        public bool DeleteImportSettingDetailById(List<string> list)
        {
            if (list != null && list.Count > 0)
            {
                // An explicit database transaction wraps the unit-of-work commit; on any error it
                // is rolled back and the exception rethrown.
                var conn = _unitofWork.DataContext.Database.BeginTransaction();

                try
                {
                    var SettingId = list[0];
                    var TEMPLATE_ID = list[1];
                    var lintids = JsonEx.JsonConvert.DeserializeObject<List<string>>(list[2]);
                    var LineIds = lintids.Select(s => decimal.Parse(s)).ToList();
                    _crud.Delete<import_setting_detail>(d => d.IMPORT_SETTING_ID == SettingId && d.IMPORT_TEMPLATE_ID == TEMPLATE_ID && LineIds.Contains(d.LINE_ID));
                    _unitofWork.Commit();
                    conn.Commit();
                }
                catch (Exception ex)
                {
                    conn.Rollback();
                    throw ex;
                }
                finally
                {
                    conn.Dispose();
                }
            }

            // Also returns true for a null or empty list, where nothing is deleted.
            return true;
        }        

        /// <summary>
        /// 导入模板明细复制: copies one template's header and fields to newImportTemplateId in this
        /// warehouse. The target's existing fields are replaced; any exception becomes IS_OK = "N".
        /// </summary>
        public SyncResult SettingDetailCopy(ImportSetDTO impdata)
        {
            try
            {
                var user = UserContext.GetLoginUser();
                // Source and target share the setting id and differ only in template id.
                var source = _crud.GetByID<import_setting>(impdata.importSettingId, impdata.importTemplateId);
                var target = _crud.GetByID<import_setting>(impdata.importSettingId, impdata.newImportTemplateId);
                // A header is created only when the target is missing and the source exists; an
                // existing target header is left unchanged. With no source, the target ends up
                // with its fields deleted and none copied.
                if (target == null && source != null)
                {
                    target = WmsAutoMapper.Mapper.Map<import_setting, import_setting>(source);
                    // The detail collection is reset so the copied header is inserted without the
                    // source's detail rows attached.
                    target.import_setting_detail = new List<import_setting_detail>();
                    target.IMPORT_TEMPLATE_ID = impdata.newImportTemplateId;
                    target.IS_DEFAULT = "N";
                    target.IS_SYS_CREATED = "N";
                    target.CREATED_BY = user.UserID;
                    target.CREATED_DATE = DateTime.Now;
                    target.UPDATED_DATE = DateTime.Now;
                    _crud.Insert(target);
                }

                // The target's old fields are deleted and that delete is committed before the
                // batch insert, so the old rows are gone when the copies are written.
                _crud.Delete<import_setting_detail>(d => d.IMPORT_SETTING_ID == impdata.importSettingId && d.IMPORT_TEMPLATE_ID == impdata.newImportTemplateId);
                var copies = _crud.GetByQuery<import_setting_detail>(q => q.IMPORT_SETTING_ID == impdata.importSettingId && q.IMPORT_TEMPLATE_ID == impdata.importTemplateId)
                    .Select(detail =>
                    {
                        var copy = WmsAutoMapper.Mapper.Map<import_setting_detail, import_setting_detail>(detail);
                        // The navigation is cleared so the copy does not stay linked to the source
                        // header.
                        copy.import_setting = null;
                        copy.IMPORT_TEMPLATE_ID = impdata.newImportTemplateId;
                        copy.CREATED_BY = user.UserID;
                        copy.CREATED_DATE = DateTime.Now;
                        copy.UPDATED_DATE = DateTime.Now;
                        return copy;
                    }).ToList();
                _unitofWork.Commit();
                if (copies.Any())
                {
                    _crud.BatchInsert(copies.ToArray());
                }
                _unitofWork.Commit();

                // Caches are cleared after both commits.
                CacheMethod.ClearCache<import_setting>();
                CacheMethod.ClearCache<import_setting_detail>();
                return new SyncResult { IS_OK = "Y" };
            }
            catch (Exception e)
            {
                return new SyncResult
                {
                    IS_OK = "N",
                    ERROR_MSG = e.Message,
                };
            }
        }

        /// <summary>
        /// Copies one template's header and fields under newImportTemplateId into each warehouse
        /// listed in toWhgId. The result is "Y" once all are done and "N" with a message otherwise.
        /// </summary>
        public SyncResult SettingDetailCopySubWh(ImportSetDTO impdata)
        {
            try
            {
                var user = UserContext.GetLoginUser();
                // Targets are the configured warehouses whose WH_GID appears in toWhgId; unknown
                // ids are ignored. No match returns the Setting_000653 failure.
                var towhs = CommonMethod.GetWhconfigs().Where(n => impdata.toWhgId.Contains(n.WH_GID)).ToList();
                // The source header and fields are read once, from the current warehouse's
                // repository, before the loop.
                var importlist = this._crud
                    .GetByQuery<import_setting>(q => q.IMPORT_SETTING_ID == impdata.importSettingId && q.IMPORT_TEMPLATE_ID == impdata.importTemplateId)?.FirstOrDefault();
                var importsettingdetaillist = this._crud.GetByQuery<import_setting_detail>(q => q.IMPORT_SETTING_ID == impdata.importSettingId && q.IMPORT_TEMPLATE_ID == impdata.importTemplateId);

                if (!towhs.IsEmpty())
                {
                    foreach (var wh in towhs)
                    {
                        // Each warehouse gets a child container whose repository and unit of work
                        // are bound to it; the container is disposed when that warehouse is
                        // finished.
                        using (var childcontainer = UnityTool.GetCreateChildContainer(wh))
                        {
                            var workcontext = childcontainer.WorkContext as IWmsWorkContext;
                            var crud = workcontext.Resolve<CrudRepositoryBase>();
                            var unitOfWork = workcontext.Resolve<UnitOfWork<scmwmsContext>>();
                            var newimportsetting = crud.GetByID<import_setting>(impdata.importSettingId, impdata.newImportTemplateId);
                            if (newimportsetting != null)
                            {
                                // The mapping copies the source's key values too, so the template
                                // id and WH_ID are set again right after it.
                                WmsAutoMapper.Mapper.Map(importlist, newimportsetting);
                                newimportsetting.IMPORT_TEMPLATE_ID = impdata.newImportTemplateId;
                                newimportsetting.WH_ID = wh.WH_GID;
                                AutoFillModelData(newimportsetting);
                                CommonMethod.ConvertNULL(newimportsetting);
                                newimportsetting.import_setting_detail = new List<import_setting_detail>();
                            }
                            else
                            {
                                // When neither the target nor the source header exists, nothing is
                                // inserted, but the target's fields are still deleted.
                                if (importlist != null)
                                {
                                    newimportsetting = WmsAutoMapper.Mapper.Map<import_setting, import_setting>(importlist);
                                    newimportsetting.import_setting_detail = new List<import_setting_detail>();
                                    newimportsetting.IMPORT_TEMPLATE_ID = impdata.newImportTemplateId;
                                    newimportsetting.IS_DEFAULT = "N";
                                    newimportsetting.IS_SYS_CREATED = "N";
                                    newimportsetting.CREATED_BY = user.UserID;
                                    newimportsetting.CREATED_DATE = DateTime.Now;
                                    newimportsetting.CREATED_BY = user.UserID;
                                    newimportsetting.UPDATED_DATE = DateTime.Now;
                                    newimportsetting.WH_ID = wh.WH_GID;

                                    crud.Insert(newimportsetting);
                                }
                            }



                            //删除已有的组建模板字段
                            crud.Delete<import_setting_detail>(d => d.IMPORT_SETTING_ID == impdata.importSettingId && d.IMPORT_TEMPLATE_ID == impdata.newImportTemplateId);

                            // Commits the header write and the delete before the fields are
                            // batch-inserted.
                            unitOfWork.Commit();

                            if (!importsettingdetaillist.IsEmpty())
                            {
                                // The same source detail objects are reused for every warehouse.
                                // Their fields and header link are reassigned on each pass before
                                // that warehouse's batch insert.
                                importsettingdetaillist.ForEach(q =>
                                {
                                    q.import_setting = newimportsetting;
                                    q.IMPORT_TEMPLATE_ID = impdata.newImportTemplateId;
                                    q.CREATED_BY = user.UserID;
                                    q.CREATED_DATE = DateTime.Now;
                                    q.CREATED_BY = user.UserID;
                                    q.UPDATED_DATE = DateTime.Now;
                                    q.WH_ID = wh.WH_GID;
                                });

                                crud.BatchInsert(importsettingdetaillist.ToArray());
                            }

                            unitOfWork.Commit();

                            // Clears the caches of this warehouse only.
                            CacheMethod.ClearCache<import_setting>(true, wh);
                            CacheMethod.ClearCache<import_setting_detail>(true, wh);
                        }


                    }
                    // An exception in one warehouse stops the loop and returns "N", while
                    // warehouses already committed keep their copies.
                    return new SyncResult { IS_OK = "Y" };
                }
                else
                {
                    return new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = "Setting_000653".R()
                    };
                }

            }
            catch (Exception e)
            {
                return new SyncResult
                {
                    IS_OK = "N",
                    ERROR_MSG = e.Message,
                };
            }
        }

        
        #region 自动填充model 值       
        /// <summary>
        ///     自动填充Model值
        /// </summary>
        /// <param name="oraModel" />
        public new void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }
        #endregion
    }


}
