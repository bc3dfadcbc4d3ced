/*
 * Manages item-to-pallet settings (sku_lpn_setting rows per owner and item, with a pallet code,
 * standard number and tolerance ratio) and uses one of them to work out how many pallets a
 * quantity needs. Saving checks that the referenced codes exist and fills blank display names from
 * the owner, item and vendor tables. It then validates the tolerance ratio and either updates the
 * row held for the owner and item or inserts a new one, committing through the unit of work.
 * Import runs field checks per row and sends each passing row through the same save. Pallet
 * calculation needs Init or InitByContainerType called first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.StorageControl;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.SkuManage
{
    public partial class ContainerSettingsService : BaseService, IContainerSettingsService
    {
        private IWmsWorkContext _unity;
        UnitOfWork<scmwmsContext> _unitofWork;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;

        /// <summary>
        /// Set by Init or InitByContainerType and read by CalcUsedLpnQty; it stays null until one
        /// of them runs, and each call replaces it, so a calculation always uses the setting loaded
        /// most recently on this instance.
        /// </summary>
        private sku_lpn_setting _skuLpnSetting;

        public ContainerSettingsService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork, BaseDataServiceEx baseDataEx, CrudRepositoryBase crud)
        {
            _unity = unity;
            _unitofWork = unitofWork;
            _baseDataEx = baseDataEx;
            _crud = crud;
        }

        public SkuLpnSettingNewEditDTO GetSkuLpnSettingEditDTO(string id)
        {
            // The DTO keeps the row's ID, which SaveSkuLpnSetting later treats as the mark of an
            // edit rather than a new entry.
            var model = _crud.Get<sku_lpn_setting>(x => x.ID == id);
            return model.Map<sku_lpn_setting, SkuLpnSettingNewEditDTO>();
        }

        public WebApiResult SaveSkuLpnSetting(SkuLpnSettingNewEditDTO data, DTO_LOGIN_USER_INFO user)
        {
            //先检验id是否存在
            string ids = CheckIdExsit(data);
            // Any unknown code stops the save before names are filled or anything is written; for
            // example an unknown owner A and vendor V give the message prefixed "A,V".
            if (!string.IsNullOrEmpty(ids))
            {
                return new WebApiResult { ID = data.ID, EXEC_RESULT = "N", ERROR_MSG = ids + "在系统中不存在" };
            }
            var tmpCrud = _unity.Resolve<CrudRepository<sku_lpn_setting>>();

            // Existing rows are matched on owner and item only; this query decides between edit
            // and insert below and, being deferred, runs again for each Any, Count and First call.
            var query = tmpCrud.GetQueryableByQuery(x => x.SKU_ID == data.SKU_ID && x.OWNER_ID == data.OWNER_ID);
            sku_lpn_setting model;

            // Blank display names are filled from the master tables; a code that finds no row
            // leaves the name null instead of failing.
            if (string.IsNullOrWhiteSpace(data.VENDOR_NAME))
            {
                vendor vendor = _unity.Resolve<CrudRepository<vendor>>().Get(x => x.VENDOR_ID == data.VENDORID);
                data.VENDOR_NAME = vendor?.VENDOR_NAME;
            }
            if (string.IsNullOrWhiteSpace(data.OWNER_NAME))
            {
                owner owner = _unity.Resolve<CrudRepository<owner>>().Get(x => x.OWNER_ID == data.OWNER_ID);
                data.OWNER_NAME = owner?.OWNER_NAME;
            }
            if (string.IsNullOrWhiteSpace(data.SKU_NAME))
            {
                sku sku = _unity.Resolve<CrudRepository<sku>>().Get(x => x.SKU_ID == data.SKU_ID);
                data.SKU_NAME = sku?.SKU_NAME;
            }
            // The pallet code is itself an item code, so its name comes from the sku table looked
            // up by LPN_CODE.
            if (string.IsNullOrWhiteSpace(data.LPN_NAME))
            {
                sku sku = _unity.Resolve<CrudRepository<sku>>().Get(x => x.SKU_ID == data.LPN_CODE);
                data.LPN_NAME = sku?.SKU_NAME;
            }
            // Only the digit count of the integer part is limited: 123.45 passes, while 1234.5
            // splits to "1234" and is rejected; a minus sign counts, so -123 is rejected too. Zero
            // skips the check.
            if (data.TOLERANCE_RATIO != 0)
            {
                string[] strList = data.TOLERANCE_RATIO.ToString().Split('.');
                if (strList[0].Length > 3)
                {
                    return new WebApiResult
                    {
                        ID = data.ID,
                        EXEC_RESULT = "N",
                        ERROR_MSG = string.Format("{0}整数部分超长【整数部分最大长度为3】", data.TOLERANCE_RATIO)
                    };
                }
            }
            
            // An ID marks an edit, and an edit is accepted only when a row for the same owner and
            // item already exists.
            if (!string.IsNullOrWhiteSpace(data.ID) && !query.Any())
            {
                return new WebApiResult { ID = data.ID, EXEC_RESULT = "N", ERROR_MSG = "该记录不存在,编辑失败" };
            }
            if (query.Count() > 0)
            {
                if (!string.IsNullOrWhiteSpace(data.ID))
                {
                    // With an ID, any row for this owner and item under another ID is a conflict,
                    // so an edit cannot take over the owner and item pair of a different setting.
                    if (query.Any(c => c.ID != data.ID))
                    {
                        return new WebApiResult
                        {
                            ID = data.ID,
                            EXEC_RESULT = "N",
                            ERROR_MSG = "货主代码，货品代码，供应商代码，托盘代码组合已存在"
                        };
                    }
                }
                // Without an ID, a row already held for this owner and item is updated rather than
                // duplicated, so save and import act as an upsert. The ID is captured before
                // mapping and written back after, so the row keeps its key whatever the DTO
                // carries; created fields are left as stored.
                var existing = query.First();
                string id = existing.ID;
                model = AutoMapperTool.Map(data, existing);
                model.ID = id;
                model.UPDATED_DATE = DateTime.Now;
                model.UPDATED_BY = user.UserName;
                tmpCrud.Update(model);
            }
            else
            {
                // New rows get creator and updater from the same user and a GUID string as key.
                model = data.Map<SkuLpnSettingNewEditDTO, sku_lpn_setting>();
                model.UPDATED_DATE = DateTime.Now;
                model.UPDATED_BY = user.UserName;
                model.CREATED_BY = user.UserName;
                model.CREATED_DATE = DateTime.Now;
                model.ID = Guid.NewGuid().ToString();
                tmpCrud.Insert(model);
            }
            // One commit per save, so an import commits row by row and rows saved before a later
            // failure stay saved.
            _unitofWork.Commit(true);
            return new WebApiResult { ID = model.ID, EXEC_RESULT = "Y", ERROR_MSG = "保存成功" };
        }

        /// <summary>
        /// The codes of the setting that the system does not know, joined with commas: the owner,
        /// the item (for that owner), the pallet code (an item code) and, when given, the vendor.
        /// Empty when all exist.
        /// </summary>
        private string CheckIdExsit(SkuLpnSettingNewEditDTO data)
        {
            var missing = new List<string>();
            if (_crud.Get<owner>(x => x.OWNER_ID == data.OWNER_ID, true) == null)
            {
                missing.Add(data.OWNER_ID);
            }
            if (_crud.Get<sku>(x => x.OWNER_ID == data.OWNER_ID && x.SKU_ID == data.SKU_ID, true) == null)
            {
                missing.Add(data.SKU_ID);
            }
            // The pallet code is checked against all items, not only those of this owner.
            if (_crud.Get<sku>(x => x.SKU_ID == data.LPN_CODE, true) == null)
            {
                missing.Add(data.LPN_CODE);
            }
            if (!string.IsNullOrWhiteSpace(data.VENDORID) && _crud.Get<vendor>(x => x.VENDOR_ID == data.VENDORID, true) == null)
            {
                missing.Add(data.VENDORID);
            }
            // Joining an empty list gives an empty string, which the caller reads as every code
            // existing.
            return string.Join(",", missing);
        }

        /// <summary>
        /// Deletes the settings with these IDs in one commit.
        /// </summary>
        public bool DeleteSkuLpnSettings(List<string> ids)
        {
            // IDs that match no row are skipped; the method returns true whether or not anything
            // was deleted.
            var settings = _crud.GetByQuery<sku_lpn_setting>(x => ids.Contains(x.ID));
            settings.ForEach(x => _crud.Delete(x));
            _unitofWork.Commit(true);
            return true;
        }

        /// <summary>
        /// sku LPN设置导入
        /// </summary>
        /// <param name="paramObjs"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public List<Object> SkuLpnSettingImport(List<SkuLpnSettingNewEditDTO> paramObjs, DTO_LOGIN_USER_INFO user)
        {
            // Each failure is added as a two-item list of the input row and its message; an empty
            // result means every row was saved.
            List<Object> lstErrorData = new List<Object>();
            foreach (var item in paramObjs)
            {
                
                // Checks run in this order and only the first failing check is reported for a row.
                if (string.IsNullOrWhiteSpace(item.OWNER_ID))
                {
                    lstErrorData.Add(new List<Object> { item, "货主代码不能为空!" });
                    continue;
                }

                if (string.IsNullOrWhiteSpace(item.SKU_ID))
                {
                    lstErrorData.Add(new List<Object> { item, "货品代码不能为空!" });
                    continue;
                }

                if (string.IsNullOrWhiteSpace(item.LPN_CODE))
                {
                    lstErrorData.Add(new List<Object> { item, "托盘代码不能为空!" });
                    continue;
                }

                // Zero counts as missing; a negative standard number passes here but makes
                // CalcUsedLpnQty throw once that setting is loaded.
                if (item.STANDARD_NUMBER == 0)
                {
                    lstErrorData.Add(new List<Object> { item, "标准数量不能为空!" });
                    continue;
                }
                if (item.LPN_CODE == item.SKU_ID)
                {
                    lstErrorData.Add(new List<Object> { item, "托盘代码和货品代码不能相同!" });
                    continue;
                }
                
                // Rows that pass still go through every check of the full save (unknown codes,
                // tolerance length, conflicts) and can be rejected there.
                var result = SaveSkuLpnSetting(item, user);
                if (result.EXEC_RESULT != "Y")
                {
                    lstErrorData.Add(new List<Object> { item, result.ERROR_MSG });
                    continue;
                }
            }
            return lstErrorData;
        }

        public void Init(string ownerId, string skuId)
        {
            // If no setting is found and the field is left null, the next CalcUsedLpnQty throws
            // through CheckExist.
            _skuLpnSetting = Get(ownerId, skuId);
        }

        public void InitByContainerType(string ownerId, string lpnCode)
        {
            // Same as Init, but finds the setting by owner and pallet code instead of by item.
            _skuLpnSetting = GetByContainerType(ownerId, lpnCode);
            
        }
        public sku_lpn_setting Get(string ownerId, string skuId)
        {
            Expression<Func<sku_lpn_setting, bool>> conditions = n => n.OWNER_ID == ownerId && n.SKU_ID == skuId;
            var skuLpnSetting = _crud.Get(conditions);
            return skuLpnSetting;
        }
        public sku_lpn_setting GetByContainerType(string ownerId, string lpnCode)
        {
            Expression<Func<sku_lpn_setting, bool>> conditions = n => n.OWNER_ID == ownerId && n.LPN_CODE == lpnCode;
            
            var skuLpnSetting = _crud.Get(conditions);
            return skuLpnSetting;
        }
        public List<sku_lpn_setting> Search(SearchParameters search)
        {
            // A null search or one without query conditions returns an empty list instead of every
            // row, so callers must give at least one condition.
            if (search == null || search.QueryModel.Items.Count == 0)
            {
                return new List<sku_lpn_setting>();
            }
            // Paging goes through the repository's page query; otherwise the conditions filter all
            // rows and every match is returned.
            if (search.PageInfo.IsPaging)
            {
                return _crud.GetByPage<sku_lpn_setting>(search).ToList();
            }
            else
            {
                return _crud.GetQueryableByQuery<sku_lpn_setting>().Where(search.QueryModel).ToList();
            }
        }
        public decimal CalcUsedLpnQty(decimal skuQty)
        {
            // The null check must come first, because the standard-number check reads the setting;
            // together they keep a missing setting or a zero divisor out of the division.
            CheckExist();
            CheckStandardNumberValid();
            // Pallets = ceiling(quantity / (standard number × (1 + tolerance/100))). With standard
            // 10 and tolerance 5 each pallet holds 10.5, so 105 needs 10 pallets and 106 needs 11.
            var executeQuantity = Math.Ceiling(skuQty / (_skuLpnSetting.STANDARD_NUMBER * (1 + (decimal)_skuLpnSetting.TOLERANCE_RATIO / 100)));

            return executeQuantity;
        }

        private void CheckExist()
        {
            if (_skuLpnSetting == null)
            {
                throw new BusinessException(C.R("数据不存在或已删除"));
            }
        }

        private void CheckStandardNumberValid()
        {
            if (_skuLpnSetting.STANDARD_NUMBER <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]必须大于0"), C.R("STANDARD_NUMBER"), _skuLpnSetting.STANDARD_NUMBER));
            }
        }
    }
}
