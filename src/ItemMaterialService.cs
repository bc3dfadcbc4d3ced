/*
 * Stores and maintains item_material rows. It offers a paged query mapped to DTOs, delete by key,
 * lookup by ID, and a bulk save. The save checks and fills in incoming rows, creates any missing
 * sku records and sku–vendor links, then replaces the stored rows inside one database transaction.
 * Save resolves its helpers from the work context on each call and loads its lookup data before
 * the row loop. It returns a list of failures, each a serialized row plus "||" and a message. An
 * empty list means the save went through. Delete and Save both persist through the shared unit of
 * work.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;

using System.Linq;

using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO;
using System.Linq.Expressions;
namespace SCM.WMS7.Service
{
    public class ItemMaterialService : BaseService, IItemMaterialService
    {
        /// <summary>
        /// Generic repository for item_material, assigned in the constructor but not read by any
        /// method shown here.
        /// </summary>
        private CrudRepository<item_material> _item_materialCrud;

        public DTO_LOGIN_USER_INFO User { get; set; }


        /// <summary>
        /// Values for Save's type argument. IMPORT clears every stored row with a non-null GUID
        /// before inserting. Any other value deletes only rows matching the first input row's GUID.
        /// </summary>
        public const string OPRATION_TYPE_IMPORT = "IMPORT";
        public const string OPRATION_TYPE_EDIT = "EDIT";

        private IWmsWorkContext _unity;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ItemMaterialService(CrudRepository<item_material> item_materialCrud, IWmsWorkContext unity, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._item_materialCrud = item_materialCrud;
            this._unity = unity;
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitofWork;
        }
        /// <summary>
        /// Shared by Delete and Save. Save also begins its transaction on this unit of work's
        /// DataContext.
        /// </summary>
        UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Passes the caller's search parameters (and an empty string argument) to GetByPage and
        /// maps the returned entities to query DTOs.
        /// </summary>
        public List<item_materialQueryDTO> GetQueryModeList(SearchParameters seachParameters)
        {
            var data = _crud.GetByPage<item_material>(seachParameters, "");
            List<item_materialQueryDTO> result = AutoMapperTool.Map<List<item_material>, List<item_materialQueryDTO>>(data.ToList());
            return result;
        }

        /// <summary>
        /// Deletes each key separately and catches per-key exceptions, so one bad key does not stop
        /// the rest. Commit runs once after the loop even when some keys failed. For keys A, B, C
        /// where B throws, the result is [B].
        /// </summary>
        public List<string> Delete(List<string> listKey)
        {
            List<string> listFail = new List<string>();
            foreach (var key in listKey)
            {
                try
                {
                    _crud.Delete<item_material>(key);
                }
                catch (Exception)
                {
                    listFail.Add(key);
                }
            }
            _unitofWork.Commit();
            return listFail;
        }

        public List<object> Save(List<item_materialEditDTO> list, string type = OPRATION_TYPE_IMPORT)
        {
            var _res = _unity;
            WHConfigQueryDTO config = _res.Resolve<WHConfigQueryDTO>();
            List<object> result = new List<object>() { };

            // A null or empty list returns a single entry built from an empty DTO, without
            // touching the database.
            if (list == null || !list.Any())
            {
                result.Add(JsonConvert.SerializeObject(new item_materialEditDTO() { }) + "||操作失败,数据为空");
                return result;
            }
            var _valService = _res.Resolve<ValidationService>();
            BaseInfoService _baseInfoService = _res.Resolve<BaseInfoService>();
            // Page 1 with size 100000 fetches active records in one page. Lookups below search
            // these in memory.
            SearchParameters parameters = new SearchParameters();
            parameters.PageInfo = new PageInfo()
            {
                PageSize = 100000,
                CurrentPage = 1
            };
            parameters.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y" });
            // Vendor IDs of the input rows. The vendor query keeps only active vendors whose ID is
            // among them. Each row is later matched against it by VENDOR_ID.
            var IMVendors = list?.Select(d => d.IM_Vendor);
            var vendorList = _res.Resolve<CrudRepository<vendor>>()
                .GetQueryableByQuery(d => d.IS_ACTIVE == "Y" && IMVendors.Contains(d.VENDOR_ID))
                ;
            // Collected before the loop, so the QC lookup uses IM_Pnno values as they arrived,
            // before QC_PNNO or QC mappings rewrite them.
            var imqcPnList = list.Select(d => d.IM_Pnno).Distinct().ToList();
            var qcPnSku = _unitofWork.DataContext.sku_qc.Where(d => imqcPnList.Contains(d.sku_id)).ToList();
            // Loads the whole sku table. It is used only for non-QC rows to copy names and origin
            // data.
            var SkuInfoList = _unitofWork.DataContext.sku.ToList();
            List<SkuQueryDTO> skuList = _baseInfoService.GetSkuList(parameters, config);
            // A fresh SearchParameters keeps the sku query's conditions from carrying into the
            // sku–vendor query, which uses the same active filter.
            parameters = new SearchParameters();
            parameters.PageInfo = new PageInfo()
            {
                PageSize = 100000,
                CurrentPage = 1
            };
            parameters.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y" });
            List<SkuRelatedVendorQueryDTO> skuRelatedVendorList = _baseInfoService.GetSkuRelatedVendorList(parameters);
            List<item_materialEditDTO> validList = new List<item_materialEditDTO>();
            // Existing active SKU IDs. Together with newSkuList, this keeps each part number from
            // being created twice.
            var skuIdList = skuList.Select(d => d.SKU_ID);
            List<SkuEditDTO> newSkuList = new List<SkuEditDTO>();
            List<SkuRelatedVendorQueryDTO> newRelatedVendorList = new List<SkuRelatedVendorQueryDTO>();
            for (int i = 0; i < list.Count; i++)
            {
                var info = list[i];
                // A non-empty QC_PNNO replaces IM_Pnno, and the part's name, origin and
                // description fields are taken from the row's own fields.
                if (!string.IsNullOrEmpty(info.QC_PNNO))
                {
                    info.IM_Pnno = info.QC_PNNO; 
                    info.IM_Pnno_Name = info.IM_Chinese_Name;
                    info.IM_Pnno_OriginPnno = info.IM_Original_Item;
                    info.IM_Pnno_OriginName = info.IM_Oice_Item_General_Descript;
                    info.IM_Pnno_Desc = info.IM_Description;
                }
                // For QC rows with a matching mapping, the mapping's sku_id and description move
                // to the Old_Pnno fields. IM_Pnno becomes the mapping's sqcodat.
                if (info.IM_Quality_Check_Flag == "Y")
                {
                    var rel = qcPnSku.FirstOrDefault(d => d.pnno == info.IM_Pnno);
                    if (rel != null)
                    {
                       
                        info.IM_Old_Pnno = rel.sku_id;       
                        info.IM_Old_Pnno_Name = rel.sqcdescr;
                        info.IM_Old_Pnno_OriginPnno = info.IM_Original_Item;
                        info.IM_Old_Pnno_OriginName = info.IM_Oice_Item_General_Descript;
                        info.IM_Old_Pnno_Desc = info.IM_Description;
                        info.IM_Pnno = rel.sqcodat;
                        info.IM_Pnno_Name = info.IM_Chinese_Name;
                        info.IM_Pnno_OriginPnno = info.IM_Original_Item;
                        info.IM_Pnno_OriginName = info.IM_Oice_Item_General_Descript;
                        info.IM_Pnno_Desc = info.IM_Description;
                    }
                }
                else
                {
                    // Non-QC rows take names from the sku record. SHELF_LIFE is split on "::":
                    // "P1::Name" gives origin "P1" and name "Name", while "P1" gives "P1" and "".
                    // An empty SHELF_LIFE yields a one-element array holding null, so OriginPnno
                    // becomes null and OriginName "".
                    var rel = SkuInfoList.FirstOrDefault(d => d.SKU_ID == info.IM_Pnno);
                    if (rel != null)
                    {
                      
                        info.IM_Pnno_Name = rel.SKU_NAME;
                        info.IM_Pnno_Desc = rel.SKU_NAME2;
                        string[] originpnnos;
                        if (!string.IsNullOrEmpty(rel.SHELF_LIFE))
                            originpnnos = rel.SHELF_LIFE.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                        else originpnnos = new string[1];
                        info.IM_Pnno_OriginPnno = originpnnos.Length > 0 ? originpnnos[0] : "";
                        info.IM_Pnno_OriginName = originpnnos.Length > 1 ? originpnnos[1] : "";
                    }
                }
                // Checks run in order: pono, vendor, then that the vendor exists. The first
                // failure records the row and moves on, so the row never reaches validList.
                if (string.IsNullOrEmpty(info.IM_Pono))
                {
                    result.Add(JsonConvert.SerializeObject(info) + "||导入失败,pono为空");
                    continue;
                }
                if (string.IsNullOrEmpty(info.IM_Vendor))
                {
                    result.Add(JsonConvert.SerializeObject(info) + "||导入失败,Vendor为空");
                    continue;
                }
                var vendorInfo = vendorList.FirstOrDefault(d => d.VENDOR_ID == info.IM_Vendor);
                if (vendorInfo == null)
                {
                    result.Add(JsonConvert.SerializeObject(info) + "||导入失败,供应商" + info.IM_Vendor + "在系统中不存在");
                    continue;
                }

                // New SKUs get fixed pack, lot template and owner IDs. The name, description and
                // spec come from the first row with that part number.
                if (!skuIdList.Contains(info.IM_Pnno) && newSkuList.FirstOrDefault(d => d.SKU_ID == info.IM_Pnno) == null)
                {
                    SkuEditDTO newSku = new SkuEditDTO();
                    newSku.SKU_ID = info.IM_Pnno;
                    newSku.PACK_ID = "TORVARA001";
                    newSku.LOT_TEMPLATE_ID = "TORVARA001";
                    newSku.IS_ACTIVE = "Y";
                    newSku.SKU_NAME = info.IM_Chinese_Name;
                    newSku.SKU_NAME2 = info.IM_Description;
                    newSku.OWNER_ID = "TORVARA001";
                    newSku.SKU_SPEC = info.IM_ME1M_Vendor_No;
                    newSkuList.Add(newSku);
                }
                // A link is added only when neither the existing active links nor this batch
                // already hold the same SKU and vendor pair.
                if (skuRelatedVendorList.FirstOrDefault(d => d.SKU_ID == info.IM_Pnno && d.VENDOR_ID == info.IM_Vendor) == null
                    && newRelatedVendorList.FirstOrDefault(d => d.SKU_ID == info.IM_Pnno && d.VENDOR_ID == info.IM_Vendor) == null)
                {
                    SkuRelatedVendorQueryDTO relatedVendor = new SkuRelatedVendorQueryDTO();
                    relatedVendor.SKU_ID = info.IM_Pnno;
                    relatedVendor.VENDOR_ID = info.IM_Vendor;
                    relatedVendor.VENDOR_NAME = info.IM_Vendor_name;
                    relatedVendor.IS_ACTIVE = "Y";
                    relatedVendor.SKU_NAME = info.IM_Chinese_Name;
                    relatedVendor.SKU_NAME2 = info.IM_Description;
                    relatedVendor.OWNER_ID = "TORVARA001";
                    newRelatedVendorList.Add(relatedVendor);
                }
              
                // Blank GUIDs get a new 32-character hex GUID without dashes.
                if (string.IsNullOrEmpty(info.GUID))
                {
                    info.GUID = Guid.NewGuid().ToString().Replace("-", "");
                }
                validList.Add(info);
            }
            // One failing row aborts the whole save before any write, so the new SKUs and links
            // gathered for good rows are dropped too.
            if (result.Any())
            {
                return result;
            }
            // The outer catch covers failures before the transaction exists, such as resolving
            // services or beginning the transaction.
            try
            {
                var skuRepository = _res.Resolve<CrudRepository<sku>>();
                //全部保存，全局事物

                SkuService _skuService = _res.Resolve<SkuService>();
                // Link inserts, SKU saves, deletes and the new rows all run under this
                // transaction. _unitofWork.Commit must come before scope.Commit so the context's
                // changes are written inside it.
                using (var scope = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        if (newRelatedVendorList.Any())
                        {
                            var relatedVendorRepository = _res.Resolve<CrudRepository<sku_related_vendor>>();
                            List<sku_related_vendor> relatedVendors = AutoMapperTool.Map<List<SkuRelatedVendorQueryDTO>, List<sku_related_vendor>>(newRelatedVendorList);
                            relatedVendorRepository.BatchInsert(relatedVendors.ToArray());
                        }
                        if (newSkuList.Any())
                        {
                            _skuService.SaveSku(newSkuList);
                        }
                     
                        //清除所有当前临时表数据
                        if (type == OPRATION_TYPE_IMPORT)
                            _crud.BatchDelete<item_material>(d => d.GUID != null);
                        else
                        {
                            // The edited row's stored copy is removed before reinserting. If that
                            // row came without a GUID, the loop gave it a fresh one, so nothing
                            // matches and the row is added as new.
                            var guid = list?.FirstOrDefault()?.GUID;
                            _crud.BatchDelete<item_material>(d => d.GUID == guid);
                        }

                        #region 批量插入物料信息
                        if (validList.Any())
                        {
                            List<item_material> resultitem_material = new List<item_material>();

                            // The mapped entities are only added to the context here. They are
                            // written by the Commit below.
                            resultitem_material = AutoMapperTool.Map<List<item_materialEditDTO>, List<item_material>>(validList);
                        
                            _unitofWork.DataContext.item_material.AddRange(resultitem_material);
                        }
                        #endregion
                        _unitofWork.Commit();
                        scope.Commit();

                       
                    }
                    catch (Exception ex)
                    {
                        // The message always serializes the first input row, whichever step
                        // failed. Unlike the validation entries, it is wrapped in a nested list.
                        // The transaction is rolled back before returning.
                        result.Add(new List<object>() { JsonConvert.SerializeObject(list?.FirstOrDefault()) + "||操作失败,异常信息:" + ex.Message });
                        scope.Rollback();
                        return result;
                    }
                }
            }

            catch (Exception ex)
            {
                // This catch adds an entry of the same shape. No transaction exists to roll back
                // at this point.
                result.Add(new List<object>() { JsonConvert.SerializeObject(list?.FirstOrDefault()) + "||操作失败,异常信息:" + ex.Message });
            }
            return result;
        }



        /// <summary>
        /// Loads one item_material by ID and maps it to the edit DTO.
        /// </summary>
        public item_materialEditDTO Get(string Id)
        {
            return AutoMapperTool.Map<item_material, item_materialEditDTO>(_crud.GetByID<item_material>(Id)); ;
        }
    }
}
