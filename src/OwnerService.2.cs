/*
 * Saves and deletes owner master data and its per-owner settings: the owner record with its alert
 * and order-work settings, owner type settings, and receipt process settings. The write methods
 * stage changes through _crud or _baseDataEx. Where a commit is shown, they commit through the
 * unit of work and then clear the matching caches. When the data belongs to the PUBLIC owner, they
 * repeat the operation once per warehouse from GetWhList inside a ScopedTask, calling overloads
 * that take the warehouse, the login user and the session id. Deleting receipt settings is guarded
 * by CheckOwnereFlowDelete, which runs raw SQL through HasQueryRows on the context's own
 * connection and transaction.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Query;
using Newtonsoft.Json;
using System.Linq.Expressions;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Utility;
using SCM.RoleManage.DTO;
using Quantum.Framework.Message;
using Quantum.Framework.WebApp;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    public partial class OwnerService : BaseService, IOwnerService
    {
        /// <summary>
        /// Inserts or updates an owner, rewrites its alert settings, and adds any missing
        /// owner-level order-work settings. All of this is committed together, and the method
        /// returns true once the commit and any PUBLIC fan-out have been started.
        /// </summary>
        public bool SaveOwnerAndLotAttr(OwnerEditDTO ownerDTO)
        {
            if (ownerDTO != null)
            {
                var ownerAlrSettingEditList = ownerDTO.OwnerAlrSettingList;
                // The first barcode_rule flagged IS_DEFAULT == "Y" becomes the fallback rule for
                // an owner saved without one. If no such rule exists, the fallback is an empty
                // string.
                var barcoderule = _unity.Resolve<CrudRepository<barcode_rule>>().GetByQuery(s => s.IS_DEFAULT == "Y").FirstOrDefault(); //查询是否存在默认条码
                string barcodernvalue = barcoderule == null ? "" : barcoderule.BARCODE_RULE_ID;

                var owner = _crud.GetByID<owner>(ownerDTO.OWNER_ID);
                if (owner != null)
                {
                    // A change to SERIAL_CONTROL is refused once any inv_serial row exists for
                    // this owner, so serial-controlled stock and the owner flag cannot disagree.
                    // Saving with an unchanged flag skips this query.
                    if (owner.SERIAL_CONTROL != ownerDTO.SERIAL_CONTROL)
                    {
                        var has = _unity.Resolve<CrudRepository<inv_serial>>().GetByQuery(i => i.OWNER_ID == ownerDTO.OWNER_ID).Any(); //货主库存序列
                        if (has)//存在序列库存
                        {
                            //已经存在库存，无法设置序列货主
                            throw new BusinessException(string.Format(C.R("TradePartner_000006")));
                        }
                    }
                    // Copies the DTO onto the entity loaded above instead of creating a new one,
                    // so the update goes through the tracked instance.
                    WmsAutoMapper.Mapper.Map<OwnerEditDTO, owner>(ownerDTO, owner);
                    AutoFillModelData(owner);
                    CommonMethod.ConvertNULL(owner);
                    // The default rule is applied only after mapping, so a rule sent in the DTO
                    // takes precedence over the default.
                    if (string.IsNullOrEmpty(owner.BARCODE_RULE_ID))
                    {
                        owner.BARCODE_RULE_ID = barcodernvalue;
                    }
                    // User-defined field data is saved against the same DataContext as the owner,
                    // so both are part of the single commit further down.
                    _unity.CR<UdfMethod>(_udfmethod).SaveUdfData(owner, ownerDTO, _unity.CR<UnitOfWork<scmwmsContext>>(_unitofWork).DataContext);

                }
                else
                {
                    var owneradd = WmsAutoMapper.Mapper.Map<OwnerEditDTO, owner>(ownerDTO);
                    AutoFillModelData(owneradd);
                    CommonMethod.ConvertNULL(owneradd);
                    if (string.IsNullOrEmpty(owneradd.BARCODE_RULE_ID))
                    {
                        owneradd.BARCODE_RULE_ID = barcodernvalue;
                    }
                    _crud.Insert<owner>(owneradd);
                    _unity.CR<UdfMethod>(_udfmethod).SaveUdfData(owneradd, ownerDTO, _unity.CR<UnitOfWork<scmwmsContext>>(_unitofWork).DataContext);
                }
                // Alert settings are replaced wholesale: every existing row for the owner is
                // deleted, then the submitted list is re-inserted. Sending an empty or null list
                // therefore leaves the owner with no alert settings.
                _crud.Delete<owner_alr_setting>(d => d.OWNER_ID == ownerDTO.OWNER_ID);
                if (ownerAlrSettingEditList != null && ownerAlrSettingEditList.Count > 0)
                {
                    foreach (var ownerAlrSettingItem in ownerAlrSettingEditList)
                    {
                        owner_alr_setting aleSetting = WmsAutoMapper.Mapper.Map<OwnerAlrSettingEditDTO, owner_alr_setting>(ownerAlrSettingItem);
                        aleSetting.OWNER_ID = ownerDTO.OWNER_ID;
                        aleSetting.WH_ID = ownerDTO.WH_ID;
                        // Each re-inserted row gets a fresh key in "N" format, which is 32 hex
                        // digits without hyphens, so keys from the deleted rows are never reused.
                        aleSetting.GUID = Guid.NewGuid().ToString("N");
                        AutoFillModelData(aleSetting);
                        CommonMethod.ConvertNULL(aleSetting);
                        _crud.Insert<owner_alr_setting>(aleSetting);
                    }
                }
                //------------订单类型------------
                SearchParameters parameters = new SearchParameters();
                // The page size of 9999 loads all sys_setting rows with IS_OWNER = "Y" in a single
                // page, up to that count.
                parameters.PageInfo.PageSize = 9999;
                parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "IS_OWNER",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                    Value = "Y"
                });
                var orderWorkList = _crud.GetByPage<sys_setting>(parameters).OrderBy(o => o.SYS_SETTING_ID).ToList(); //订单工作参数
                // Loads the owner's existing order-work settings once, so each system setting can
                // be matched in memory by SETTING_ID.
                var orderOwnerWorkList = _crud.GetByQuery<owner_work_setting>(q => q.OWNER_ID == ownerDTO.OWNER_ID, true);

                if (orderWorkList != null && orderWorkList.Count > 0)
                {
                    foreach (var orderWorkItem in orderWorkList)
                    {
                        var itemOwnerOrderWork = orderOwnerWorkList.FirstOrDefault(d => d.SETTING_ID == orderWorkItem.SYS_SETTING_ID);
                        // Only system settings without a matching owner row are copied in.
                        // Existing owner rows keep their values, so an owner's customised VALUE is
                        // not overwritten. For example, with system settings 1, 2 and 3 and owner
                        // rows for 1 and 3, only setting 2 is inserted.
                        if (itemOwnerOrderWork == null)
                        {
                            itemOwnerOrderWork = new owner_work_setting();
                            itemOwnerOrderWork.IS_MODIFIABLE = orderWorkItem.IS_MODIFIABLE;
                            itemOwnerOrderWork.IS_OWNER = orderWorkItem.IS_OWNER;
                            itemOwnerOrderWork.KEY_WORDS = orderWorkItem.KEY_WORDS;
                            itemOwnerOrderWork.OWNER_ID = ownerDTO.OWNER_ID;
                            itemOwnerOrderWork.PARAM_TYPE = orderWorkItem.PARAM_TYPE;
                            itemOwnerOrderWork.PROFESSION = orderWorkItem.PROFESSION;
                            itemOwnerOrderWork.SETTING_DESCR_CH = orderWorkItem.SYS_SETTING_DESCR_CH;
                            itemOwnerOrderWork.SETTING_DESCR_EN = orderWorkItem.SYS_SETTING_DESCR_EN;
                            itemOwnerOrderWork.SETTING_ID = orderWorkItem.SYS_SETTING_ID;
                            itemOwnerOrderWork.SETTING_UDF_DESCR = orderWorkItem.UDF_DESCR;
                            itemOwnerOrderWork.SYS_GROUP = orderWorkItem.SYS_GROUP;
                            itemOwnerOrderWork.VALUE = orderWorkItem.VALUE;
                            itemOwnerOrderWork.VALUE_DEFAULT = orderWorkItem.VALUE_DEFAULT;
                            AutoFillModelData(itemOwnerOrderWork);
                            CommonMethod.ConvertNULL(itemOwnerOrderWork);
                            _crud.Insert<owner_work_setting>(itemOwnerOrderWork);
                        }
                    }
                }
            }
           
            // A single commit covers the owner, its UDF data, the alert settings and the new
            // order-work settings.
            _unitofWork.Commit(true);
            CacheMethod.ClearCache<owner>(true);
            CacheMethod.ClearCache<owner_alr_setting>(true);
            // The login user and session id are read here, before the tasks start, and passed into
            // the per-warehouse overload. The task results are not used by this method.
            if (ownerDTO.OWNER_ID == "PUBLIC")
            {
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList())
                {
                    ScopedTask.Run<bool>(taskUnity =>
                    {
                        return SaveOwnerAndLotAttr(ownerDTO, item, user, userssid);
                    });
                }
            }
            return true;
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SaveOwnerType(List<OwnerTypeSettingEditDTO> objectList)
        {
            List<object> messageList = new List<object>();
            for (int i = 0; i < objectList.Count; i++)
            {
                OwnerTypeSettingEditDTO form = objectList[i];
                // The try/catch is per item, so one failing form is recorded and the loop
                // continues with the rest. Items staged before and after the failure are still
                // committed together below.
                try
                {
                    var itemModel = _crud.GetByID<owner_type_setting>(form.GUID);
                    if (itemModel == null)
                    {
                        // When no row exists for the form's GUID, a new row is mapped from the
                        // form and inserted under that key.
                        itemModel = WmsAutoMapper.Mapper.Map<OwnerTypeSettingEditDTO, owner_type_setting>(form);
                        AutoFillModelData(itemModel);
                        CommonMethod.ConvertNULL(itemModel);
                        _crud.Insert<owner_type_setting>(itemModel);
                    }
                    else
                    {
                        AutoFillModelData(itemModel);
                        CommonMethod.ConvertNULL(itemModel);
                    }

                }
                catch (Exception e)
                {
                    messageList.Add(new List<object>() { form, e.Message });
                }
            }
            _unitofWork.Commit(true);
            CacheMethod.ClearCache<owner_type_setting>(true);
            // The fan-out runs if any item belongs to PUBLIC, and each warehouse task receives the
            // whole list, not only the PUBLIC items.
            if (objectList.FirstOrDefault(f => f.OWNER_ID == "PUBLIC") != null)
            {
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList())
                {
                    ScopedTask.Run<List<object>>(taskUnity =>
                    {
                        return SaveOwnerType(objectList, item, user, userssid);
                    });
                }
            }
            return messageList;
        }

        /// <summary>
        /// 保存货主状态设置
        /// </summary>
        /// <param name="ownerTypeSettingEditDTO"></param>
        /// <returns></returns>
        public bool SaveOwnerTypeSetting(OwnerTypeSettingEditDTO ownerTypeSettingEditDTO)
        {
            _baseDataEx.SaveModel<owner_type_setting, OwnerTypeSettingEditDTO>(ownerTypeSettingEditDTO, ownerTypeSettingEditDTO.GUID);
            if (ownerTypeSettingEditDTO.OWNER_ID == "PUBLIC")
            {
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList())
                {
                    ScopedTask.Run<List<object>>(taskUnity =>
                    {
                        return SaveOwnerType(new List<OwnerTypeSettingEditDTO>() { ownerTypeSettingEditDTO }, item, user, userssid);
                    });
                }
            }
            return true;
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public bool DeleteOrderType(List<object[]> ids)
        {
            _baseDataEx.Delete<owner_type_setting>(ids);
            var keyids = ids.Select(s => s[0].ToString()).ToList();


            // The matching settings are loaded here so they can be handed to the per-warehouse
            // delete.
            var typesettingList = _crud.GetByQuery<owner_type_setting>(q => keyids.Contains(q.GUID), true);

            // Whether to fan out is decided by the OWNER_ID of the first loaded setting alone. No
            // fan-out happens when nothing is found.
            if (typesettingList.Count > 0 && typesettingList.FirstOrDefault().OWNER_ID == "PUBLIC")
            {
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList())
                {
                    ScopedTask.Run<bool>(taskUnity =>
                    {
                        return DeleteOrderType(typesettingList, item, user, userssid);
                    });
                }
            }
            return true;
        }

        /// <summary>
        /// 根据条件获取对象列表
        /// </summary>
        public List<OwnerRPSettingQueryDTO> GetOwnerRPSettingQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<owner_rp_setting, OwnerRPSettingQueryDTO>(seachParameters, "", null, "PC");
        }

        //检查是否能删除
        public string CheckOwnereFlowDelete(string type, List<string> keyValues, string executeStepCode = null)
        {
            string checkResult = string.Empty;
            // Oracle binds named parameters with ':' and other providers used here with '@'. The
            // names added to the parameter lists carry no prefix.
            string paramPrefix = _unitofWork.DataContext.Database.IsOracle() ? ":" : "@";
            foreach (string guid in keyValues)
            {
                if(type == "RP")//收货
                {
                    // A row counts as in use when its process line has PROCESS_STATUS other than
                    // '30' and its receipt status is not 150 or 160. The key is always bound as a
                    // parameter, never concatenated into the SQL.
                    string rpsql = $@" SELECT receipt_process_list.GUID
FROM receipt_process_list
LEFT JOIN receipt_process ON receipt_process.RECEIPT_ID = receipt_process_list.RECEIPT_ID
LEFT JOIN RECEIPT ON RECEIPT.RECEIPT_ID = receipt_process.RECEIPT_ID
WHERE receipt_process_list.PROCESS_STATUS != '30'
AND RECEIPT.RECEIPT_STATUS_SC NOT IN ('150', '160')
AND receipt_process.ORPS_GUID = {paramPrefix}guid";
                    var rpParams = new List<(string, object)>() { ("guid", guid) };

                    // When a step code is given, the check narrows to process lines at that
                    // execute step.
                    if(!string.IsNullOrEmpty(executeStepCode))
                    {
                        rpsql += " AND receipt_process_list.EXECUTE_RPSTEP_SC = " + paramPrefix + "stepCode";
                        rpParams.Add(("stepCode", executeStepCode));
                    }
                    // Only existence matters, so MySQL and Oracle cap the result at one row. Other
                    // providers get no cap, and HasQueryRows reads just the first row.
                    if (_unitofWork.DataContext.Database.IsMySql())
                    {
                        rpsql += " LIMIT 1";
                    }
                    else if (_unitofWork.DataContext.Database.IsOracle())
                    {
                        rpsql += @" AND  rownum <= 1";
                    }

                    if (HasQueryRows(rpsql, rpParams))
                    {
                        // The setting's own description is looked up only for keys found in use,
                        // to build the message.
                        var findItem = _crud.GetByQuery<owner_rp_setting>(s => s.ORPS_GUID == guid).FirstOrDefault();
                        if(findItem != null)
                        {
                            checkResult += findItem.RECEIPT_TYPE_DESCR + ",";
                        }
                    }
                }
                if(type == "OP")//出库
                {
                    // The outbound check mirrors the receipt check, using shipping process lines,
                    // shipping order status and OOPS_GUID.
                    string opsql = @"SELECT shipping_process_list.GUID
FROM shipping_process_list
LEFT JOIN shipping_process ON shipping_process.ORDER_ID = shipping_process_list.ORDER_ID
LEFT JOIN shipping_order ON shipping_order.SHIPPING_ORDER_ID = shipping_process.ORDER_ID
WHERE shipping_process_list.PROCESS_STATUS != '30'
AND shipping_order.ORDER_STATUS_SC NOT IN ('150', '160')  
AND shipping_process.OOPS_GUID = " + paramPrefix + "guid";
                    var opParams = new List<(string, object)>() { ("guid", guid) };

                    if (!string.IsNullOrEmpty(executeStepCode))
                    {
                        opsql += " AND shipping_process_list.EXECUTE_OPSTEP_SC = " + paramPrefix + "stepCode";
                        opParams.Add(("stepCode", executeStepCode));
                    }
                    if (_unitofWork.DataContext.Database.IsMySql())
                    {
                        opsql += " LIMIT 1";
                    }
                    else if (_unitofWork.DataContext.Database.IsOracle())
                    {
                        opsql += @" AND  rownum <= 1";
                    }
                    if (HasQueryRows(opsql, opParams))
                    {
                        var findItem = _crud.GetByQuery<owner_op_setting>(s => s.OOPS_GUID == guid).FirstOrDefault();
                        if (findItem != null)
                        {
                            checkResult += findItem.ORDER_TYPE_DESCR + ",";
                        }
                    }
                }
            }
            return checkResult;
        }

        /// <summary>
        /// Runs the SQL on the EF context's connection and reports whether it returns at least one
        /// row.
        /// </summary>
        private bool HasQueryRows(string sql, List<(string Name, object Value)> values)
        {
            var database = _unitofWork.DataContext.Database;
            var connection = database.GetDbConnection();
            bool opened = false;
            // The connection is opened only if it is closed, and the finally block closes it only
            // in that case. This leaves a connection that EF already holds open undisturbed.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
                opened = true;
            }
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // Enlisting the current EF transaction, when there is one, lets the query run
                    // inside that transaction on the same connection.
                    command.Transaction = database.CurrentTransaction?.GetDbTransaction();
                    foreach (var value in values)
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = value.Name;
                        // A null parameter value is sent as DBNull.Value.
                        parameter.Value = value.Value ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        return reader.Read();
                    }
                }
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// 删除货主入库设置
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public bool DeleteOwneRpSetting(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();
            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }
            //公共数据 更新wh表
            var rpItemlst = _crud.GetByQuery<owner_rp_setting>(q => ids.Contains(q.ORPS_GUID), true);

            //检查数据，判断是否可删除
            string checkDelResult = CheckOwnereFlowDelete("RP", ids);
            // The check runs before any delete is staged, so a refusal leaves all rows in place.
            if (!string.IsNullOrEmpty(checkDelResult))
            {
                throw new Exception(checkDelResult);
            }
            
            // The filter, list, parent and UDF rows sharing each ORPS_GUID are staged for deletion
            // and committed together.
            _crud.Delete<owner_rp_setting_filter>(d => ids.Contains(d.ORPS_GUID));
            _crud.Delete<owner_rp_setting_list>(d => ids.Contains(d.ORPS_GUID)); 
            _crud.Delete<owner_rp_setting>(d => ids.Contains(d.ORPS_GUID));
            
            _crud.Delete<owner_rp_setting_udf>(d => ids.Contains(d.ORPS_GUID)); 
            _unitofWork.Commit(true);
            CacheMethod.ClearCache<owner_rp_setting>(true);
            CacheMethod.ClearCache<owner_rp_setting_list>(true);
            //公共数据 更新wh表
            var pubitems = rpItemlst.Where(f => f.OWNER_ID == "PUBLIC").ToList();
            if(pubitems.Count > 0)
            {
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList())
                {
                    ScopedTask.Run<bool>(taskUnity =>
                    {
                        foreach (var pubitem in pubitems)
                        {
                            DeleteOwneRpSetting(pubitem.ORPS_GUID, item, user, userssid);
                        }
                        return true;
                    });
                }
            }
            return true;
        }
    }
}
