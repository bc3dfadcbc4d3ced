/*
 * Manages sku_store rows, each tying an owner's SKU to a customer and identified by a GUID string.
 * Saving first checks the required ids, then checks that the owner, SKU and customer exist and
 * fills in any blank names. It reuses the GUID of an existing row for the same triple, then
 * inserts or updates and commits. Import sends each item through the same triple lookup and save,
 * and collects the failures instead of stopping. Listing and single fetches go through the generic
 * base-data helper, and delete removes rows by GUID.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.SkuManage
{
    public class SkuStoreService : BaseService, ISkuStoreService
    {
        IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SkuStoreService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork, CrudRepositoryBase repo, BaseDataServiceEx baseDataEx)
        {
            this._unity = unity;
            this._unitofWork = unitofWork;
            this._repo = repo;
            this._baseDataEx = baseDataEx;
        }
        CrudRepositoryBase _repo;

        BaseDataServiceEx _baseDataEx;

        public List<SkuStoreQueryDTO> GetSkuStoreListByParam(SearchParameters searchParameters)
        {
            var entity = _baseDataEx.GetQueryModeList<sku_store, SkuStoreQueryDTO>(searchParameters);
            return entity;
        }

        public SkuStoreEditDTO GetSkuStoreInformation(string id)
        {
            return _baseDataEx.GetEditModel<sku_store, SkuStoreEditDTO>(id);
        }


        public void DeleteSkuStore(List<string> ids)
        {
            // Every row whose GUID is in the list is removed; an empty list matches nothing. The
            // delete is committed at once.
            _repo.Delete<sku_store>(d => ids.Contains(d.GUID));
            _unitofWork.Commit(true);
        }

        public string SaveSkuStore(SkuStoreEditDTO data)
        {
            // CheckDataIsExists may fill data.GUID from an existing row, so it must run before the
            // GUID is generated below; otherwise a second row would be inserted for the same
            // owner, SKU and customer.
            CheckSkuStoreInfo(data);
            CheckDataIsExists(data);
            // A blank status becomes the name of CommonStatus.New.
            data.SKU_STORE_STATUS = string.IsNullOrEmpty(data.SKU_STORE_STATUS) ? CommonStatus.New.ToString() : data.SKU_STORE_STATUS;
            // The "N" format gives 32 hex digits with no hyphens.
            data.GUID = string.IsNullOrEmpty(data.GUID) ? Guid.NewGuid().ToString("N") : data.GUID;
            // A newly generated GUID finds no row and leads to an insert; a GUID supplied by the
            // caller that matches no row is also inserted under that GUID.
            var sku = _repo.GetByID<sku_store>(data.GUID);
            if (sku == null)
            {
                sku = WmsAutoMapper.Mapper.Map<SkuStoreEditDTO, sku_store>(data);
                this.AutoFillModelData(sku);
                CommonMethod.ConvertNULL(sku);
                _repo.Insert(sku);
            }
            else
            {
                // The creation fields are saved before mapping and put back after the fill,
                // because both steps could overwrite them on an update.
                string CREATED_BY = sku.CREATED_BY;
                DateTime? CREATED_DATE = sku.CREATED_DATE;
                WmsAutoMapper.Mapper.Map(data, sku);
                this.AutoFillModelData(sku);
                sku.CREATED_BY = CREATED_BY;
                sku.CREATED_DATE = CREATED_DATE;
                CommonMethod.ConvertNULL(sku);
                _repo.Update(sku);
            }
            _unitofWork.Commit(true);

            // Returns the GUID the row was saved under, whether it was new, reused or supplied by
            // the caller.
            return data.GUID;
        }

        private void CheckSkuStoreInfo(SkuStoreEditDTO data)
        {
            // The checks run in order, and the first blank id throws a BusinessException, so later
            // fields are not checked.
            if (string.IsNullOrEmpty(data.OWNER_ID)) { throw new BusinessException(C.R("OWNER_ID") + C.R("IS_NOT_NULL")); }
            if (string.IsNullOrEmpty(data.SKU_ID)) { throw new BusinessException(C.R("SKU_ID") + C.R("IS_NOT_NULL")); }
            if (string.IsNullOrEmpty(data.CUSTOMER_ID)) { throw new BusinessException(C.R("CUSTOMER_ID") + C.R("IS_NOT_NULL")); }
        }

        private void CheckDataIsExists(SkuStoreEditDTO data)
        {
            var oData = this._repo.GetByID<owner>(data.OWNER_ID);
            if (oData == null) { throw new BusinessException(C.R("OWNER_ID") + C.R("不存在")); }
            var skuDate = this._repo.GetByID<sku>(data.OWNER_ID, data.SKU_ID);
            if (skuDate == null) { throw new BusinessException(C.R("SKU_ID") + C.R("不存在")); }
            // Names are copied from the master data only when blank; names supplied by the caller
            // are kept.
            if (string.IsNullOrEmpty(data.SKU_NAME)) { data.SKU_NAME = skuDate.SKU_NAME; }
            var cData = this._repo.GetByID<customer>(data.CUSTOMER_ID);
            if (cData == null) { throw new BusinessException(C.R("CUSTOMER_ID") + C.R("不存在")); }
            if (string.IsNullOrEmpty(data.CUSTOMER_NAME)) { data.CUSTOMER_NAME = cData.CUSTOMER_NAME; }
            // The triple lookup runs only when no GUID was given, so a GUID supplied by the caller
            // is kept even if another row holds the same triple.
            if (string.IsNullOrEmpty(data.GUID))
            {
                var d = _repo.Get<sku_store>(g => g.OWNER_ID == data.OWNER_ID && g.SKU_ID == data.SKU_ID && g.CUSTOMER_ID == data.CUSTOMER_ID);
                if (d != null) { data.GUID = d.GUID; }
            }
        }

        public List<object> ImportSkuStoreInformation(List<object> datas)
        {
            var erStr = new List<object>();
            foreach (var d in datas)
            {
                try
                {
                    // If an item is not a SkuStoreEditDTO, skuStore is null and the next line throws.
                    // That row is then reported as failed instead of stopping the import.
                    var skuStore = d as SkuStoreEditDTO;
                    var existing = _repo.Get<sku_store>(g => g.OWNER_ID == skuStore.OWNER_ID && g.SKU_ID == skuStore.SKU_ID && g.CUSTOMER_ID == skuStore.CUSTOMER_ID);
                    // Unlike CheckDataIsExists, import replaces any incoming GUID whenever a row
                    // with the same triple exists.
                    if (existing != null) { skuStore.GUID = existing.GUID; }
                    // Each save commits on its own, so rows saved before a later failure stay
                    // saved.
                    SaveSkuStore(skuStore);

                }
                catch (Exception ex)
                {
                    // Each failure is recorded as a two-item list of the original item and the
                    // message; a fully successful import returns an empty list.
                    erStr.Add(new List<object>() { d, ex.Message });
                }
            }
            return erStr;
        }
    }
}
