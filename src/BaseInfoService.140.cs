/*
 * Deletes warehouse base data and saves allocate rule details. The data covered is rule
 * configurations, areas, owner receipt, shipping and inventory type settings, owners and SKUs.
 * Most deletions take the first element of each key array as the id. They delete child rows before
 * their parent rows, commit the unit of work once, and then clear the cached entity types. Receipt
 * and shipping type deletion first calls CheckOwnereFlowDelete and throws, deleting nothing, if
 * any type is still referenced by a process. DeleteOwners and DeleteSkuIds handle each item in its
 * own container and unit of work, and return a SyncResult row per item instead of throwing.
 */
using SCM.Contract.Common;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum;
using Quantum.Framework;
using Quantum.Framework.Prototype;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region Rule 策略
        /// <summary>
        /// 删除旋转策略
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeleteRotationRule(List<object[]> keyValues)
        {
            // Only the first element of each key array is read as the rule id. Three key arrays
            // give three ids, and an empty list gives an empty id list, so neither Delete below
            // matches any row.
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // Detail rows go before their header rows, both matched on the same rule id. Both
            // deletions are issued before the single Commit call.
            _rotationRuleDetailCrud.Delete(d => ids.Contains(d.ROTATION_RULE_ID));
            _rotationRuleCrud.Delete(d => ids.Contains(d.ROTATION_RULE_ID));

            _unitofWork.Commit(true);

            // The header and detail caches are cleared only after the commit, so they are refilled
            // from the state after the deletion.
            CacheMethod.ClearCache<rotation_rule>(true);
            CacheMethod.ClearCache<rotation_rule_detail>(true);
        }

        /// <summary>
        /// 删除预配策略
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeletePreallocateRule(List<object[]> keyValues)
        {
            // Same id collection as the rotation rule deletion: element zero of each key array, in
            // list order.
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // Preallocate details are removed ahead of their headers by PREALLOCATE_RULE_ID, and
            // one commit covers both.
            _preallocateRuleDetailCrud.Delete(d => ids.Contains(d.PREALLOCATE_RULE_ID));
            _preallocateRuleCrud.Delete(d => ids.Contains(d.PREALLOCATE_RULE_ID));

            _unitofWork.Commit(true);

            CacheMethod.ClearCache<preallocate_rule>(true);
            CacheMethod.ClearCache<preallocate_rule_detail>(true);
        }

        /// <summary>
        /// 删除分配策略
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeleteAllocateRule(List<object[]> keyValues)
        {
            // An id appearing in two key arrays is added twice. Contains still matches each row
            // once.
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // Allocate rule details go first, then headers, both keyed on ALLOCATE_RULE_ID. The
            // order filter and SKU filter tables written by SaveAllocateRuleDetail are not touched
            // here.
            _allocateRuleDetailCrud.Delete(d => ids.Contains(d.ALLOCATE_RULE_ID));
            _allocateRuleCrud.Delete(d => ids.Contains(d.ALLOCATE_RULE_ID));

            _unitofWork.Commit(true);

            CacheMethod.ClearCache<allocate_rule>(true);
            CacheMethod.ClearCache<allocate_rule_detail>(true);
        }

        /// <summary>
        /// 删除验证策略
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeleteValidationOtRule(List<object[]> keyValues)
        {
            // The ids are validation rule keys, taken from element zero of each key array.
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // The detail delete precedes the header delete. The commit below ends the method with
            // no cache clearing after it.
            _validationOtRuleDetailCrud.Delete(d => ids.Contains(d.VALIDATION_OT_RULE_ID));
            _validationOtRuleCrud.Delete(d => ids.Contains(d.VALIDATION_OT_RULE_ID));

            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 删除QC策略
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeleteQcRule(List<object[]> keyValues)
        {
            // QC rule ids, collected the same way as the other rule deletions.
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // QC details and headers are deleted by QC_RULE_ID and committed together, then both
            // QC caches are cleared.
            _qcRuleDetailCrud.Delete(d => ids.Contains(d.QC_RULE_ID));
            _qcRuleCrud.Delete(d => ids.Contains(d.QC_RULE_ID));
            _unitofWork.Commit(true);

            CacheMethod.ClearCache<qc_rule>(true);
            CacheMethod.ClearCache<qc_rule_detail>(true);
        }
        #endregion
        #region AREA 区域
        public void DeleteArea(List<object[]> keyValues)
        {
            // The raw delete commands go through a CrudRepositoryBase resolved from the container,
            // not through the typed CRUD fields the rule deletions use.
            CrudRepositoryBase crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            // With no keys the loop is skipped and only the cache clearing at the end runs.
            if (keyValues.Count > 0)
            {
                foreach (object[] o in keyValues)
                {
                    // Each key gets its own database transaction, so areas committed before a
                    // failing key stay deleted.
                    using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // For a key array {"A01"}, AREA_DETAIL rows with AREA_ID A01 are
                            // deleted first, then the AREA row with that id.
                            var id = o[0].ToString();
                            var isAreaId = "AREA_ID";
                            CommonMethod.ExecuteDeleteSqlCommand(crudRepositoryBase, "AREA_DETAIL", isAreaId, id);
                            CommonMethod.ExecuteDeleteSqlCommand(crudRepositoryBase, "AREA", isAreaId, id);
                            // The unit of work is committed inside the open transaction, and the
                            // transaction is committed after it.
                            _unitofWork.Commit(true);
                            tran.Commit();
                        }
                        catch (Exception e)
                        {
                            // Rollback undoes only this area. The exception is rethrown, so the
                            // remaining ids are not attempted.
                            tran.Rollback();
                            CacheMethod.ClearCache<area>(true);
                            CacheMethod.ClearCache<area_detail>(true);
                            throw;
                        }
                    }
                }
            }

            // Caches are cleared even when the list is empty, and also when an area fails.
            CacheMethod.ClearCache<area>(true);
            CacheMethod.ClearCache<area_detail>(true);
        }
        #endregion
        /// <summary>
        /// 验证订单类型是否被限单任务流程引用
        /// </summary>
        /// <param name="type"></param>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public string CheckOwnereFlowDelete(string type, List<string> keyValues)
        {
            // Returns a comma-terminated list of descriptions for the types still referenced. Two
            // blocked ids give "DescA,DescB,". An empty result means nothing blocks deletion, and
            // that is also the result for any type other than RP or OP or for an empty key list.
            string msg = string.Empty;
            // A unit of work resolved from the container supplies the data context used for the
            // raw queries and for detecting the provider.
            UnitOfWork<scmwmsContext> unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            foreach (var item in keyValues)
            {
                // RP checks receipt process list rows linked through receipt_process to the given
                // ORPS_GUID. It excludes list rows with PROCESS_STATUS '30' and receipts whose
                // status is 150 or 160.
                if (type == "RP")
                {
                    // The id is placed into the SQL text after passing through ReplaceSQLInject.
                    // The rest of the statement is fixed text.
                    string strSql = $@" SELECT receipt_process_list.GUID
FROM receipt_process_list
LEFT JOIN receipt_process ON receipt_process.RECEIPT_ID = receipt_process_list.RECEIPT_ID
LEFT JOIN RECEIPT ON RECEIPT.RECEIPT_ID = receipt_process.RECEIPT_ID
WHERE receipt_process_list.PROCESS_STATUS != '30'
AND RECEIPT.RECEIPT_STATUS_SC NOT IN ('150', '160')
AND receipt_process.ORPS_GUID = '{item.ReplaceSQLInject()}'";
                    // The row limit syntax depends on the provider: MySQL gets LIMIT 1 and Oracle
                    // gets a rownum condition. Other providers run the query without a limit, and
                    // only whether any row comes back is used.
                    if (unitofWork.DataContext.Database.IsMySql())
                    {
                        strSql = strSql + " LIMIT 1";
                    }
                    else if (unitofWork.DataContext.Database.IsOracle())
                    {
                        strSql = strSql + " AND  rownum <= 1";
                    }

                    // A null table or a table with zero rows counts as the type not being in use.
                    DataTable dt = CommonMethod.GetDataDt(unitofWork.DataContext, strSql);
                    if (null != dt && dt.Rows.Count > 0)
                    {
                        // The description comes from the receipt type setting row. If that row no
                        // longer exists, nothing is added, so this id does not block deletion.
                        var model = _ownerRpSettingCrud.GetByQuery(s => s.ORPS_GUID == item, true).FirstOrDefault();
                        if (null != model)
                        {
                            msg += model.RECEIPT_TYPE_DESCR + ",";
                        }
                    }
                }

                // This check is a separate if, not an else. The type is compared exactly, so "op"
                // or "rp" in lower case matches neither branch.
                if (type == "OP")
                {
                    // The same existence check for shipping: shipping process list rows tied
                    // through shipping_process to the OOPS_GUID, excluding status '30' and orders
                    // in status 150 or 160.
                    string strSql = $@"SELECT shipping_process_list.GUID
FROM shipping_process_list
LEFT JOIN shipping_process ON shipping_process.ORDER_ID = shipping_process_list.ORDER_ID
LEFT JOIN shipping_order ON shipping_order.SHIPPING_ORDER_ID = shipping_process.ORDER_ID
WHERE shipping_process_list.PROCESS_STATUS != '30'
AND shipping_order.ORDER_STATUS_SC NOT IN ('150', '160')  
AND shipping_process.OOPS_GUID = '{item.ReplaceSQLInject()}'";
                    if (unitofWork.DataContext.Database.IsMySql())
                    {
                        strSql = strSql + " LIMIT 1";
                    }
                    else if (unitofWork.DataContext.Database.IsOracle())
                    {
                        strSql = strSql + " AND  rownum <= 1";
                    }

                    DataTable dt = CommonMethod.GetDataDt(unitofWork.DataContext, strSql);
                    if (null != dt && dt.Rows.Count > 0)
                    {
                        // A blocked shipping type contributes its ORDER_TYPE_DESCR followed by a
                        // comma.
                        var model = _ownerOpSettingCrud.GetByQuery(s => s.OOPS_GUID == item, true).FirstOrDefault();
                        if (null != model)
                        {
                            msg += model.ORDER_TYPE_DESCR + ",";
                        }
                    }
                }
            }

            return msg;
        }
        #region 域
        /// <summary>
        /// 删除收货类型
        /// </summary>
        /// <param name="keyValues"></param>
        private void OwnerDelRpSetting(List<object[]> keyValues)
        {
            // Receipt type GUIDs taken from element zero of each key array.
            List<string> ids = new List<string>();
            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // The reference check runs before any delete. A non-empty message is thrown as a plain
            // Exception whose text is the description list, so no rows are removed.
            string msg = CheckOwnereFlowDelete("RP", ids);
            if (!string.IsNullOrEmpty(msg))
            {
                throw new Exception(msg);
            }

            CrudRepository<owner_rp_setting_udf> ownerRpSettingudfCrud = unity.CR(_ownerRpSettingudfCrud);

            // List rows, then the header, then the user-defined field rows for the same ORPS_GUID
            // values, all inside one commit.
            _ownerRpSettingListCrud.Delete(d => ids.Contains(d.ORPS_GUID));
            _ownerRpSettingCrud.Delete(d => ids.Contains(d.ORPS_GUID));
            ownerRpSettingudfCrud.Delete(d => ids.Contains(d.ORPS_GUID));
            _unitofWork.Commit(true);

            // Only the header and list caches are cleared, and the udf repository has no cache
            // call here.
            CacheMethod.ClearCache<owner_rp_setting>(true);
            CacheMethod.ClearCache<owner_rp_setting_list>(true);
        }

        /// <summary>
        /// 删除出库类型
        /// </summary>
        /// <param name="keyValues"></param>
        private void OwnerDelOpSetting(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();
            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // This is the shipping side of the same guard: any OP type still referenced by an open
            // shipping process stops the whole deletion.
            string msg = CheckOwnereFlowDelete("OP", ids);

            if (!string.IsNullOrEmpty(msg))
            {
                throw new Exception(msg);
            }

            CrudRepository<owner_op_setting_udf> ownerOpSettingudfCrud = unity.CR(_ownerOpSettingudfCrud);

            // The shipping type list, header and udf rows are deleted by OOPS_GUID before one
            // commit.
            _ownerOpSettingListCrud.Delete(d => ids.Contains(d.OOPS_GUID));
            _ownerOpSettingCrud.Delete(d => ids.Contains(d.OOPS_GUID));
            ownerOpSettingudfCrud.Delete(d => ids.Contains(d.OOPS_GUID));
            _unitofWork.Commit(true);

            CacheMethod.ClearCache<owner_op_setting>(true);
            CacheMethod.ClearCache<owner_op_setting_list>(true);
        }

        /// <summary>
        /// 删除盘点类型
        /// </summary>
        /// <param name="keyValues"></param>
        private void OwnerDelInvSetting(List<object[]> keyValues)
        {
            // All four repositories are resolved from the container on each call. Unlike the
            // receipt and shipping deletions, there is no reference check before deleting.
            CrudRepository<owner_inv_setting> ownerInvSettingCrud = unity.Resolve<CrudRepository<owner_inv_setting>>();
            CrudRepository<owner_inv_setting_list> ownerInvSettingListCrud = unity.Resolve<CrudRepository<owner_inv_setting_list>>();
            CrudRepository<owner_inv_setting_udf> ownerInvSettingUdfCrud = unity.Resolve<CrudRepository<owner_inv_setting_udf>>();
            CrudRepository<owner_inv_setting_filter> ownerFilterCrud = unity.Resolve<CrudRepository<owner_inv_setting_filter>>();

            List<string> ids = new List<string>();
            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // Udf and filter rows go first, then list rows, then the header, all matched on
            // INV_PS_GUID and committed together.
            ownerInvSettingUdfCrud.Delete(d => ids.Contains(d.INV_PS_GUID));
            ownerFilterCrud.Delete(d => ids.Contains(d.INV_PS_GUID));
            ownerInvSettingListCrud.Delete(d => ids.Contains(d.INV_PS_GUID));
            ownerInvSettingCrud.Delete(d => ids.Contains(d.INV_PS_GUID));
            _unitofWork.Commit(true);

            // All four inventory type caches are cleared after the commit.
            CacheMethod.ClearCache<owner_inv_setting>(true);
            CacheMethod.ClearCache<owner_inv_setting_list>(true);
            CacheMethod.ClearCache<owner_inv_setting_udf>(true);
            CacheMethod.ClearCache<owner_inv_setting_filter>(true);
        }

        /// <summary>
        /// 删除货主接口
        /// </summary>
        /// <param name="ownerids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteOwners(string ownerids)
        {
            List<SyncResult> result = new List<SyncResult>();

            // Owner ids are comma-separated with empty entries dropped, so "O1,,O2" yields O1 and
            // O2. An empty string processes no owners and only clears the caches.
            List<string> listpids = ownerids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The receipt and shipping type settings for every requested owner are loaded once,
            // before the loop. Their GUIDs drive the list-row deletes for each owner.
            List<owner_rp_setting> owner_rp_settings = _ownerRpSettingCrud.GetByQuery(q => listpids.Contains(q.OWNER_ID)).ToList();
            List<owner_op_setting> owner_op_settings = _ownerOpSettingCrud.GetByQuery(q => listpids.Contains(q.OWNER_ID)).ToList();

            foreach (var item in listpids)
            {
                try
                {
                    // A fresh container and unit of work per owner means a failing owner does not
                    // undo owners already committed.
                    IWmsWorkContext tmpUnity = UnityTool.GetUnityContainer();
                    CrudRepository<sku> skuCrud = tmpUnity.Resolve<CrudRepository<sku>>();

                    UnitOfWork<scmwmsContext> unitofWork = tmpUnity.Resolve<UnitOfWork<scmwmsContext>>();

                    // Any SKU row belonging to the owner blocks deletion with a BusinessException
                    // whose message starts with the owner id. The catch below turns it into an N
                    // result.
                    var sku = skuCrud.GetByQuery(q => q.OWNER_ID == item).FirstOrDefault();
                    if (sku != null)
                    {
                        throw new BusinessException(string.Format("{0}," + Quantum.FrameWorkCore.WebUI.C.R("货品中存在引用关系!"), item));
                    }
                    string isOwnerId = "OWNER_ID";
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "OWNER_ALR_SETTING", isOwnerId, item);
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "OWNER_TYPE_SETTING", isOwnerId, item);
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "OWNER_WORK_SETTING", isOwnerId, item);
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "OWNER_WORK_SETTING", isOwnerId, item);
                    // List rows are deleted per setting GUID before the header rows are deleted by
                    // OWNER_ID, because list rows carry only the GUID.
                    foreach (var owner_rp_setting in owner_rp_settings.Where(s => s.OWNER_ID == item))
                    {
                        CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "OWNER_RP_SETTING_LIST", "ORPS_GUID", owner_rp_setting.ORPS_GUID);
                    }
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "OWNER_RP_SETTING", isOwnerId, item);
                    foreach (var owner_op_setting in owner_op_settings.Where(s => s.OWNER_ID == item))
                    {
                        CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "OWNER_OP_SETTING_LIST", "OOPS_GUID", owner_op_setting.OOPS_GUID);
                    }
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "OWNER_OP_SETTING", isOwnerId, item);
                    // The OWNER row is deleted after all its setting tables, and one commit then
                    // covers the whole owner.
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWork, "OWNER", isOwnerId, item);
                    unitofWork.Commit(true);
                    // A successful owner is reported with DATA_ID set to the owner id and IS_OK
                    // "Y". The warehouse and line fields are left empty.
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = item,
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });
                }
                catch (Exception e)
                {
                    // Any exception, business or database, is recorded as IS_OK "N" with its
                    // message. The loop continues with the next owner.
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = item,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                }
            }

            // The caches are cleared once after the loop, whether or not every owner succeeded.
            CacheMethod.ClearCache<owner_op_setting>(true);
            CacheMethod.ClearCache<owner_op_setting_list>(true);
            CacheMethod.ClearCache<owner_rp_setting>(true);
            CacheMethod.ClearCache<owner_rp_setting_list>(true);
            CacheMethod.ClearCache<owner_alr_setting>(true);
            CacheMethod.ClearCache<owner_type_setting>(true);
            CacheMethod.ClearCache<owner_work_setting>(true);
            CacheMethod.ClearCache<owner>(true);
            return result;
        }
        #endregion

        #region 货品

        /// <summary>
        /// 删除货品接口
        /// </summary>
        /// <param name="skuids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteSkuIds(string skuids)
        {
            // Each comma-separated entry has the form owner|^|sku. For example, "O1|^|S1,O2|^|S2"
            // yields the pairs (O1,S1) and (O2,S2).
            List<string> listids = skuids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            List<SyncResult> result = new List<SyncResult>();
            foreach (var item in listids)
            {
                // Both splits run outside the try. An entry without a second part throws at index
                // [1] before any result is recorded for it, and the exception leaves the method.
                string ownerid = item.Split(new string[] { "|^|" }, StringSplitOptions.RemoveEmptyEntries)[0];
                string skuid = item.Split(new string[] { "|^|" }, StringSplitOptions.RemoveEmptyEntries)[1];
                try
                {
                    IWmsWorkContext tmpUnity = UnityTool.GetUnityContainer();
                    CrudRepository<receipt_detail> receiptDetailCrud = tmpUnity.Resolve<CrudRepository<receipt_detail>>();
                    UnitOfWork<scmwmsContext> unitofWorkCenter = tmpUnity.Resolve<UnitOfWork<scmwmsContext>>();

                    // Any receipt detail that uses the owner and SKU pair blocks deletion. The
                    // message starts with the owner and SKU, separated by a comma.
                    var receiptDetail = receiptDetailCrud.GetByQuery(q => q.OWNER_ID == ownerid && q.SKU_ID == skuid).FirstOrDefault();
                    if (receiptDetail != null)
                    {
                        throw new BusinessException(ownerid + "," + skuid + Quantum.FrameWorkCore.WebUI.C.R(",BaseInfoService_000001"));
                    }

                    // Each delete matches rows on both OWNER_ID and SKU_ID. The SKU child tables
                    // are deleted first and the SKU row last, and one commit covers the pair.
                    List<string> isOwnerIdList = new List<string>() { "OWNER_ID", "SKU_ID" };
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWorkCenter, "SKU_UDF", isOwnerIdList, new List<string>() { ownerid, skuid });
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWorkCenter, "SKU_RULE", isOwnerIdList, new List<string>() { ownerid, skuid });
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWorkCenter, "SKU_REPLENISHMENT", isOwnerIdList, new List<string>() { ownerid, skuid });
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWorkCenter, "SKU_PACK", isOwnerIdList, new List<string>() { ownerid, skuid });
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWorkCenter, "SKU_LOC", isOwnerIdList, new List<string>() { ownerid, skuid });
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWorkCenter, "SKU_BARCODE", isOwnerIdList, new List<string>() { ownerid, skuid });
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWorkCenter, "SKU_ALIAS", isOwnerIdList, new List<string>() { ownerid, skuid });
                    CommonMethod.ExecuteDeleteSqlCommand(unitofWorkCenter, "SKU", isOwnerIdList, new List<string>() { ownerid, skuid });
                    unitofWorkCenter.Commit(true);
                    // DATA_ID reports the pair as owner,sku, so O1|^|S1 comes back as "O1,S1" with
                    // IS_OK "Y".
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = ownerid + "," + skuid,
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });
                }
                catch (Exception e)
                {
                    // A failed pair is recorded with IS_OK "N" and the exception message, and the
                    // next entry is still processed.
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = ownerid + "," + skuid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                }
            }
            return result;
        }
        #endregion

        /// <summary>
        /// 保存分配规则明细
        /// </summary>
        /// <param name="DetailDto"></param>
        /// <param name="orderfilter"></param>
        /// <param name="skufilter"></param>
        public void SaveAllocateRuleDetail(AllocateRuleDetailEditDTO DetailDto, string orderfilter, string skufilter)
        {
            // The local unity and _unitofWork hide the class members, so every change in this
            // method is committed through this locally resolved unit of work.
            var unity = UnityTool.GetUnityContainer();
            var cache = CacheManager.GetCache();
            var wareHouseInfo = CommonHelper.GetWarehouseFromSession();
            var allocateruledetailcrud = unity.Resolve<CrudRepository<allocate_rule_detail>>();
            var _unitofWork = unity.Resolve<global::Quantum.FrameWorkCore.EFEx.UnitOfWork<global::SCM.WMS7.Model.Models.scmwmsContext>>();
            var allocateruleorderfiltercrud = unity.Resolve<CrudRepository<allocate_rule_order_filter>>();
            var allocateruleskufiltercrud = unity.Resolve<CrudRepository<allocate_rule_sku_filter>>();

            // The detail is looked up by ALLOCATE_RULE_ID and LINE_ID. If it exists, the DTO is
            // mapped onto it and it is updated; otherwise a new row is mapped and inserted.
            // AutoFillModelData runs in both cases.
            allocate_rule_detail model = allocateruledetailcrud.GetByID(DetailDto.ALLOCATE_RULE_ID, DetailDto.LINE_ID);
            if (model != null)
            {
                WmsAutoMapper.Mapper.Map(DetailDto, model);
                AutoFillModelData(model);
                allocateruledetailcrud.Update(model);
            }
            else
            {
                model = new allocate_rule_detail();
                WmsAutoMapper.Mapper.Map(DetailDto, model);
                AutoFillModelData(model);
                allocateruledetailcrud.Insert(model);
            }
            var userinfo = UserContext.GetLoginUser();



            // Order filters are replaced only when the string is non-empty. Null or empty leaves
            // the existing filters, while "[]" deletes them and adds none.
            if (!string.IsNullOrEmpty(orderfilter))
            {

                allocateruleorderfiltercrud.Delete(d => d.ALLOCATE_RULE_ID == DetailDto.ALLOCATE_RULE_ID && d.LINE_ID == DetailDto.LINE_ID);
                // The JSON is an array of ConstraintSetValue objects, and each element becomes one
                // filter row.
                List<ConstraintSetValue> OrderFilter = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderfilter);
                if (OrderFilter != null && OrderFilter.Count > 0)
                {
                    List<allocate_rule_order_filter> _List = new List<allocate_rule_order_filter>();
                    // SEQ_NO keeps array order starting at 1, so a three-element array gives 1, 2
                    // and 3.
                    decimal _SEQNO = 1;
                    foreach (ConstraintSetValue _model in OrderFilter)
                    {
                        allocate_rule_order_filter _AllocateRuleOrderFilter = new allocate_rule_order_filter();
                        // The warehouse comes from the session, and WH_ID falls back to an empty
                        // string when there is none.
                        _AllocateRuleOrderFilter.WH_ID = wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty;
                        // The "N" format gives 32 hex digits without hyphens.
                        _AllocateRuleOrderFilter.GUID = Guid.NewGuid().ToString("N");
                        _AllocateRuleOrderFilter.ALLOCATE_RULE_ID = DetailDto.ALLOCATE_RULE_ID;
                        _AllocateRuleOrderFilter.LINE_ID = DetailDto.LINE_ID;
                        _AllocateRuleOrderFilter.SEQ_NO = _SEQNO;
                        _AllocateRuleOrderFilter.OPERATOR = _model.op;
                        _AllocateRuleOrderFilter.FILTER_TABLE = _model.tableValueSC;
                        _AllocateRuleOrderFilter.FILTER_FIELD = _model.filedValue;
                        _AllocateRuleOrderFilter.GROUP = _model.group;
                        _AllocateRuleOrderFilter.LOGIC = _model.logic;
                        _AllocateRuleOrderFilter.FILTER_VALUE = _model.val;
                        AutoFillModelData(_AllocateRuleOrderFilter);
                        CommonMethod.ConvertNULL(_AllocateRuleOrderFilter, true);
                        _List.Add(_AllocateRuleOrderFilter);
                        _SEQNO++;
                    }
                    // The new rows are added directly to the context set, and the shared Commit
                    // below writes them.
                    _unitofWork.DataContext.allocate_rule_order_filter.AddRange(_List);
                }
            }

            if (!string.IsNullOrEmpty(skufilter))
            {

                // SKU filters follow the same replacement rule: delete for this rule line only
                // when a non-empty string was passed, then insert the parsed entries.
                allocateruleskufiltercrud.Delete(d => d.ALLOCATE_RULE_ID == DetailDto.ALLOCATE_RULE_ID && d.LINE_ID == DetailDto.LINE_ID);

                List<ConstraintSetValue> SkuFilter = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(skufilter);
                if (SkuFilter != null && SkuFilter.Count > 0)
                {
                    List<allocate_rule_sku_filter> _List = new List<allocate_rule_sku_filter>();
                    // Numbering restarts at 1 for SKU filters, separate from the order filter
                    // sequence.
                    decimal _SEQNO = 1;
                    foreach (ConstraintSetValue _model in SkuFilter)
                    {
                        allocate_rule_sku_filter _AllocateRuleSkuFilter = new allocate_rule_sku_filter();
                        _AllocateRuleSkuFilter.WH_ID = wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty;
                        _AllocateRuleSkuFilter.GUID = Guid.NewGuid().ToString("N");
                        _AllocateRuleSkuFilter.ALLOCATE_RULE_ID = DetailDto.ALLOCATE_RULE_ID;
                        _AllocateRuleSkuFilter.LINE_ID = DetailDto.LINE_ID;
                        _AllocateRuleSkuFilter.SEQ_NO = _SEQNO;
                        _AllocateRuleSkuFilter.OPERATOR = _model.op;
                        _AllocateRuleSkuFilter.FILTER_TABLE = _model.tableValueSC;
                        _AllocateRuleSkuFilter.FILTER_FIELD = _model.filedValue;
                        _AllocateRuleSkuFilter.GROUP = _model.group;
                        _AllocateRuleSkuFilter.LOGIC = _model.logic;
                        _AllocateRuleSkuFilter.FILTER_VALUE = _model.val;
                        AutoFillModelData(_AllocateRuleSkuFilter);
                        CommonMethod.ConvertNULL(_AllocateRuleSkuFilter, true);
                        _List.Add(_AllocateRuleSkuFilter);
                        _SEQNO++;
                    }
                    _unitofWork.DataContext.allocate_rule_sku_filter.AddRange(_List);
                }
            }

            // One commit covers the detail upsert and both filter replacements.
            _unitofWork.Commit(true);

            // The detail and both filter caches are cleared after the commit.
            CacheMethod.ClearCache<allocate_rule_detail>(true);
            CacheMethod.ClearCache<allocate_rule_order_filter>(true);
            CacheMethod.ClearCache<allocate_rule_sku_filter>(true);
        }
    }
}
