/*
 * Manages product barcodes kept in two tables: one sku_barcode row per owner and product, whose
 * non-key properties hold barcode strings, and the sku_barcode_list table with one row per owner,
 * product and barcode. Single saves insert or update a list row through the Create/Edit helpers,
 * which validate, map and fill common fields. Batch paths preload the existing rows for the
 * input's owner and product sets once and then match them in memory. Deletes remove list rows and,
 * for rows flagged IS_SKU_BARCODE "Y", blank every matching barcode property on that owner and
 * product's sku_barcode row through reflection. Most results are reported per item as SyncResult
 * with IS_OK "Y" or "N".
 */
using AutoMapper;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DBHelper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utilities.JsonHelper;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.QueryModel;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class SkuBarcodeService : BaseService, ISkuBarcodeService
    {
        /// <summary>
        /// Used only to run the parameterised list query that maps entities to DTOs.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        /// <summary>
        /// Commits tracked changes and exposes the data context, which Delete and
        /// BatchSaveSkuBarcode use to open explicit transactions.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// The work context handed to CommonMethod.AutoFillModelData when common fields are filled.
        /// </summary>
        private IWmsWorkContext _unity;
        private UdfMethod _udfmethod;

        /// <summary>
        ///构造方法（可进行附加注入）
        /// </summary>
        public SkuBarcodeService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitOfWork, IWmsWorkContext unity, UdfMethod udfmethod)
        {
            this._baseDataEx = baseDataEx;
            this._crud = crud;
            this._unitofWork = unitOfWork;
            this._udfmethod = udfmethod;
            this._unity = unity;
        }

        /// <summary>
        /// 自动填充LogModel表中的各公共属性
        /// </summary>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // Common fields are filled in two passes: first by CommonMethod from the injected work
            // context, then by BaseService's own AutoFillModelData.
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// Takes comma-separated GUIDs with empty entries dropped, so "a,,b" yields two ids. Each
        /// found list row is deleted in its own transaction and gets one SyncResult. GUIDs with no
        /// stored row produce no result, so the result count can be lower than the id count, and an
        /// empty input returns an empty list.
        /// </summary>
        public List<SyncResult> Delete(string ids)
        {
            List<string> guidList = ids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            List<SyncResult> syncResults = new List<SyncResult>();
            var list = _crud.GetByQuery<sku_barcode_list>(q => guidList.Contains(q.GUID));
            if (list.Any())
            {
                // Owner and product sets bring every barcode row for these rows in one query; the
                // cross product can return extra rows, which the pair match below ignores.
                var ownerids = list.Select(s => s.OWNER_ID).Distinct().ToList();
                var skuids = list.Select(s => s.SKU_ID).Distinct().ToList();
                var barcodeList = _crud.GetByQuery<sku_barcode>(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID));
                // Every sku_barcode property except the key, the audit fields and the "sku"
                // navigation is treated as a barcode slot and compared by its string value.
                List<System.Reflection.PropertyInfo> property = typeof(sku_barcode).GetProperties()?.Where(w => !new string[] { "WH_ID", "OWNER_ID", "SKU_ID", "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE", "sku" }.Contains(w.Name)).ToList();
                foreach (var guidItem in list)
                {
                    // Records each blanked slot with its old value so that a failed delete can put
                    // the in-memory row back.
                    var blanked = new List<(System.Reflection.PropertyInfo Prop, sku_barcode Row, object Val)>();
                    // One transaction per list row, so a failure rolls back only that row's delete
                    // and slot changes.
                    var transaction = _unitofWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        if (guidItem.IS_SKU_BARCODE == "Y")
                        {
                            var culumnNo = barcodeList.FirstOrDefault(f => f.OWNER_ID == guidItem.OWNER_ID && f.SKU_ID == guidItem.SKU_ID);
                            if (culumnNo != null)
                            {
                                foreach (var item in property)
                                {
                                    var val = item.GetValue(culumnNo);
                                    // Every slot equal to the barcode is cleared, not only the
                                    // first; if two properties both hold "X" and the barcode is
                                    // "X", both become empty.
                                    if (val != null && val.ToString() == guidItem.BARCODE)
                                    {
                                        blanked.Add((item, culumnNo, val));
                                        // Slots are cleared to string.Empty, not null.
                                        item.SetValue(culumnNo, string.Empty);
                                    }
                                }
                            }
                        }

                        // The list row is removed by GUID, then the unit of work saves the blanked
                        // slots before the transaction commits.
                        CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SKU_BARCODE_LIST", "GUID", guidItem.GUID);
                        _unitofWork.Commit();
                        transaction.Commit();

                        syncResults.Add(new SyncResult() { IS_OK = "Y" });
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback();
                        // Restores the blanked values on the shared barcodeList rows so later
                        // iterations start from the values held before this row.
                        foreach (var b in blanked) b.Prop.SetValue(b.Row, b.Val);
                        syncResults.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e.Message });
                    }
                    finally
                    {
                        transaction.Dispose();
                    }
                }

            }
            return syncResults;
        }

        /// <summary>
        /// Returns an empty string on success or the first exception's message. All rows go through
        /// one Commit with no explicit transaction.
        /// </summary>
        public string DeleteByList(List<SkuBarcodeListQueryDTO> list)
        {
            // Owner, product and barcode sets narrow the query; a row is then kept only when its
            // owner, product and barcode all match the same input item.
            var skuIds = list.Select(n => n.SKU_ID);
            var ownerIds = list.Select(n => n.OWNER_ID);
            var skuBarcodeList = list.Select(n => n.BARCODE);
            string errMsg = string.Empty;
            try
            {
                // Barcode rows for every owner and product in the input, matched to each list row
                // by pair below.
                var barcodeList = _crud.GetByQuery<sku_barcode>(q => ownerIds.Contains(q.OWNER_ID) && skuIds.Contains(q.SKU_ID));
                List<System.Reflection.PropertyInfo> property = typeof(sku_barcode).GetProperties()?.Where(w => !new string[] { "WH_ID", "OWNER_ID", "SKU_ID", "CREATED_BY", "CREATED_DATE", "UPDATED_BY", "UPDATED_DATE", "sku" }.Contains(w.Name)).ToList();
                // The database query can return rows mixing fields from different input items; for
                // input (A,P1,X) and (B,P2,Y) it could return (A,P2,Y), which the in-memory Where
                // drops because no single item matches all three.
                var matchedRows = _crud.GetByQuery<sku_barcode_list>(q => skuIds.Contains(q.SKU_ID) && ownerIds.Contains(q.OWNER_ID) && skuBarcodeList.Contains(q.BARCODE)).Where(r => list.Any(n => n.OWNER_ID == r.OWNER_ID && n.SKU_ID == r.SKU_ID && n.BARCODE == r.BARCODE)).ToList();
                foreach (var skuBarcodeListItem in matchedRows)
                {
                    // Only list rows flagged "Y" clear slots on the barcode row.
                    if (skuBarcodeListItem.IS_SKU_BARCODE == "Y")
                    {
                        var culumnNo = barcodeList.FirstOrDefault(f => f.OWNER_ID == skuBarcodeListItem.OWNER_ID && f.SKU_ID == skuBarcodeListItem.SKU_ID);
                        if (culumnNo != null)
                        {
                            foreach (var item in property)
                            {
                                var val = item.GetValue(culumnNo);
                                if (val != null && val.ToString() == skuBarcodeListItem.BARCODE)
                                {
                                    item.SetValue(culumnNo, string.Empty);
                                }
                            }
                        }
                    }
                }

                // Only matched rows flagged "Y" are deleted; matched rows flagged "N" stay in the
                // table.
                var matchedGuids = matchedRows.Where(r => r.IS_SKU_BARCODE == "Y").Select(r => r.GUID).ToList();
                _crud.BatchDelete<sku_barcode_list>(q => matchedGuids.Contains(q.GUID));
                // Persists the pending changes; any exception inside the try becomes the returned
                // message instead of propagating.
                _unitofWork.Commit();

            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }
            return errMsg;
        }
        /// <summary>
        /// 根据条件得到SkuBarcodeList集合
        /// </summary>
        /// <returns></returns>
        public List<SkuBarcodeListQueryDTO> GetSkuBarcodeListByParam(SearchParameters seachParameters)
        {
            // Filtering and mapping to SkuBarcodeListQueryDTO are done by the base data service.
            return this._baseDataEx.GetQueryModeList<sku_barcode_list, SkuBarcodeListQueryDTO>(seachParameters);
        }

        #region 条码组
        /// <summary>
        /// 条码导入，先导入到sku_barcode_list表中。
        /// </summary>
        /// <param name="barcodedtoList"></param>
        /// <returns></returns>
        public List<object> ImportSkuBarcode(List<SkuBarcodeListQueryDTO> barcodedtoList)
        {
            var errorMsgList = new List<object>();
            foreach (SkuBarcodeListQueryDTO barcodedto in barcodedtoList)
            {
                // Every imported row is forced to flag "N" and source "Warehouse", overwriting
                // whatever the caller sent, before being saved one by one.
                barcodedto.IS_SKU_BARCODE = "N";
                barcodedto.BARCODE_FROM = "Warehouse";

                var result = this.SaveSkuBarcode(barcodedto);
                if (result.IS_OK == "N")
                {
                    // Each failure is stored as a two-item list of the DTO and its message; an
                    // empty return means every row saved.
                    errorMsgList.Add(new List<object>() { barcodedto, result.ERROR_MSG });
                }
            }
            return errorMsgList;
        }

        /// <summary>
        /// Saves one barcode row: an update when its GUID names a stored row, else an insert. With
        /// flag, an identical owner/product/barcode row already stored rejects the insert. Any
        /// failure comes back as IS_OK "N" with its message.
        /// </summary>
        public SyncResult SaveSkuBarcode(SkuBarcodeListQueryDTO barcodedto, WHConfigQueryDTO wh = null, bool flag = true)
        {
            try
            {
                // With wh set, the container comes from that warehouse config, which is passed by
                // ref; the crud and unit of work below come from this container, not from the
                // injected fields.
                IWmsWorkContext unityInDB = wh != null ? UnityTool.GetUnityContainer(ref wh) : UnityTool.GetUnityContainer();
                CrudRepositoryBase crud = unityInDB.Resolve<CrudRepositoryBase>();
                var editDto = CommonMethod.MapData(barcodedto, new SkuBarcodeListEditDTO());
                // An empty GUID skips the lookup and goes straight to the insert path.
                var model = string.IsNullOrEmpty(barcodedto.GUID) ? null : crud.GetByID<sku_barcode_list>(barcodedto.GUID);
                if (model == null)
                {
                    // The duplicate check runs only on the insert path and only when flag is true;
                    // updates are never checked.
                    if (flag && crud.GetByQuery<sku_barcode_list>(s => s.OWNER_ID == barcodedto.OWNER_ID && s.SKU_ID == barcodedto.SKU_ID && s.BARCODE == barcodedto.BARCODE).Any())
                    {
                        return new SyncResult { IS_OK = "N", ERROR_MSG = string.Format(C.R("SkuManage_000709"), barcodedto.OWNER_ID, barcodedto.SKU_ID, barcodedto.BARCODE) };
                    }
                    // CreateSkuBarcodeList assigns a fresh GUID, so a supplied GUID that matched
                    // no row is replaced, and DATA_ID returns the new value.
                    model = CreateSkuBarcodeList(editDto);
                    crud.Insert(model);
                }
                else
                {
                    // EditSkuBarcodeList keeps the stored GUID while copying the DTO's fields onto
                    // the row.
                    crud.Update(EditSkuBarcodeList(editDto, model));
                }
                // Each call commits on its own, so an import of many rows commits row by row.
                unityInDB.Resolve<UnitOfWork<scmwmsContext>>().Commit();
                return new SyncResult { IS_OK = "Y", DATA_ID = model.GUID };
            }
            catch (Exception ex)
            {
                return new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message };
            }
        }

        public List<SyncResult> ApiSaveSkuBarcode(List<SkuBarcodeApiEditDTO> barcodeList, WHConfigQueryDTO wh)
        {
            // Calls with flag left at true, so duplicates of stored owner/product/barcode rows are
            // rejected.
            return SaveSkuBarcodeList(barcodeList, wh);
        }
        /// <summary>
        /// Adds list rows in bulk with one Commit. A null or empty list returns a single "N"
        /// result. Items with an empty owner or product, or whose product is not found, are skipped
        /// with no result, so results do not line up one to one with the input.
        /// </summary>
        public List<SyncResult> SaveSkuBarcodeList(List<SkuBarcodeApiEditDTO> barcodeList, WHConfigQueryDTO wh = null, bool flag = true)
        {
            List<SyncResult> listSyncResult = new List<SyncResult>();
            IWmsWorkContext unityInDB = null;

            if (wh != null)
            {
                unityInDB = UnityTool.GetUnityContainer(ref wh);
            }
            else
            {
                unityInDB = UnityTool.GetUnityContainer();
            }
            CrudRepositoryBase crud = unityInDB.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> unitofWork = unityInDB.Resolve<UnitOfWork<scmwmsContext>>();

            if (barcodeList != null && barcodeList.Count > 0)
            {
                // When this setting's value is "Y", a barcode already stored under any owner or
                // product rejects the item.
                var setting = CacheMethod.GetSysSetting("SYS-10107", unityInDB);
                List<string> barList = new List<string>();
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE == "Y")
                {
                    List<string> codeList = barcodeList.Select(x => x.BARCODE).ToList();
                    List<sku_barcode_list> skuBarList = crud.GetByQuery<sku_barcode_list>(n => codeList.Contains(n.BARCODE), true, false);
                    if (skuBarList != null)
                    {
                        barList = skuBarList.Select(x => x.BARCODE).ToList();
                    }
                }

                // The owner, product and barcode sets each load all matching rows in one query, so
                // the loop below needs no further database reads.
                List<string> ownerid = barcodeList.Select(s => s.OWNER_ID).Distinct().ToList();
                List<string> skuid = barcodeList.Select(s => s.SKU_ID).Distinct().ToList();
                List<string> barcodeid = barcodeList.Select(s => s.BARCODE).Distinct().ToList();

                var Skulist = crud.GetByQuery<sku>(q => ownerid.Contains(q.OWNER_ID) && skuid.Contains(q.SKU_ID));
                var skuBarcode = crud.GetByQuery<sku_barcode_list>(s => ownerid.Contains(s.OWNER_ID) && skuid.Contains(s.SKU_ID) && barcodeid.Contains(s.BARCODE));
                List<sku_barcode_list> addbarcodeList = new List<sku_barcode_list>();
                foreach (var barcodeItem in barcodeList)
                {
                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE == "Y" && barList != null && barList.Count > 0 && barList.Contains(barcodeItem.BARCODE))
                    {
                        listSyncResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("SkuManage_000707") + barcodeItem.BARCODE + C.R("SkuManage_000708") });
                        continue;
                    }

                    // Sets the flag on the caller's own DTO before it is copied.
                    barcodeItem.IS_SKU_BARCODE = "N";
                    var barcodedto = CommonMethod.MapData(barcodeItem, new SkuBarcodeListQueryDTO());
                    if (!string.IsNullOrEmpty(barcodedto.OWNER_ID) && !string.IsNullOrEmpty(barcodedto.SKU_ID))
                    {

                        // The product row supplies the names copied onto the new list row.
                        var sku = Skulist.Where(s => s.OWNER_ID == barcodedto.OWNER_ID && s.SKU_ID == barcodedto.SKU_ID).FirstOrDefault();
                        if (sku != null)
                        {
                            if (flag)
                            {
                                // Checked only when flag is true, against rows stored before this
                                // call.
                                var list = skuBarcode.Where(s => s.OWNER_ID == barcodedto.OWNER_ID && s.SKU_ID == barcodedto.SKU_ID && s.BARCODE == barcodedto.BARCODE).ToList();
                                if (list != null && list.Any())
                                {
                                    listSyncResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = string.Format(C.R("SkuManage_000709"), barcodedto.OWNER_ID, barcodedto.SKU_ID, barcodedto.BARCODE) });
                                    continue;
                                }
                            }

                            sku_barcode_list model = new sku_barcode_list();
                            // A new GUID in "N" format: 32 hex digits with no hyphens.
                            barcodedto.GUID = System.Guid.NewGuid().ToString("N");
                            barcodedto.SKU_NAME = sku.SKU_NAME;
                            barcodedto.SKU_NAME2 = sku.SKU_NAME2;
                            model = new sku_barcode_list();

                            // Mapped and filled, but only added to the context after the loop.
                            WmsAutoMapper.Mapper.Map(barcodedto, model);
                            AutoFillModelData(model);
                            addbarcodeList.Add(model);
                            listSyncResult.Add(new SyncResult { IS_OK = "Y" });
                        }
                    }
                }

                if (addbarcodeList.Count > 0)
                {
                    // All new rows are added in one call; the Commit below saves them, and an
                    // exception from it propagates to the caller.
                    unitofWork.DataContext.sku_barcode_list.AddRange(addbarcodeList);

                }

                unitofWork.Commit();
            }
            else
            {
                listSyncResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("SkuManage_000710") });
            }
            return listSyncResult;
        }
        /// <summary>
        /// 创建SkuBarcode对象
        /// </summary>
        public sku_barcode CreateSkuBarcode(SkuBarcodeEditDTO skuBarcodeEditDto)
        {
            // Validates the owner and product, then maps the DTO onto a new row and fills its
            // common fields; the row is not inserted here.
            CheckValid(skuBarcodeEditDto);
            sku_barcode skuBarcodeModel = new sku_barcode();
            WmsAutoMapper.Mapper.Map(skuBarcodeEditDto, skuBarcodeModel);
            AutoFillModelData(skuBarcodeModel);

            return skuBarcodeModel;
        }
        /// <summary>
        /// 验证
        /// </summary>
        /// <param name="skuBarcodeEditDto"></param>
        private void CheckValid(SkuBarcodeEditDTO skuBarcodeEditDto)
        {
            // Empty owner or product throws BusinessException, which the batch loop turns into an
            // "N" result for that item.
            if (string.IsNullOrEmpty(skuBarcodeEditDto.OWNER_ID)) throw new BusinessException(C.R("Setting_000674"));
            if (string.IsNullOrEmpty(skuBarcodeEditDto.SKU_ID)) throw new BusinessException(C.R("SkuManage_000712"));
        }

        /// <summary>
        /// 创建SkuBarcodeList对象
        /// </summary>
        public sku_barcode_list CreateSkuBarcodeList(SkuBarcodeListEditDTO skuBarcodeListEditDto)
        {
            // Same as the barcode row check, plus a required barcode.
            CheckValid(skuBarcodeListEditDto);

            sku_barcode_list skuBarcodeListModel = new sku_barcode_list();
            WmsAutoMapper.Mapper.Map(skuBarcodeListEditDto, skuBarcodeListModel);
            // The GUID is set after mapping, so any GUID carried by the DTO is replaced.
            skuBarcodeListModel.GUID = Guid.NewGuid().ToString("N");
            AutoFillModelData(skuBarcodeListModel);

            return skuBarcodeListModel;
        }

        /// <summary>
        /// 编辑SkuBarcodeList对象
        /// </summary>
        public sku_barcode_list EditSkuBarcodeList(SkuBarcodeListEditDTO skuBarcodeListEditDto, sku_barcode_list barcodeListModel)
        {
            CheckValid(skuBarcodeListEditDto);
            // The stored GUID is saved before mapping and written back afterwards, so a DTO with
            // an empty or different GUID cannot change the row's key.
            string guid = barcodeListModel.GUID;
            WmsAutoMapper.Mapper.Map(skuBarcodeListEditDto, barcodeListModel);
            barcodeListModel.GUID = guid;
            AutoFillModelData(barcodeListModel);

            return barcodeListModel;
        }

        /// <summary>
        /// 验证
        /// </summary>
        /// <param name="skuBarcodeListEditDto"></param>
        private void CheckValid(SkuBarcodeListEditDTO skuBarcodeListEditDto)
        {
            // Owner, product and barcode must all be non-empty, or BusinessException is thrown
            // before any mapping.
            if (string.IsNullOrEmpty(skuBarcodeListEditDto.OWNER_ID)) throw new BusinessException(C.R("Setting_000674"));
            if (string.IsNullOrEmpty(skuBarcodeListEditDto.SKU_ID)) throw new BusinessException(C.R("SkuManage_000712"));
            if (string.IsNullOrEmpty(skuBarcodeListEditDto.BARCODE)) throw new BusinessException(C.R("SkuManage_000713"));
        }
        #endregion

        #region 条码
        /// <summary>
        /// 批量保存条码
        /// </summary>
        public List<SyncResult> BatchSaveSkuBarcode(List<SkuBarcodeEditDTO> barcodeList, bool isUpdate)
        {
            // Preloads the barcode rows, products and list rows for the input's owners and
            // products. Each item creates or, with isUpdate, extends its barcode row, then saves
            // its list entries; DATA_ID is "owner|product", for example "O1|P1". New rows are
            // inserted in one transaction after the loop.
            List<SyncResult> returnResultList = new List<SyncResult>();
            List<string> ownerIds = barcodeList.Select(p => p.OWNER_ID).Distinct().ToList();
            List<string> skuIds = barcodeList.Select(p => p.SKU_ID).Distinct().ToList();
            List<sku_barcode> oldSkuBarcodeList = _crud.GetByQuery<sku_barcode>(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID));
            List<sku> sylist = _crud.GetByQuery<sku>(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID));
            List<sku_barcode_list> oldSkuBarcodeListList = _crud.GetByQuery<sku_barcode_list>(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID));

            List<sku_barcode_list> addBarcodeRowInfoList = new List<sku_barcode_list>();
            List<sku_barcode> addRowInfoList = new List<sku_barcode>();

            foreach (SkuBarcodeEditDTO skuBarcodeItem in barcodeList)
            {
                try
                {
                    // Rows created earlier in this batch are added to oldSkuBarcodeList, so a
                    // second item with the same owner and product takes the existing-row path.
                    var oldmodel = oldSkuBarcodeList.FirstOrDefault(p => p.OWNER_ID == skuBarcodeItem.OWNER_ID && p.SKU_ID == skuBarcodeItem.SKU_ID);

                    if (oldmodel == null)
                    {
                        // A new barcode row also gets a default list entry whose barcode is the
                        // product ID itself, flagged "Y", appended to the item's list so the loop
                        // below saves it.
                        var newModel = CreateSkuBarcode(skuBarcodeItem);
                        oldSkuBarcodeList.Add(newModel);
                        addRowInfoList.Add(newModel);
                        //SkuBarcodeList
                        SkuBarcodeListEditDTO skuBarcodeListEditDTO = new SkuBarcodeListEditDTO
                        {
                            OWNER_ID = skuBarcodeItem.OWNER_ID,
                            SKU_ID = skuBarcodeItem.SKU_ID,
                            BARCODE = skuBarcodeItem.SKU_ID,
                            BARCODE_FROM = "Warehouse",
                            SKU_NAME = sylist.FirstOrDefault(p => p.OWNER_ID == skuBarcodeItem.OWNER_ID && p.SKU_ID == skuBarcodeItem.SKU_ID)?.SKU_NAME,
                            SKU_NAME2 = sylist.FirstOrDefault(p => p.OWNER_ID == skuBarcodeItem.OWNER_ID && p.SKU_ID == skuBarcodeItem.SKU_ID)?.SKU_NAME2,
                            IS_SKU_BARCODE = "Y"
                        };
                        skuBarcodeItem.SkuBarcodeList.Add(skuBarcodeListEditDTO);
                    }
                    else if (isUpdate)
                    {
                        // Without isUpdate an existing barcode row is left as is, but the item's
                        // list entries are still saved.
                        oldmodel.Extend(skuBarcodeItem);
                    }
                    foreach (var barcodeItem in skuBarcodeItem.SkuBarcodeList)
                    {
                        if (string.IsNullOrEmpty(barcodeItem.SKU_NAME))
                        {
                            barcodeItem.SKU_NAME = sylist.FirstOrDefault(p => p.OWNER_ID == skuBarcodeItem.OWNER_ID && p.SKU_ID == skuBarcodeItem.SKU_ID)?.SKU_NAME;
                        }
                        if (string.IsNullOrEmpty(barcodeItem.SKU_NAME2))
                        {
                            barcodeItem.SKU_NAME2 = sylist.FirstOrDefault(p => p.OWNER_ID == skuBarcodeItem.OWNER_ID && p.SKU_ID == skuBarcodeItem.SKU_ID)?.SKU_NAME2;
                        }
                        // An empty flag defaults to "Y"; any other value is kept.
                        barcodeItem.IS_SKU_BARCODE = string.IsNullOrEmpty(barcodeItem.IS_SKU_BARCODE) ? "Y" : barcodeItem.IS_SKU_BARCODE;

                        // Matches against stored rows plus those created earlier in this batch; an
                        // existing row is changed in place and saved by the later Commit.
                        var oldmodelList = oldSkuBarcodeListList.FirstOrDefault(p => p.OWNER_ID == barcodeItem.OWNER_ID && p.SKU_ID == barcodeItem.SKU_ID && p.BARCODE == barcodeItem.BARCODE);
                        if (oldmodelList == null)
                        {
                            var newModel = CreateSkuBarcodeList(barcodeItem);
                            oldSkuBarcodeListList.Add(newModel);
                            addBarcodeRowInfoList.Add(newModel);
                        }
                        else
                        {
                            EditSkuBarcodeList(barcodeItem, oldmodelList);
                        }
                    }

                    // Reports success for the item only; the rows are not written until the
                    // transaction below.
                    returnResultList.Add(new SyncResult { IS_OK = "Y", DATA_ID = skuBarcodeItem.OWNER_ID + "|" + skuBarcodeItem.SKU_ID });

                }
                catch (Exception e)
                {
                    returnResultList.Add(new SyncResult { IS_OK = "N", DATA_ID = skuBarcodeItem.OWNER_ID + "|" + skuBarcodeItem.SKU_ID, ERROR_MSG = e.Message });
                }
            }

            // Both inserts and the tracked edits commit together; on failure all are rolled back,
            // logged, and every result that reported "Y" is marked as failed.
            using var tran = this._unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                if (addRowInfoList.Any())
                {
                    // Barcode rows are inserted before list rows.
                    _crud.BatchInsert(addRowInfoList.ToArray());
                }

                if (addBarcodeRowInfoList.Any())
                {
                    _crud.BatchInsert(addBarcodeRowInfoList.ToArray());
                }
                _unitofWork.Commit();
                tran.Commit();
            }
            catch (Exception e)
            {
                this._unitofWork.Reset();
                tran.Rollback();
                LogEx.LogError(e.StackTrace);
                // For example, with results Y, N, Y, both "Y" entries become "N" with the commit
                // error, and the "N" entry keeps its own message.
                returnResultList.Where(r => r.IS_OK == "Y").ToList().ForEach(r => { r.IS_OK = "N"; r.ERROR_MSG = e.Message; });
            }

            return returnResultList;
        }

        /// <summary>
        /// 条码转换SkuID
        /// </summary>
        public string GetSkuId(string barcode, string ownerId = null)
        {
            // Finds list rows by exact barcode, optionally limited to one owner.
            var query = _crud.GetQueryableByQuery<sku_barcode_list>(q => q.BARCODE == barcode, false);
            if (!string.IsNullOrEmpty(ownerId))
                query = query.Where(n => n.OWNER_ID == ownerId);
            var skuId = query.Select(n => n.SKU_ID).FirstOrDefault();
            // If no row matches, the barcode itself is returned, so "ABC" with no match yields
            // "ABC"; this agrees with the default list entries whose barcode equals the product
            // ID.
            return skuId ?? barcode;
        }
        #endregion

        //根据查询条件查询符合的Sku_Barcode数据
        public List<sku_barcode> SearchSkuBarcode(SearchParameters seachParameters)
        {
            // Paging and filtering come from the search parameters.
            return _crud.GetByPage<sku_barcode>(seachParameters).ToList();
        }

    }
}
