/*
 * Manages serial numbers for a warehouse. It bulk-imports serial intercept rules and switches
 * their status, and it marks intercepted serials against an order. It also imports receipt serials
 * into history and inventory, and creates, edits or deletes single inv_serial records. The class
 * keeps state in many private fields that one step sets and the next step reads, so one instance
 * holds the working state of one call at a time. For example, _skuId, _skuRule, _serialRule,
 * _importDataModel, _owner and the SetParam values feed the Check*, AnalysisSerial and
 * SerialInterceptProcess steps in a fixed order. Batch writes run inside an explicit database
 * transaction on _unitofWork. Single-record writes commit through unitofWorkWrap and then queue a
 * standard message on a background task.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using QuantumFrameworkString = Quantum.FrameWorkCore.WebUI.C;
using SCM.Contract.RoleManage;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service
{
    public partial class InvSerialManagerService : BaseService, IInvSerialManagerService
    {
        #region Variable
        /// <summary>
        /// Used only by Create, Edit and Delete, for the commit and for removing the entity.
        /// </summary>
        private Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        private BaseService baseService;
        private MessageTool messageTool;
        #endregion

        #region serial_intercept
        /// <summary>
        /// _unity resolves the helper services. _crud does every read and insert. _unitofWork
        /// supplies the DbContext whose transaction wraps the batch writes.
        /// </summary>
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public InvSerialManagerService(Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitofWorkWrap, IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitofWork)
        {
            this.unitofWorkWrap = unitofWorkWrap;
            this._unity = unity;
            this._crud = crud;
            this._unitofWork = unitofWork;
            // Every collaborator beyond the injected four is resolved here once, so all later
            // calls share these instances.
            this.baseService = unity.Resolve<BaseService>();
            this.messageTool = unity.Resolve<MessageTool>();
            // Every write to serial_intercept in this class goes through this service:
            // SetSerialIntercept supplies the entity, then Create or Edit saves it.
            this._serialInterceptService = unity.Resolve<ISerialInterceptService>();
            this._whConfig = CommonMethod.GetWh(unity);
            // The login user is captured when the object is built, so OPERATOR_BY and the
            // owner-rights lookup in CheckOwner use that user for this instance's whole life.
            this._user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            // This code setting is used only to turn INTERCEPT_TYPE_SC into a display name in the
            // duplicate-serial error.
            this._serialInterceptType = new SysCodeSetting(SysCodeSetting.SERIAL_INTERCEP_TTYPE, unity);
        }
        /// <summary>
        /// Working state of the intercept import, reassigned for every row and owner and read by
        /// the Check* helpers and AnalysisSerial.
        /// </summary>
        private sku_rule _skuRule;
        private serial_rule _serialRule;
        private SerialInterceptEditDTO _importDataModel;
        /// <summary>
        /// Set by CheckValid and read by AnalysisSerial. _isNum picks between expanding a numeric
        /// range and taking a single text serial.
        /// </summary>
        private bool _isNum;
        private Int64 _beginSerial;
        private Int64 _endSerial;
        /// <summary>
        /// The serials that passed the serial-rule filter for the current row and owner.
        /// </summary>
        private List<string> _validSerials;
        /// <summary>
        /// In the intercept import this is the current owner from the preloaded list, possibly
        /// null. In the receipt import it is the receipt's OWNER_ID record.
        /// </summary>
        private owner _ownerInfo;


        /// <summary>
        /// Expands each import row into one intercept record per serial and per resolved owner,
        /// checking the SKU rule, the serial rule and batch duplicates, then upserts every accepted
        /// record in one transaction. The result holds one 'Y' entry per accepted serial and one
        /// 'N' entry per row that had any error. A row can therefore yield both when some owners
        /// pass and others fail. If the final write fails, nothing is returned and a
        /// BusinessException is thrown instead.
        /// </summary>
        public List<SyncResult> BatchProcessDataSerialIntercept(List<SerialInterceptEditDTO> serialInterceptList)
        {
            var msgResult = new List<object>();
            var result = new List<SyncResult>();
            #region 批量导入预先处理
            // Every lookup the loop needs is loaded in a few set queries up front, and the loop
            // only filters these lists in memory.
            var skuIds = serialInterceptList.Select(n => n.SKU_ID).Distinct();
            //所有导入的货品信息
            var allSkuRule = _crud.GetByQuery<sku_rule>(n => skuIds.Contains(n.SKU_ID));
            var allSkuEntity = _crud.GetByQuery<sku>(n => skuIds.Contains(n.SKU_ID));
            var allOwnerIds = allSkuEntity.Select(x => x.OWNER_ID).Distinct().ToList();
            //所有导入的货品对应货主
            var allOwner = _crud.GetByIDs<owner>(x => x.OWNER_ID, allOwnerIds);
            // Owners' default serial rules are collected because a sku_rule with an empty
            // SERIAL_RULE_ID falls back to its owner's rule.
            var allSerialRuleId = allOwner.Select(n => n.SERIAL_RULE_ID).Distinct().ToList();
            //所有使用的序列号规则
            var serialRuleIds = allSkuRule.Select(n => n.SERIAL_RULE_ID).Distinct().ToList();
            // The two rule id sets are merged and deduplicated so one query loads every rule
            // either path can choose.
            serialRuleIds.AddRange(allSerialRuleId);
            serialRuleIds = serialRuleIds.Distinct().ToList();
            var serialRuleAll = _crud.GetByQuery<serial_rule>(n => serialRuleIds.Contains(n.SERIAL_RULE_ID));
            var validSerialIntercept = new List<SerialInterceptEditDTO>();
            // Rows are handled per SKU. _skuId is the shared key that CheckOwner and CheckSkuRule
            // read. The outer catch marks every row of the group 'N' with one message if an error
            // escapes the per-row handling.
            foreach (var item in serialInterceptList.GroupBy(n => n.SKU_ID))
            {
                _skuId = item.Key;
                try
                {
                    foreach (var model in item)
                    {
                        // The message list is cleared per row, so each 'N' entry carries only that
                        // row's errors, joined by commas.
                        msgResult.Clear();
                        //k,验证货主
                        try
                        {
                            // A failed owner check is recorded but does not stop the row.
                            // CheckOwner has already reset _owner to an empty list, so the owner
                            // loop below does nothing and the row ends as 'N'.
                            CheckOwner(allSkuEntity, model.OWNER_ID);
                        }
                        catch (Exception ex)
                        {
                            msgResult.Add(ex.Message);
                        }
                        // A row without OWNER_ID can fan out to several owners, and each owner
                        // pass succeeds or fails on its own.
                        foreach (var ownerItem in _owner)
                        {

                            try
                            {
                                // The sku_rule must match both the SKU and this owner. A missing
                                // rule makes CheckSkuRule throw for this owner only.
                                _ownerInfo = allOwner.FirstOrDefault(x => x.OWNER_ID == ownerItem);
                                //1.验证SKU是否有序列号管理
                                _skuRule = allSkuRule.FirstOrDefault(n => n.SKU_ID == _skuId && n.OWNER_ID == ownerItem);
                                CheckSkuRule();
                                //2.验证序列号规则是否存在
                                var SERIAL_RULE_ID = string.IsNullOrEmpty(_skuRule.SERIAL_RULE_ID) ? _ownerInfo.SERIAL_RULE_ID : _skuRule.SERIAL_RULE_ID;
                                _serialRule = serialRuleAll.FirstOrDefault(n => n.SERIAL_RULE_ID == SERIAL_RULE_ID);
                                CheckSerialRule();
                                // _importDataModel must be set before CheckValid and
                                // AnalysisSerial, which read its begin and end serials. The
                                // warehouse name written onto the row is carried into every copy
                                // made below.
                                _importDataModel = model;
                                model.LOGISTICS_CENTER = _whConfig.WH_NAME;
                                //3.处理序列号范围和数量验证
                                CheckValid();
                                //4.判断序列号规则约束
                                var serialNos = AnalysisSerial();
                                // The rule filter only drops serials and never rewrites them, so a
                                // smaller count means at least one serial broke the rule. The
                                // whole owner pass then fails, and the error lists the dropped
                                // ones; for example, with prefix "A" and range 0001–0003, all
                                // three are listed.
                                _validSerials = CheckSerialRule(serialNos);
                                if (serialNos.Count != _validSerials.Count)
                                {
                                    throw new BusinessException(string.Format(QuantumFrameworkString.R("InvSerialManagerService_000001"), string.Join(", ", serialNos.Except(_validSerials))));
                                }
                                // Accepted copies and results are first gathered locally, so a
                                // pass that hits a duplicate adds nothing to the batch.
                                var tempList = new List<SerialInterceptEditDTO>();
                                var invalidList = new List<string>();
                                var tempResult = new List<SyncResult>();
                                foreach (var serialNo in _validSerials)
                                {
                                    var tempImportDataItem = new SerialInterceptEditDTO();
                                    // Each copy starts from the import row through Extend, then
                                    // gets its single serial and the sku_rule's owner.
                                    tempImportDataItem.Extend(model);
                                    tempImportDataItem.SERIAL_NO = serialNo;
                                    tempImportDataItem.OWNER_ID = _skuRule.OWNER_ID;
                                    // Duplicates are checked only against records already accepted
                                    // in this batch, keyed on serial, type, SKU and owner.
                                    // Existing database rows are handled later by the upsert, not
                                    // rejected.
                                    if (!validSerialIntercept.Any(n => n.SERIAL_NO == tempImportDataItem.SERIAL_NO
                                && n.INTERCEPT_TYPE_SC == tempImportDataItem.INTERCEPT_TYPE_SC && n.SKU_ID == tempImportDataItem.SKU_ID
                                && n.OWNER_ID == tempImportDataItem.OWNER_ID))
                                    {
                                        tempList.Add(tempImportDataItem);
                                        // Each accepted serial adds its own 'Y' entry with the
                                        // whole row as DATA, so a range of five serials gives five
                                        // entries.
                                        tempResult.Add(new SyncResult
                                        {
                                            IS_OK = "Y",
                                            DATA = model
                                        });
                                    }
                                    else
                                    {
                                        invalidList.Add(serialNo);
                                    }
                                }
                                // One duplicate serial rejects the entire owner pass, and the
                                // error names owner, SKU, intercept type name and the duplicates.
                                if (invalidList.Any())
                                {
                                    throw new BusinessException(string.Format(QuantumFrameworkString.R("InvSerialManagerService_000002"), _skuRule.OWNER_ID, model.SKU_ID, _serialInterceptType.GetDetailName(model.INTERCEPT_TYPE_SC), string.Join(", ", invalidList)));
                                }
                                validSerialIntercept.AddRange(tempList);
                                result.AddRange(tempResult);
                                // Recounted from all 'Y' entries so far. SuccessCount returns this
                                // value.
                                this.SuccessCountNum = result.Where(x => x.IS_OK == "Y").ToList().Count;
                            }
                            catch (Exception ex)
                            {
                                msgResult.Add(ex.Message);
                            }
                        }
                        if (msgResult.Any())
                        {
                            result.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA = model,
                                ERROR_MSG = string.Join(",", msgResult)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    string outmsg = ex.Message;
                    foreach (var m in item)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA = m,
                            ERROR_MSG = outmsg
                        });
                    }
                }
            }

            #endregion
            // Rows with errors do not block the rest: everything accepted is written even when
            // other rows failed.
            if (validSerialIntercept.Count > 0)
            {
                #region 预查询
                // The three filters are applied separately, so the query can return extra
                // combinations. The exact serial, type and SKU match is made in memory below.
                var serialNos = validSerialIntercept.Select(n => n.SERIAL_NO).Distinct();
                var types = validSerialIntercept.Select(n => n.INTERCEPT_TYPE_SC).Distinct();
                var skuIdList = validSerialIntercept.Select(n => n.SKU_ID).Distinct();
                var preSerialIntercept = _crud.GetByQuery<serial_intercept>(n => serialNos.Contains(n.SERIAL_NO)
                && types.Contains(n.INTERCEPT_TYPE_SC) && skuIdList.Contains(n.SKU_ID));
                #endregion
                // One transaction spans every Create and Edit plus the unit-of-work flush. Any
                // failure rolls back the whole batch and rethrows only the message as a
                // BusinessException.
                var trans = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    foreach (var item in validSerialIntercept)
                    {

                        var serialInterceptModel = preSerialIntercept.FirstOrDefault(n => n.SERIAL_NO == item.SERIAL_NO
                            && n.INTERCEPT_TYPE_SC == item.INTERCEPT_TYPE_SC && n.SKU_ID == item.SKU_ID);
                        if (serialInterceptModel == null)
                        {
                            _serialInterceptService.SetSerialIntercept(serialInterceptModel);
                            // No stored record has this serial, type and SKU, so a new intercept
                            // is created from the import copy.
                            _serialInterceptService.Create(item);
                        }
                        else
                        {
                            _serialInterceptService.SetSerialIntercept(serialInterceptModel);
                            // The update reuses the stored GUID. A blank STATUS becomes Enable.
                            item.GUID = serialInterceptModel.GUID;
                            item.STATUS = string.IsNullOrEmpty(item.STATUS) ? SerialInterceptStatus.Enable : item.STATUS;
                            // The sync flag is reset to "N" only when the status changes. For
                            // example, a stored Disable record imported with a blank status
                            // becomes Enable and "N", while an unchanged status keeps the import
                            // row's flag.
                            item.IS_SYNC_FLG = item.STATUS == serialInterceptModel.STATUS ? item.IS_SYNC_FLG : "N";
                            _serialInterceptService.Edit(item);
                        }
                    }
                    // The unit of work flushes inside the open transaction before the transaction
                    // itself commits. Both must succeed for anything to persist.
                    _unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw new BusinessException(ex.Message + "");
                }
                finally
                {
                    // The transaction is released on both the success path and the rollback path.
                    trans.Dispose();
                }
            }
            return result;
        }
        /// <summary>
        /// Resolves the owners an import row applies to into _owner. An explicit OWNER_ID is used
        /// as given, without checking SKU ownership or user rights. Otherwise the SKU's owners are
        /// intersected with the owners the login user is authorized for. For example, SKU owners A
        /// and B with rights B and C give [B]. An empty result throws with the SKU id.
        /// </summary>
        private void CheckOwner(List<sku> sku, string ownerid)
        {
            // _owner is reset before any check, so a throw leaves an empty list rather than the
            // previous row's owners.
            _owner = new List<string>();
            List<string> ownerRight = new List<string>();
            if (!string.IsNullOrEmpty(ownerid))
            {
                ownerRight.Add(ownerid);
                _owner = ownerRight;
            }
            else
            {
                List<string> ownerSku = sku.Where(w=>w.SKU_ID.Equals(_skuId)).Select(s => s.OWNER_ID).ToList();
                ownerRight = _user.GetListOwnerRight().Where(n => n.IS_AUTHORIZATION == "Y").Select(s => s.OWNER_ID).ToList();
                _owner = ownerSku.Intersect(ownerRight).ToList();
            }
            if (!_owner.Any())
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("{0}，货品默认货主不存在"), _skuId));
            }
        }
        /// <summary>
        /// Establishes the preconditions for the rest of a pass. A sku_rule must exist, IS_SERIAL
        /// must be exactly "Y", and a serial rule id must come from the SKU rule or the owner
        /// default.
        /// </summary>
        private void CheckSkuRule()
        {
            if (_skuRule == null)
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("InvSerialManagerService_000003"), _skuId));
            }

            if ("Y" != _skuRule.IS_SERIAL)
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("InvSerialManagerService_000004"), _skuRule.OWNER_ID, _skuRule.SKU_ID));
            }
            if (string.IsNullOrWhiteSpace(_skuRule.SERIAL_RULE_ID))
            {
                // The null-conditional lets a missing owner record count as having no default
                // rule, so the check throws instead of dereferencing null.
                if (string.IsNullOrWhiteSpace(_ownerInfo?.SERIAL_RULE_ID))
                {
                    throw new BusinessException(string.Format(QuantumFrameworkString.R("InvSerialManagerService_000005"), _skuRule.OWNER_ID, _skuRule.SKU_ID));
                }
            }
        }
        /// <summary>
        /// Confirms that the resolved rule id was found among the loaded rules. The message shows
        /// the sku_rule's own SERIAL_RULE_ID, which is empty when the owner default was chosen.
        /// </summary>
        private void CheckSerialRule()
        {
            if (_serialRule == null)
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("InvSerialManagerService_000006"), _skuRule.OWNER_ID, _skuRule.SKU_ID, _skuRule.SERIAL_RULE_ID));
            }
        }

        /// <summary>
        /// Turns the current row into concrete serials. A numeric range yields every integer from
        /// begin to end, zero-padded to END_SERIAL_NO's length; for example, begin "5" and end
        /// "0010" give 0005 through 0010, six entries. A text serial yields just BEGIN_SERIAL_NO,
        /// which CheckValid has already required to equal the end.
        /// </summary>
        private List<string> AnalysisSerial()
        {
            var tempList = new List<string>();
            //数值型的序列号
            if (_isNum)
            {
                for (Int64 i = _beginSerial; i <= _endSerial; ++i)
                {
                    tempList.Add(i.ToString(FormatStr(_importDataModel.END_SERIAL_NO.Length)));
                }
            }
            else
            {
                tempList.Add(_importDataModel.BEGIN_SERIAL_NO);
            }
            return tempList;
        }

        /// <summary>
        /// Decides whether the row is a numeric range and validates it. A numeric begin needs a
        /// numeric end that is not smaller. A non-numeric begin must equal the end exactly. It sets
        /// _isNum, _beginSerial and _endSerial for AnalysisSerial.
        /// </summary>
        private void CheckValid()
        {
            string messages = _importDataModel.BEGIN_SERIAL_NO;
            string message2 = _importDataModel.END_SERIAL_NO;

            // The bounds are cleared first, so a text serial never reuses the previous row's
            // numbers.
            _beginSerial = _endSerial = 0;

            // A null begin value makes Regex.IsMatch throw, and the caller's catch records that as
            // the row's error.
            _isNum = isNumberic(messages, out _beginSerial);
            if (_isNum)
            {
                if (!isNumberic(message2, out _endSerial))
                {
                    throw new BusinessException(string.Format(QuantumFrameworkString.R("InvSerialManagerService_000008"), messages, message2));
                }
                if (_endSerial < _beginSerial)
                {
                    throw new BusinessException(string.Format(QuantumFrameworkString.R("InvSerialManagerService_000009"), messages, message2));
                }
            }
            else
            {
                if (messages != message2)
                {
                    throw new BusinessException(string.Format(QuantumFrameworkString.R("InvSerialManagerService_000010"), messages, message2));
                }
            }
        }

        /// <summary>
        /// Builds a custom numeric format of n zeros, so Int64.ToString pads to at least n digits;
        /// for example, 4 gives "0000", and 37 then formats as "0037".
        /// </summary>
        private string FormatStr(int length)
        {
            string formatStr = string.Empty;
            for (int i = 0; i < length; ++i)
            {
                formatStr += "0";
            }
            return formatStr;
        }

        /// <summary>
        /// Accepts only digit-only strings that fit in Int64. The regex rules out signs, spaces and
        /// decimals, so TryParse only has to reject overflow, such as a 20-digit serial. The out
        /// value is -1 when the regex fails and 0 when parsing overflows.
        /// </summary>
        private bool isNumberic(string message, out Int64 result)
        {
            Regex rex = new Regex(@"^\d+$");
            result = -1;
            if (rex.IsMatch(message) && Int64.TryParse(message, out result))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Filters serials by the rule when IS_CHECK is "Y". The filters run in sequence: allowed
        /// lengths, prefix, suffix, forbidden substrings, then fixed characters at a position.
        /// Serials that survive are returned unchanged. An unchecked rule or an empty list is
        /// returned as is.
        /// </summary>
        private List<string> CheckSerialRule(List<string> serialNoList)
        {
            if (!string.IsNullOrEmpty(_serialRule.IS_CHECK) && _serialRule.IS_CHECK == "Y" && serialNoList.Count > 0)
            {
                //验证序列号与序列号规则相关的业务                
                //序列号长度以  ， 分割成list
                if (!string.IsNullOrEmpty(_serialRule.SERIAL_LENGTH))
                {
                    // SERIAL_LENGTH is a comma list of allowed lengths, and entries that are
                    // unparseable or not positive are skipped. For example, "10,12" keeps 10- and
                    // 12-character serials. If no entry is usable, the allowed set is empty and
                    // every serial is dropped.
                    var serialLengthList = new List<int>();
                    int tempint = 0;
                    foreach (var item in _serialRule.SERIAL_LENGTH.Split(','))
                    {
                        int.TryParse(item, out tempint);
                        if (tempint > 0)
                        {
                            serialLengthList.Add(tempint);
                        }
                    }

                    serialNoList = serialNoList.Where(w => serialLengthList.Contains(w.Length)).ToList();
                }

                if (!string.IsNullOrEmpty(_serialRule.SERIAL_PREFIX))
                {
                    serialNoList = serialNoList.Where(w => w.StartsWith(_serialRule.SERIAL_PREFIX)).ToList();
                }
                if (!string.IsNullOrEmpty(_serialRule.SERIAL_SUFFIX))
                {
                    serialNoList = serialNoList.Where(w => w.EndsWith(_serialRule.SERIAL_SUFFIX)).ToList();
                }

                //非法字符以  ， 分割成list
                if (!string.IsNullOrEmpty(_serialRule.INVALID_CHARACTER))
                {
                    var errorList = new List<string>();
                    // Each comma-separated entry is a forbidden substring. Any serial containing
                    // one is removed; an empty entry, such as one from a trailing comma, matches
                    // every serial.
                    foreach (var item in _serialRule.INVALID_CHARACTER.Split(','))
                    {
                        errorList.AddRange(serialNoList.Where(w => w.Contains(item)));
                    }
                    serialNoList = serialNoList.Except(errorList).ToList();
                }
                if (!string.IsNullOrEmpty(_serialRule.IS_FIXED_CHARACTER_CHECK) && _serialRule.IS_FIXED_CHARACTER_CHECK == "Y" && !string.IsNullOrEmpty(_serialRule.FIXED_CHARACTER))
                {
                    // BEGIN_INDEX and END_INDEX are 1-based and inclusive. For example, 3 and 5
                    // with FIXED_CHARACTER "ABC" require characters 3–5 to be "ABC". The length
                    // guard runs first, so serials shorter than END_INDEX are dropped before
                    // Substring. When END_INDEX is below BEGIN_INDEX the check is skipped.
                    if ((_serialRule.END_INDEX) >= (_serialRule.BEGIN_INDEX))
                    {
                        serialNoList = serialNoList.Where(w =>
                        w.Length >= _serialRule.END_INDEX
                        && w.Substring(Convert.ToInt32(_serialRule.BEGIN_INDEX - 1), Convert.ToInt32(_serialRule.END_INDEX - _serialRule.BEGIN_INDEX + 1)) == _serialRule.FIXED_CHARACTER).ToList();
                    }
                }

            }
            return serialNoList;
        }

        #endregion

        #region serial-更改状态
        /// <summary>
        /// Switches the status of the given intercept records one by one, so a failure affects only
        /// that record's entry. GUIDs with no stored record produce no entry at all. Each change
        /// resets IS_SYNC_FLG to "N", and DATA_ID in every entry is the serial number.
        /// </summary>
        public List<SyncResult> SerialInterceptUpdateStatus(List<string> guids, string status)
        {
            var result = new List<SyncResult>();
            var sils = _crud.GetByQuery<serial_intercept>(n => guids.Contains(n.GUID));
            foreach (var item in sils)
            {
                try
                {
                    var editObject = item.Map<serial_intercept, SerialInterceptEditDTO>(new SerialInterceptEditDTO());

                    // A request to set the status a record already has is rejected before anything
                    // is written.
                    CheckSerialInterceptStatus(editObject, status);
                    // The stored entity is handed to the intercept service before Edit, the same
                    // order the import upsert uses.
                    _serialInterceptService.SetSerialIntercept(item);
                    editObject.STATUS = status;
                    editObject.IS_SYNC_FLG = "N";
                    _serialInterceptService.Edit(editObject);
                    result.Add(new SyncResult
                    {
                        IS_OK = "Y",
                        DATA_ID = item.SERIAL_NO
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = string.Format(QuantumFrameworkString.R("InvSerialManagerService_000011"), item.SERIAL_NO, ex.Message),
                        DATA_ID = item.SERIAL_NO
                    });
                }
            }
            return result;
        }
        private void CheckSerialInterceptStatus(SerialInterceptEditDTO item, string status)
        {
            if (item.STATUS == status)
            {
                // The same status name fills both placeholders. Disable gets one label, and any
                // other status gets the other.
                var statusName = item.STATUS == SerialInterceptStatus.Disable ? QuantumFrameworkString.R("InvSerialManagerService_000012") : QuantumFrameworkString.R("InvSerialManagerService_000013");
                throw new BusinessException(string.Format(QuantumFrameworkString.R("InvSerialManagerService_000014"), statusName, statusName));
            }
        }
        #endregion


        #region 序列号接口
        /// <summary>
        /// State for the order-side intercept flow. SetParam fills it, and SerialInterceptProcess
        /// consumes it.
        /// </summary>
        private ISerialInterceptService _serialInterceptService;
        private List<string> _serialNoList;
        private string _orderID;
        private string _interceptType;
        private string _orderType;
        private Common.SysCodeSetting _subSerialInterceptType;
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whConfig;
        private List<string> _skuIds;
        private string _ownerId;
        private DTO_LOGIN_USER_INFO _user;
        private string _skuId;
        /// <summary>
        /// Set only to true, by ProcessReturn, when the order already appears in a return
        /// intercept's order list.
        /// </summary>
        private bool _wholeOrderIntercept;
        private SysCodeSetting _serialInterceptType;
        private List<string> _owner;
        private string _optionType;

        /// <summary>
        /// Must be called before the parameterless SerialInterceptProcess. It stores the order
        /// context, then derives _interceptType and possibly _subSerialInterceptType from the
        /// option and order type.
        /// </summary>
        public void SetParam(List<string> serialNoList, string orderId, string orderType, List<string> skuIds, string ownerId, string optionType)
        {
            _serialNoList = serialNoList;
            _orderID = orderId;
            _orderType = orderType;
            _skuIds = skuIds;
            _ownerId = ownerId;
            _optionType = optionType;
            BuildInterceptType();
            BuildSubSerialInterceptType();
        }
        /// <summary>
        /// Only these two option values map to an intercept type. Any other value leaves
        /// _interceptType as it was, which is null on a fresh instance and makes
        /// SerialInterceptProcess return an empty list.
        /// </summary>
        private void BuildInterceptType()
        {
            var optionType = _optionType;
            switch (optionType)
            {
                case "PurchaseSerialInterceptType":
                    _interceptType = SerialInterceptType.Purchase;
                    break;
                case "ShippingSerialInterceptType":
                    _interceptType = SerialInterceptType.Shipping;
                    break;
            }
        }
        /// <summary>
        /// If the order type is listed under the option's own code setting, it is a sub-type and
        /// the intercept type is kept. Otherwise a purchase order type listed under the return code
        /// setting turns the intercept into Return. If neither applies, _subSerialInterceptType is
        /// left untouched.
        /// </summary>
        private void BuildSubSerialInterceptType()
        {
            var msetting = new Common.SysCodeSetting(_optionType, _unity);
            if (msetting.GetDetail(_orderType) != null)//查看是否是子类型锁定
            {
                _subSerialInterceptType = msetting;
                return;
            }
            if (_interceptType == SerialInterceptType.Purchase)
            {
                msetting = new Common.SysCodeSetting(SysCodeSetting.RETURN_SERIAL_INTERCEP_TTYPE, _unity);
                if (msetting.GetDetail(_orderType) != null)
                {
                    _interceptType = SerialInterceptType.Return;
                    _subSerialInterceptType = msetting;
                    return;
                }
            }
        }

        /// <summary>
        /// For Return intercepts, checks whether this order id is already recorded on any return
        /// intercept. The database query is a substring prefilter. Splitting the comma list then
        /// demands an exact id, so order "R1" does not match a stored "R10,R2".
        /// </summary>
        private void ProcessReturn()
        {
            if (_interceptType == SerialInterceptType.Return)
            {
                var returnAll = _crud.GetByQuery<serial_intercept>(n => _interceptType == n.INTERCEPT_TYPE_SC && n.INTERCEPT_ORDER_ID.Contains(_orderID));
                List<string> ids = new List<string>();
                foreach (var item in returnAll)
                {
                    ids.AddRange(string.IsNullOrWhiteSpace(item.INTERCEPT_ORDER_ID) ? new List<string>() : item.INTERCEPT_ORDER_ID.Split(',').ToList());
                }
                if (ids.Contains(_orderID))
                {
                    _wholeOrderIntercept = true;
                }
            }
        }
        /// <summary>
        /// Marks the Enable intercepts that match the requested serials, type, SKUs and owner as
        /// intercepted by this order, stamping date, user and order id. It returns the serials the
        /// caller should treat as blocked, and an empty list when no intercept type was resolved.
        /// </summary>
        public List<string> SerialInterceptProcess()
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(_interceptType))
            {
                return result;
            }
            // Runs before the update loop so the whole-order flag reflects order lists as stored
            // before this call appends to them.
            ProcessReturn();
            var models = _crud.GetByQuery<serial_intercept>(n => _serialNoList.Contains(n.SERIAL_NO)
                && _interceptType == n.INTERCEPT_TYPE_SC && _skuIds.Contains(n.SKU_ID) && n.OWNER_ID == _ownerId
                && n.STATUS == SerialInterceptStatus.Enable);
            foreach (var model in models)
            {
                // Local server time is stored as the intercept date.
                model.INTERCEPT_DATE = DateTime.Now;
                model.OPERATOR_BY = _user.UserID;
                model.INTERCEPT_ORDER_ID = BuildInterceptOrderId(model.INTERCEPT_ORDER_ID);
                model.IS_INTERCEPT = "Y";
                _serialInterceptService.SetSerialIntercept(model);
                _serialInterceptService.Edit(model.Map<serial_intercept, SerialInterceptEditDTO>(new SerialInterceptEditDTO()));
            }
            // Returns all requested serials when a Return intercept hit anything or the whole
            // order is flagged; otherwise only the matched ones. For example, requesting S1–S3
            // where only S2 is intercepted gives all three for Return and [S2] for Purchase.
            if ((models.Count > 0 && _interceptType == SerialInterceptType.Return) || _wholeOrderIntercept) //全取消返回所有序列号
            {
                result.AddRange(_serialNoList);
                return _serialNoList;
            }
            //局部取消只返回拦截序列号
            result.AddRange(models.Select(n => n.SERIAL_NO));
            return result;
        }

        /// <summary>
        /// Keeps a comma-separated list of intercepting order ids capped at 500 characters. An
        /// empty value becomes this order's id, a value that already contains the id is kept, and
        /// anything else gets ",id" appended. Over the cap, the text is cut back to the last comma
        /// within the first 500 characters. For example, a 495-character list plus ",ORD12" is 501
        /// characters and falls back to the original 495, dropping the new id.
        /// </summary>
        private string BuildInterceptOrderId(string orginterceptOrderId)
        {
            string interceptOrderId = string.Empty;
            if (string.IsNullOrEmpty(orginterceptOrderId))
            {
                interceptOrderId = _orderID;
            }
            else if (orginterceptOrderId.Contains(_orderID))
            {
                interceptOrderId = orginterceptOrderId;
            }
            else
            {
                interceptOrderId = (orginterceptOrderId + "," + _orderID).Trim(',');
                if (interceptOrderId.Length > 500)
                {
                    interceptOrderId = interceptOrderId.Substring(0, interceptOrderId.Substring(0, 500).LastIndexOf(','));
                }
            }
            return interceptOrderId;
        }
        #endregion



        #region 入库锁定
        /// <summary>
        /// Insert buffers filled by BuildReceiptSerialDetail and reset at the start of each write
        /// phase.
        /// </summary>
        private List<inv_serial> _invserialList;
        private List<receipt_serial_detail_history> _historyList;
        /// <summary>
        /// Imports serials for one received receipt into receipt serial history and inventory
        /// serials. It works all-or-nothing: if any SKU group fails, every result becomes 'N' and
        /// nothing is written. There is one result per import row, not per serial.
        /// </summary>
        public List<SyncResult> BatchProcessReceiptSerialHistory(List<ImportReceiptSerialDetailHistoryDTO> receiptSerialList, string receiptId)
        {
            var receipt = _crud.GetByID<receipt>(receiptId);
            if (receipt == null)
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("BatchProcessReceiptSerialHistory_Check1"), receiptId));
            }
            if (receipt.RECEIPT_STATUS_SC != ReceiptStatus.Received)
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("BatchProcessReceiptSerialHistory_Check2"), receiptId));
            }
            // The SKU owner, when set, decides which sku_rules apply and which owner new records
            // get. The owner default rule still comes from the receipt's OWNER_ID.
            var ownerId = string.IsNullOrEmpty(receipt.SKU_OWNER_ID) ? receipt.OWNER_ID : receipt.SKU_OWNER_ID;
            _ownerInfo = _crud.GetByID<owner>(receipt.OWNER_ID);
            var result = new List<SyncResult>();
            //判断导入的订单是否存在，订单状态是否允许导入
            var skuIds = receiptSerialList.Select(n => n.SKU_ID).Distinct();
            var skuRules = _crud.GetByQuery<sku_rule>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID));
            var serialRuleIds = skuRules.Select(n => n.SERIAL_RULE_ID).Distinct().ToList();
            // The owner's default rule is added so the single rule query also covers SKUs whose
            // rule id is empty.
            if (!string.IsNullOrEmpty(_ownerInfo.SERIAL_RULE_ID) && !serialRuleIds.Contains(_ownerInfo.SERIAL_RULE_ID))//这里也有业务问题，因为货主可能不确定，并且货主默认规则货品带过来货主就不需要了
            {
                serialRuleIds.Add(_ownerInfo.SERIAL_RULE_ID);//添加货主规则
            }
            var serialRules = _crud.GetByQuery<serial_rule>(n => serialRuleIds.Contains(n.SERIAL_RULE_ID));
            var serialService = _unity.Resolve<ReceiptSerialService>();
            var serialRuleService = _unity.Resolve<SerialRuleService>();
            string serialRuleID = string.Empty;
            //处理解析的序列号
            var serialDetailCreateList = new List<ReceiptSerialDetailHistoryEditDTO>();
            var invserialCreateList = new List<inv_serial>();
            // Existing history rows in state New and inventory serials in state New for this
            // receipt are loaded once to reject re-imported serials. Received history rows are
            // loaded to count quantity already covered.
            var receiptSerialHistory = _crud.GetByQuery<receipt_serial_detail_history>(n => n.RECEIPT_ID == receiptId && n.RECEIPT_SERIAL_STATUS == ReceiptSerialStatus.New);
            var processSerialList = new List<string>();
            var receiptDetailHistory = _crud.GetByQuery<receipt_detail_history>(n => n.RECEIPT_ID == receiptId && skuIds.Contains(n.SKU_ID));
            var receiptSerialDetail = _crud.GetByQuery<receipt_serial_detail_history>(n => n.RECEIPT_ID == receiptId && n.RECEIPT_SERIAL_STATUS == ReceiptSerialStatus.Received && skuIds.Contains(n.SKU_ID));
            var receiptInvSerial = _crud.GetByQuery<inv_serial>(n => n.RECEIPT_ID == receiptId && n.SERIAL_STATUS == InvSerialStatus.New);
            foreach (var item in receiptSerialList.GroupBy(n => n.SKU_ID))
            {
                _skuId = item.Key;
                // The sku_rules were already filtered by owner, so matching on SKU alone suffices.
                _skuRule = skuRules.FirstOrDefault(n => n.SKU_ID == _skuId);
                processSerialList = new List<string>();
                try
                {
                    CheckSkuRule();
                    var SERIAL_RULE_ID = string.IsNullOrEmpty(_skuRule.SERIAL_RULE_ID) ? _ownerInfo.SERIAL_RULE_ID : _skuRule.SERIAL_RULE_ID;
                    _serialRule = serialRules.FirstOrDefault(n => n.SERIAL_RULE_ID == SERIAL_RULE_ID);
                    CheckSerialRule();
                    serialRuleID = _serialRule.SERIAL_RULE_ID;
                    foreach (var importItem in item)
                    {
                        // The rule service is given the SKU rule and then parses one import string
                        // into one or more serials. The code reads SERIAL_NO_COUNT, SERIAL_NO_LIST
                        // and SerialList from its result.
                        serialRuleService.SetParam(_skuRule);
                        var analysicSerial = serialRuleService.SerialAnalysisReturn(_serialRule, importItem.SERIAL_NO);
                        try
                        {
                            if (analysicSerial.SERIAL_NO_COUNT == 0)
                            {
                                throw new BusinessException(string.Format(QuantumFrameworkString.R("BatchProcessReceiptSerialHistory_Check3"), importItem.SERIAL_NO));
                            }
                            #region 检查序列号是否有重复记录
                            // A serial already in this receipt's New history rows or New inventory
                            // serials fails the whole SKU group, and the error lists the
                            // conflicting serials.
                            if (receiptSerialHistory.Any(n => analysicSerial.SERIAL_NO_LIST.Contains(n.SERIAL_NO)))
                            {
                                var tempList = receiptSerialHistory.Where(n => analysicSerial.SERIAL_NO_LIST.Contains(n.SERIAL_NO)).Select(n => n.SERIAL_NO).Distinct().ToList();
                                throw new BusinessException(string.Format(QuantumFrameworkString.R("BatchProcessReceiptSerialHistory_Check4"), string.Join(",", tempList)));
                            }
                            if (receiptInvSerial.Any(n => analysicSerial.SERIAL_NO_LIST.Contains(n.SERIAL_NO)))
                            {
                                var tempList = receiptInvSerial.Where(n => analysicSerial.SERIAL_NO_LIST.Contains(n.SERIAL_NO)).Select(n => n.SERIAL_NO).Distinct().ToList();
                                throw new BusinessException(string.Format(QuantumFrameworkString.R("BatchProcessReceiptSerialHistory_Check4"), string.Join(",", tempList)));
                            }
                            #endregion
                            foreach (var serialItem in analysicSerial.SerialList)
                            {
                                // Each parsed serial becomes a pending history DTO. PACK_QTY
                                // defaults to 0 when absent. RSDH_UDF3 is set to the rule id only
                                // when that id is "GS1". BuildReceiptSerialDetail later overwrites
                                // the status field with ReceiptSerialStatus.Received.
                                serialDetailCreateList.Add(new ReceiptSerialDetailHistoryEditDTO
                                {
                                    WH_ID = receipt.WH_ID,
                                    SERIAL_NO = serialItem.SERIAL_NO,
                                    OWNER_ID = ownerId,//考虑货品是自己的，但从货主组织过来的问题，所以直接用订单的货主来验证
                                    SKU_ID = _skuId,
                                    PACK_QTY = serialItem.PACK_QTY ?? 0,
                                    RECEIPT_SERIAL_STATUS = ReceiptStatus.Received,//防止用同一套数据获取都存两套《锁定》《新建》的记录
                                    CASE_ID = serialItem.CARTON_NO,
                                    CARTON_NUMBER = serialItem.CARTON_NO,
                                    IS_EDI_SYNC_FLG = "N",
                                    RECEIPT_ID = receiptId,
                                    EXPIRE_DATE = serialItem.EXPIRE_DATE,
                                    EXTERNAL_LOT = serialItem.EXTERNAL_LOT,
                                    RSDH_UDF3 = "GS1" == serialRuleID ? serialRuleID : string.Empty,
                                    SERIAL_QR_CODE = serialItem.SERIAL_QR_CODE
                                });
                            }
                            processSerialList.AddRange(analysicSerial.SERIAL_NO_LIST);
                        }
                        catch (Exception o)
                        {
                            throw new BusinessException(o.Message);
                        }

                    }
                    // Duplicates across this group's import rows are caught here, because the
                    // checks above compared only against stored records.
                    if (processSerialList.Count > processSerialList.Distinct().Count())
                    {
                        throw new BusinessException(string.Format(QuantumFrameworkString.R("BatchProcessReceiptSerialHistory_Check5"), receiptId, _skuId));
                    }
                    var historyList = receiptDetailHistory.Where(n => n.SKU_ID == _skuId).ToList();
                    var serialList = receiptSerialDetail.Where(n => n.SKU_ID == _skuId).ToList();
                    var serialCount = processSerialList.Count;
                    // A stored serial counts as its PACK_QTY, or as 1 when that is 0, while each
                    // new serial counts as 1. For example, received quantity 10 and stored pack
                    // quantities 0, 0 and 3 give 5 used, so 6 new serials exceed 10 and fail the
                    // group.
                    var serialPackQty = serialList.Sum(n => n.PACK_QTY == 0 ? 1 : n.PACK_QTY);
                    if ((serialCount + serialPackQty) > historyList.Sum(n => n.RECEIVED_QTY))
                    {
                        throw new BusinessException(string.Format(QuantumFrameworkString.R("BatchProcessReceiptSerialHistory_Check6"), receiptId, _skuId));
                        //实际数量不能超过订单数量
                    }
                    foreach (var insertMode in item)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = "Y",
                            DATA = insertMode
                        });
                    }
                }
                catch (Exception ex)
                {
                    string outmsg = ex.Message;
                    foreach (var insertMode in item)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA = insertMode,
                            ERROR_MSG = outmsg
                        });
                    }
                }
            }

            // One failed group marks every entry 'N', including groups that passed, and returns
            // before writing anything.
            if (result.Any(n => n.IS_OK == "N"))
            {
                result.ForEach(n => { n.IS_OK = "N"; });
                return result;
            }
            if (serialDetailCreateList.Count > 0)
            {
                _invserialList = new List<inv_serial>();
                _historyList = new List<receipt_serial_detail_history>();
                // Spreads the new serials over each SKU's receipt detail lines by remaining
                // capacity, meaning received quantity minus the serials already linked to the
                // line. For example, lines receiving 4 and 6 with 1 serial already on the first
                // take 3 and then 2 of 5 new serials.
                foreach (var skuItem in skuIds)
                {
                    _skuId = skuItem;
                    foreach (var detailHistory in receiptDetailHistory.Where(n => n.SKU_ID == _skuId).ToList())
                    {
                        var processSerial = new List<string>();
                        var serialCount = receiptSerialDetail.Where(n => n.RDH_GUID == detailHistory.GUID).ToList().Sum(n => n.PACK_QTY == 0 ? 1 : n.PACK_QTY);
                        var differentialquantity = detailHistory.RECEIVED_QTY - serialCount;
                        // A negative remaining capacity makes Take return nothing, so that line
                        // gets no serials.
                        var cc = Convert.ToInt32(differentialquantity);
                        if (cc != 0)
                        {
                            var processList = serialDetailCreateList.Where(n => n.SKU_ID == _skuId).Take(cc).ToList();
                            BuildReceiptSerialDetail(processList, detailHistory);
                            processSerial = processList.Select(n => n.SERIAL_NO).ToList();
                            // Assigned serials are removed by number so the next detail line
                            // cannot take them again.
                            serialDetailCreateList = serialDetailCreateList.Where(n => !processSerial.Contains(n.SERIAL_NO)).ToList();
                            if (serialDetailCreateList.Count == 0)
                            {
                                // This break leaves only the detail-line loop. Later SKUs find no
                                // serials left and assign nothing.
                                break;
                            }
                        }
                    }
                }

                #region 批量插入序列号
                // Both batch inserts run in one transaction, so history and inventory serials are
                // saved together or not at all.
                var trans = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    if (_historyList.Count > 0)
                    {
                        _crud.BatchInsert(_historyList.ToArray());
                    }
                    if (_invserialList.Count > 0)
                    {
                        _crud.BatchInsert(_invserialList.ToArray());
                    }
                    _unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw new BusinessException(ex.Message + "");
                }
                finally
                {
                    trans.Dispose();
                }
                #endregion
            }

            return result;
        }
        /// <summary>
        /// Binds pending serial DTOs to one receipt detail line. Each DTO takes the line's values,
        /// its GUID as RDH_GUID and a fresh SERIAL_GUID. The DTOs are mapped to history entities
        /// and from those to inventory serials marked New and "Import", and both are appended to
        /// the insert buffers. The buffers must already be initialized.
        /// </summary>
        private void BuildReceiptSerialDetail(List<ReceiptSerialDetailHistoryEditDTO> objectList, receipt_detail_history history)
        {
            foreach (var serialDetailItem in objectList)
            {
                serialDetailItem.Extend(history);
                serialDetailItem.RDH_GUID = history.GUID;
                serialDetailItem.SERIAL_GUID = CommonMethod.GenerateGUID();
                serialDetailItem.RECEIPT_SERIAL_STATUS = ReceiptSerialStatus.Received;
                serialDetailItem.AutoFillModelData(_unity);
            }
            var invserialList = new List<inv_serial>();
            var histoyList = new List<receipt_serial_detail_history>();
            WmsAutoMapper.Mapper.Map(objectList, histoyList);
            WmsAutoMapper.Mapper.Map(histoyList, invserialList);
            invserialList.ForEach(n => { n.SERIAL_STATUS = CommonStatus.New; n.SERIAL_FROM = "Import"; });
            _historyList.AddRange(histoyList);
            _invserialList.AddRange(invserialList);
        }
        /// <summary>
        /// Returns the count last computed by BatchProcessDataSerialIntercept.
        /// </summary>
        public int SuccessCount()
        {
            return SuccessCountNum;
        }
        private int SuccessCountNum;
        #endregion

        /// <summary>
        /// Runs the purchase intercept flow for one SKU on a receipt, taking order id, order type
        /// and owner from the receipt. It throws when the receipt is missing.
        /// </summary>
        public List<string> SerialInterceptProcess(string receiptId, string skuId, List<string> serialList)
        {
            var receipt = _crud.GetByID<receipt>(receiptId);
            if (receipt == null)
            {
                throw new BusinessException("订单不存在");
            }
            SetParam(serialList, receipt.RECEIPT_ID, receipt.RECEIPT_TYPE_SC, new List<string> { skuId }, receipt.OWNER_ID, SysCodeSetting.PURCHASE_SERIAL_INTERCEP_TTYPE);
            return SerialInterceptProcess();
        }


        #region wms7 common
        private string guid;
        private inv_serial invSerial;


        public inv_serial Get(string guid)
        {
            return _crud.GetByID<inv_serial>(guid);
        }

        /// <summary>
        /// Loads the record into invSerial, which the existence checks and Edit and Delete then
        /// use. It is null when no record has this GUID.
        /// </summary>
        public void Init(string guid)
        {
            this.guid = guid;
            invSerial = Get(guid);
        }
        #endregion

        #region 新增

        /// <summary>
        /// Creates a single inventory serial. It validates fields, confirms the supplied GUID is
        /// unused and the serial is unique for owner and SKU, fills defaults, then assigns a fresh
        /// GUID. The message is saved under that new GUID before insert and commit, and sending is
        /// queued only after the commit.
        /// </summary>
        public string Create(InvSerialEditDTO editDto)
        {
            CheckReqired(editDto);
            Init(editDto.SERIAL_GUID);
            CheckAleadyExist();
            CheckInvSerialUnique(editDto);
            SetDefault(editDto);

            // A new GUID always replaces the supplied one, which served only for the existence
            // check above.
            editDto.SERIAL_GUID = CommonMethod.GenerateGUID();

            invSerial = WmsAutoMapper.Mapper.Map<InvSerialEditDTO, inv_serial>(editDto);
            invSerial.ConvertNULL(true);

            baseService.AutoFillModelData(invSerial);
            SaveMessage(StandardPostEventCode.INV_SERIAL_CREATE, editDto);
            _crud.Insert(invSerial);

            unitofWorkWrap.Commit();
            SendMessage();
            return editDto.SERIAL_GUID;
        }
        #endregion

        #region 编辑

        /// <summary>
        /// Updates an existing serial in place. The record loaded by SERIAL_GUID must exist, and
        /// the uniqueness check excludes the record itself through that GUID.
        /// </summary>
        public void Edit(InvSerialEditDTO editDto)
        {
            CheckReqired(editDto);
            Init(editDto.SERIAL_GUID);
            CheckExist();
            CheckInvSerialUnique(editDto);
            // The DTO is mapped onto the loaded entity rather than replacing it, so the update
            // applies to the record that Init fetched.
            WmsAutoMapper.Mapper.Map(editDto, invSerial);
            baseService.AutoFillModelData(invSerial);
            SaveMessage(StandardPostEventCode.INV_SERIAL_EDIT, editDto);
            _crud.Update(invSerial);
            unitofWorkWrap.Commit();
            SendMessage();
        }
        #endregion

        #region 删除

        /// <summary>
        /// Deletes a serial only when it is New or Freeze. The message is recorded under the edit
        /// event code before the delete is committed.
        /// </summary>
        public void Delete(string guid)
        {
            Init(guid);
            CheckExist();
            CheckInvSerialStatus();
            SaveMessage(StandardPostEventCode.INV_SERIAL_EDIT, WmsAutoMapper.Mapper.Map<inv_serial, InvSerialEditDTO>(invSerial));
            unitofWorkWrap.Delete(invSerial);
            unitofWorkWrap.Commit();
            SendMessage();
        }
        #endregion

        #region 保存标准消息
        /// <summary>
        /// 保存标准消息
        /// </summary>
        /// <param name="code"></param>
        /// <param name="order"></param>
        public void SaveMessage(StandardPostEventCode code, InvSerialEditDTO order)
        {
            // Registering the event code here is what lets SendStandardMessage send later. Without
            // a prior SaveMessage, SendMessage sends nothing.
            messageTool.RegisterStandardPostEventCode(code);
            messageTool.SaveStandardPostEventLog(order, order.SERIAL_GUID);
        }
        #endregion

        #region 发送消息
        private void SendStandardMessage()
        {
            // Nothing is sent unless a standard event code was registered by SaveMessage.
            if (!messageTool.IsRegisterPostStandardEventLog) { return; }
            messageTool.SendEventLog(_unity);
        }

        /// <summary>
        /// The send runs on a background task with its own warehouse context, so the caller does
        /// not wait, and a send failure does not undo the committed change.
        /// </summary>
        public void SendMessage()
        {
            new TaskContextWithWh(_unity).RunAsync(taskUnity => SendStandardMessage());
        }
        #endregion

        #region 检查

        private void CheckReqired(InvSerialEditDTO editDto)
        {
            if (string.IsNullOrEmpty(editDto.SERIAL_NO))
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("{0}不能为空"), QuantumFrameworkString.R("SERIAL_NO")));
            }

            if (string.IsNullOrEmpty(editDto.OWNER_ID))
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("{0}不能为空"), QuantumFrameworkString.R("OWNER_ID")));
            }

            if (string.IsNullOrEmpty(editDto.SKU_ID))
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("{0}不能为空"), QuantumFrameworkString.R("SKU_ID")));
            }
        }

        /// <summary>
        /// A serial number may be used once per owner and SKU: another serial record with the same
        /// number that is not shipped yet blocks it (as InvInfoService's check of the same name).
        /// </summary>
        private void CheckInvSerialUnique(InvSerialEditDTO editDto)
        {
            // A null GUID becomes empty so the exclusion compares against a value and, for a new
            // record, excludes nothing.
            var serialGuid = editDto.SERIAL_GUID ?? string.Empty;
            if (_crud.GetQueryableByQuery<inv_serial>(n => n.SERIAL_NO == editDto.SERIAL_NO && n.OWNER_ID == editDto.OWNER_ID && n.SKU_ID == editDto.SKU_ID
                && n.SERIAL_GUID != serialGuid && n.SERIAL_STATUS != InvSerialStatus.Shipped).Any())
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("InvSerialService_Check5"), editDto.SERIAL_NO));
            }
        }

        /// <summary>New records take the SKU name, the session warehouse and SERIAL_FROM "Manual" (as InvInfoService.SaveInvSerial).</summary>
        private void SetDefault(InvSerialEditDTO editDto)
        {
            // SKU_NAME stays null when no SKU matches this owner and SKU id.
            editDto.SKU_NAME = _crud.GetQueryableByQuery<sku>(n => n.OWNER_ID == editDto.OWNER_ID && n.SKU_ID == editDto.SKU_ID).Select(n => n.SKU_NAME).FirstOrDefault();
            editDto.WH_ID = SCM.WMS7.Contract.Common.CommonHelper.GetWarehouseFromSession().WH_ID;
            editDto.SERIAL_FROM = "Manual";
        }

        private void CheckAleadyExist()
        {
            if (invSerial != null)
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("{0}[{1}]已存在"), QuantumFrameworkString.R("SERIAL_GUID"), guid));
            }
        }

        /// <summary>
        /// Only New or Freeze serials may be deleted. Any other state throws with the serial
        /// number.
        /// </summary>
        private void CheckInvSerialStatus()
        {
            if (invSerial.SERIAL_STATUS != InvSerialStatus.New && invSerial.SERIAL_STATUS != InvSerialStatus.Freeze)
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("{0}[{1}]非正常或冻结状态不允许删除"), QuantumFrameworkString.R("SERIAL_NO"), invSerial.SERIAL_NO));
            }
        }

        private void CheckExist()
        {
            if (invSerial == null)
            {
                throw new BusinessException(string.Format(QuantumFrameworkString.R("{0}[{1}]不存在或已删除"), QuantumFrameworkString.R("SERIAL_GUID"), guid));
            }
        }
        #endregion
    }
}
