/*
 * Manages lot templates for the warehouse service: it deletes them, returns edit and query views,
 * saves templates with their detail and attribute rows, and tells which lot attribute fields a
 * SKU's template hides or shows. Reads and writes go through the injected base-data helper and
 * CRUD repository, and every entity passes through AutoFillModelData before it is written.
 * SaveLotTemplate commits each template through the unit of work on its own and collects failures
 * instead of stopping the batch. The two SKU lookups find the SKU by owner and SKU id, take its
 * template id, and return an empty list when either is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Transaction;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.ComonSql;
using Dapper;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service
{
    public class LotTemplateService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.ILotTemplateService
    {

        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;
        private Common.UdfMethod _udfmethod;

        public LotTemplateService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, IWmsWorkContext unity, Common.UdfMethod udfmethod)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitOfWork;
            _unity = unity;
            _udfmethod = udfmethod;
        }

        /// <summary>
        /// Runs the shared fill helper with the work context first, then the base-class fill, on
        /// any entity about to be inserted or updated.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            Common.CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        public bool DeleteLotTemplateById(List<string> LotTemplateIDs)
        {
            // Removes every template whose id is in the list with one predicate, and returns true
            // in all cases; any failure surfaces only as an exception.
            _baseDataEx.Delete<lot_template>(d => LotTemplateIDs.Contains(d.LOT_TEMPLATE_ID));
            return true;
        }

        public DTO.Edit.LotTemplateEditDTO GetLotTemplateEditDTOById(string LotTemplateId)
        {
            return _baseDataEx.GetEditModel<Model.Models.lot_template, DTO.Edit.LotTemplateEditDTO>(LotTemplateId);
        }

        public List<DTO.Query.LotTemplateQueryDTO> GetLotTemplateQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<Model.Models.lot_template, DTO.Query.LotTemplateQueryDTO>(seachParameters);
        }

        public List<SCM.WMS7.DTO.Query.LotTemplateDetailQueryDTO> GetLotTemplateDetailQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<Model.Models.lot_template_detail, DTO.Query.LotTemplateDetailQueryDTO>(seachParameters);
        }

        public List<DTO.Api.LotTemplateAttributeDTO> GetLotTemplateAttributes(string lotTemplateId)
        {
            return _crud.GetByQuery<lot_template_attribute>(n => n.LOT_TEMPLATE_ID == lotTemplateId).Map<List<lot_template_attribute>, List<DTO.Api.LotTemplateAttributeDTO>>();
        }

        /// <summary>
        /// Returns one entry per failed template, so an empty list means every item was saved and
        /// committed.
        /// </summary>
        public List<object> SaveLotTemplate(List<DTO.Edit.LotTemplateEditDTO> objectList)
        {
            // Stays null for the whole call, so each CheckUpdateData call below receives a null
            // import setting.
            Model.Models.import_setting? import_Setting = null;

            List<object> errorlist = new List<object>();

            for (int i = 0; i < objectList.Count; i++)
            {
                DTO.Edit.LotTemplateEditDTO item = objectList[i];

                try
                {
                    //add or edit
                    var data = _crud.GetByID<lot_template>(item.LOT_TEMPLATE_ID);
                    // The lookup by LOT_TEMPLATE_ID alone decides between insert and update of the
                    // header row.
                    if (data == null)
                    {
                        Common.CommonMethod.CheckUpdateData("INSERT", import_Setting);
                        data = new lot_template();
                        WmsAutoMapper.Mapper.Map(item, data);
                        AutoFillModelData(data);
                        Common.CommonMethod.ConvertNULL(data);
                        _crud.Insert(data);
                    }
                    else
                    {
                        // The stored row is mapped back to an edit DTO and passed with the
                        // incoming item, and the helper's result replaces item before it is mapped
                        // onto the entity.
                        item = Common.CommonMethod.CheckUpdateData("UPDATE", import_Setting, item, WmsAutoMapper.Mapper.Map<DTO.Edit.LotTemplateEditDTO>(data)) as DTO.Edit.LotTemplateEditDTO;
                        WmsAutoMapper.Mapper.Map(item, data);
                        AutoFillModelData(data);
                        Common.CommonMethod.ConvertNULL(data);
                        _crud.Update(data);
                    }

                    //detail
                    string lotTemplateId = item.LOT_TEMPLATE_ID;
                    if (item.LotTemplateDetailList != null)
                    {
                        for (int j = 0; j < item.LotTemplateDetailList.Count; j++)
                        {
                            // Detail rows are keyed by the template id plus LOT_ATTR_FIELD; rows
                            // missing from the incoming list are left as they are.
                            var detailData = _crud.GetByID<lot_template_detail>(lotTemplateId, item.LotTemplateDetailList[j].LOT_ATTR_FIELD);
                            if (detailData == null)
                            {
                                detailData = new lot_template_detail();
                                WmsAutoMapper.Mapper.Map(item.LotTemplateDetailList[j], detailData);
                                AutoFillModelData(detailData);
                                Common.CommonMethod.ConvertNULL(detailData);
                                _crud.Insert(detailData);
                            }
                            else
                            {
                                // An existing detail is changed by mapping onto the loaded entity;
                                // no repository Update call is made for it here.
                                WmsAutoMapper.Mapper.Map(item.LotTemplateDetailList[j], detailData);
                                AutoFillModelData(detailData);
                                Common.CommonMethod.ConvertNULL(detailData);
                            }
                        }
                    }

                    // Attributes are replaced as a whole: all stored rows for the template are
                    // deleted, then the incoming list is inserted, so a null or empty list leaves
                    // the template with none.
                    DeleteAttributes(item.LOT_TEMPLATE_ID);
                    SaveAttributes(item.LotTemplateAttributes);

                    // The commit happens once per template, so an exception in one item sends it
                    // to the error list while earlier items stay committed.
                    _unitofWork.Commit();
                }
                catch (Exception ex)
                {
                    // Each error entry is a two-element list holding the DTO and the exception
                    // message.
                    errorlist.Add(new List<object>() { item, ex.Message });
                }
            }
            // Both caches are cleared once after the loop, whether or not any item failed.
            CacheMethod.ClearCache<lot_template>();
            CacheMethod.ClearCache<lot_template_detail>();
            return errorlist;
        }

        private void DeleteAttributes(string lotTemplateId)
        {
            _crud.Delete<lot_template_attribute>(n => n.LOT_TEMPLATE_ID == lotTemplateId);
        }

        private void SaveAttributes(List<DTO.Edit.LotTemplateAttributeEditDTO>? attrs)
        {
            if (attrs != null && attrs.Count > 0)
            {
                // A duplicate field throws BusinessException, which SaveLotTemplate's catch
                // records as that template's error before anything is inserted.
                CheckLotAttributeDuplicate(attrs);
                for (int i = 0; i < attrs.Count; i++)
                {
                    var attr = WmsAutoMapper.Mapper.Map<DTO.Edit.LotTemplateAttributeEditDTO, lot_template_attribute>(attrs[i]);
                    // A GUID is generated only when the incoming attribute has none, so supplied
                    // GUIDs are kept.
                    if (string.IsNullOrEmpty(attr.GUID))
                    {
                        attr.GUID = CommonMethod.GenerateGUID();
                    }
                    AutoFillModelData(attr);
                    _crud.Insert(attr);
                }
            }
        }

        private void CheckLotAttributeDuplicate(List<DTO.Edit.LotTemplateAttributeEditDTO> attrs)
        {
            // Counts distinct LOT_ATTR_FIELD values against the list size; for fields A, B, A the
            // distinct count is 2, less than 3, so it throws.
            if (attrs.Select(n => n.LOT_ATTR_FIELD).Distinct().Count() < attrs.Count())
            {
                throw new BusinessException(C.R("OwnerController_000155"));
            }
        }

        /// <summary>
        /// Returns the fields of the SKU's template that are active and whose web-visible flag is
        /// anything other than Y.
        /// </summary>
        public List<string> GetLotTemplateHideFieldQuery(string ownerId, string skuId)
        {
            List<string> lotAttrs = new List<string>();
            var skuModel = _crud.GetByID<SCM.WMS7.Model.Models.sku>(ownerId, skuId);
            if (skuModel == null) return lotAttrs;
            var lot_template_id = skuModel.LOT_TEMPLATE_ID;
            if (string.IsNullOrEmpty(lot_template_id)) return lotAttrs;
            return _crud.GetQueryableByQuery<Model.Models.lot_template_detail>(n => n.LOT_TEMPLATE_ID == lot_template_id
            && n.IS_ACTIVE == BaseCommon.Constants.Character.Y && n.LOT_ATTR_WEB_VISIBLE != BaseCommon.Constants.Character.Y, false)
            .Select(n => n.LOT_ATTR_FIELD).ToList();
        }

        /// <summary>
        /// Builds the ordered list of fields to show for a SKU, with dropdown options and a
        /// disabled flag for each; data is only handed to the helper that finds disabled
        /// attributes.
        /// </summary>
        public List<SCM.WMS7.DTO.Edit.ShippingOrderLotNameDTO> GetLotTemlateName<T>(string ownerId, string skuId, T data)
        {
            List<SCM.WMS7.DTO.Edit.ShippingOrderLotNameDTO> lotTemplateList = new List<SCM.WMS7.DTO.Edit.ShippingOrderLotNameDTO>();
            var skus = _crud.GetByID<SCM.WMS7.Model.Models.sku>(new object[] { ownerId, skuId });
            string lotTemplateId = skus?.LOT_TEMPLATE_ID;
            if (lotTemplateId.IsNullOrEmpty()) return lotTemplateList;
            // Active fields are kept when web-visible is Y, and VENDOR_ID is kept whatever its
            // visibility flag; results are sorted by LOT_ATTR_SEQNO.
            lotTemplateList = _crud.GetQueryableByQuery<Model.Models.lot_template_detail>(n => n.LOT_TEMPLATE_ID == lotTemplateId
             && n.IS_ACTIVE == Constants.Character.Y && (n.LOT_ATTR_WEB_VISIBLE == Constants.Character.Y || n.LOT_ATTR_FIELD == "VENDOR_ID"), true).OrderBy(x => x.LOT_ATTR_SEQNO).Select(x => new DTO.Edit.ShippingOrderLotNameDTO
             {
                 LOT_ATTR = x.LOT_ATTR_FIELD,
                 LOT_ATTR_LABEL = x.LOT_ATTR_LABEL,
                 LOT_ATTR_TYPE = x.LOT_ATTR_TYPE,
                 LOT_TEMPLATE_ID = x.LOT_TEMPLATE_ID,
                 LOT_ATTR_VALUE = x.LOT_ATTR_VALUE
             }).ToList();

            //获取禁用的批属性
            var disableLots = CommonMethod.GetDisableLotAttributes(data, _unity);
            // Distinct non-null LOT_ATTR_VALUE entries are used as code group ids; when there are
            // none the code table is not queried.
            var lotattrValues = lotTemplateList.Select(a => a.LOT_ATTR_VALUE).Distinct().ToList().RemoveNull().ToList();
            List<DTO.Query.LotAttributeCodeQueryDTO> lotAttributeCodeList = lotattrValues.IsEmpty() ? new List<DTO.Query.LotAttributeCodeQueryDTO>() : WmsAutoMapper.Mapper.Map<List<lot_attribute_code>, List<DTO.Query.LotAttributeCodeQueryDTO>>(_crud.GetByQuery<Model.Models.lot_attribute_code>(n => lotattrValues.Contains(n.GROUP_ID), true, true));

            string lang = UserContext.GetUserLanguages();
            foreach (var item in lotTemplateList)
            {
                // Only types "40" and "50" that name a code group get dropdown data; each option
                // keys on CODE_ID with a description chosen by the user's language.
                if (new List<string>() { "40", "50" }.Contains(item.LOT_ATTR_TYPE) && !item.LOT_ATTR_VALUE.IsNullOrEmpty())
                {
                    item.DropDownDatas = lotAttributeCodeList.Where(q => q.GROUP_ID == item.LOT_ATTR_VALUE).Select<DTO.Query.LotAttributeCodeQueryDTO, DropDownData>(x => new DropDownData
                    {
                        key = x.CODE_ID,
                        value = Common.CommonMethod.GetAttrCodeDesrc(lang, x)
                    }).ToList();
                }
                // Every row gets LOT_ATTR_WEB_DISABLE set to Y when its field is in the disabled
                // set and N otherwise.
                item.LOT_ATTR_WEB_DISABLE = disableLots.Contains(item.LOT_ATTR) ? Constants.Character.Y : Constants.Character.N;
            }
            return lotTemplateList;
        }
    }
}
