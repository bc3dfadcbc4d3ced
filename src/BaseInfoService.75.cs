/*
 * Builds owner receipt and order process setting rows, and applies synced owner, customer and SKU
 * data to one warehouse's database. The four builders copy the warehouse, owner and order type
 * from an owner type setting, give each row a fresh GUID and fixed Y/N flags, and tie each step
 * row to its header through the header's GUID, so the header must be built first. Each sync method
 * sets the logical login user and opens a child work scope from the warehouse config DTO. It
 * resolves repositories and a unit of work inside that scope and returns SyncResult entries: IS_OK
 * Y, or N with the exception message. Deletes treat each list item as a string array of IDs and
 * commit per item, while customer sync can commit per record or once for the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO;
using Quantum.Architecture.CQRS;
using SCM.WMS7.Model.Models;
using System.Linq.Dynamic;
using SCM.Contract.ConvertValue;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Exceptions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Logic;
using SCM.WMS7.DTO.InBound;
using SCM.WMS7.DTO.OutBound;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.Linq;
using Quantum.Applications;
using System.Transactions;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.OMService.Common;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.Contract;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework;
using SCM.WMS7.DTO.Report;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Model.DTO;
using SCM.RoleManage.DTO;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.CustomEntity.Base;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region OwnerRP或OP
        /// <summary>
        /// 设置OwnerRPSetting
        /// </summary>
        /// <returns></returns>
        private owner_rp_setting SetOwnerrpsetting(owner_type_setting asntype, string flow)
        {
            // Builds an unsaved receipt process header from an owner type setting; the order type
            // code and description become the receipt type, and the flow string is stored
            // unchanged.
            owner_rp_setting v = new owner_rp_setting();
            v.WH_ID = asntype.WH_ID;
            // The "N" format gives 32 hex digits with no hyphens; step rows built by
            // SetOwnerrpsettingList copy this value as their link.
            v.ORPS_GUID = Guid.NewGuid().ToString("N");
            v.OWNER_ID = asntype.OWNER_ID;
            v.RECEIPT_TYPE_SC = asntype.OWNER_ORDER_TYPE_SC;
            v.RECEIPT_TYPE_DESCR = asntype.OWNER_ORDER_TYPE_DESCR;
            // Fixed defaults: OMS, EDI, manual, import and putaway are on, and PO, arrival,
            // pre-QC, palletizing and QC are off, whatever the source setting holds.
            v.IS_OMS = "Y";
            v.IS_PO = "N";
            v.IS_EDI = "Y";
            v.IS_MANUL = "Y";
            v.IS_IMPORT = "Y";
            v.IS_ARRIVAL = "N";
            v.IS_PREQC = "N";
            v.IS_PALLETIZED = "N";
            v.IS_QC = "N";
            v.IS_PUTAWAY = "Y";
            v.IS_ACTIVE = "Y";
            v.RECEIPT_OPERATION_FLOW = flow;
            // The execution order comes straight from the owner type setting's SEQ_NO.
            v.EXECUTE_SEQ_NO = asntype.SEQ_NO;
            v.UPDATED_BY = asntype.UPDATED_BY;
            v.UPDATED_DATE = DateTime.Now;
            // The creator is the source row's last updater, and both timestamps use local server
            // time from DateTime.Now.
            v.CREATED_BY = asntype.UPDATED_BY;
            v.CREATED_DATE = DateTime.Now;
            return v;
        }
        /// <summary>
        /// 设置OwnerRPSettingList
        /// </summary>
        /// <returns></returns>
        private owner_rp_setting_list SetOwnerrpsettingList(owner_rp_setting asntype, int stepsc, string stepDescr, decimal seqNo)
        {
            // Builds one step row under a receipt header; asntype here is the header returned by
            // SetOwnerrpsetting, not an owner type setting.
            owner_rp_setting_list v = new owner_rp_setting_list();
            v.WH_ID = asntype.WH_ID;
            v.GUID = Guid.NewGuid().ToString("N");
            // Links the step to its header, so the header's ORPS_GUID must already be assigned, as
            // SetOwnerrpsetting does.
            v.ORPS_GUID = asntype.ORPS_GUID;
            v.EXECUTE_STEP_SC = stepsc;
            v.EXECUTE_STEP_DESCR = stepDescr;
            v.SEQ_NO = seqNo;
            v.UPDATED_BY = asntype.UPDATED_BY;
            v.UPDATED_DATE = DateTime.Now;
            v.CREATED_BY = asntype.UPDATED_BY;
            v.CREATED_DATE = DateTime.Now;
            return v;
        }
        /// <summary>
        /// 设置OwnerOpSetting
        /// </summary>
        /// <returns></returns>
        private owner_op_setting SetOwneropsetting(owner_type_setting sotype, string flow)
        {
            // Outbound counterpart of SetOwnerrpsetting, building an order process header with its
            // own GUID and fixed flags.
            owner_op_setting v = new owner_op_setting();
            v.WH_ID = sotype.WH_ID;
            v.OOPS_GUID = Guid.NewGuid().ToString("N");
            v.OWNER_ID = sotype.OWNER_ID;
            v.ORDER_TYPE_SC = sotype.OWNER_ORDER_TYPE_SC;
            v.ORDER_TYPE_DESCR = sotype.OWNER_ORDER_TYPE_DESCR;
            // Only OMS, EDI, manual and import are on; stock-up, wave, review, weight, handover,
            // loading and wave-after-allocate are all off.
            v.IS_OMS = "Y";
            v.IS_SO = "N";
            v.IS_EDI = "Y";
            v.IS_MANUL = "Y";
            v.IS_IMPORT = "Y";
            v.IS_STOCKUP = "N";
            v.IS_WAVE = "N";
            v.IS_REVIEW = "N";
            v.IS_WEIGHT = "N";
            v.IS_HANDOVER = "N";
            v.IS_LOADING = "N";
            v.IS_WAVE_AFTER_ALLOCATE = "N";
            v.IS_ACTIVE = "Y";
            v.ORDER_OPERATION_FLOW = flow;
            v.EXECUTE_SEQ_NO = sotype.SEQ_NO;
            v.UPDATED_BY = sotype.UPDATED_BY;
            v.UPDATED_DATE = DateTime.Now;
            v.CREATED_BY = sotype.UPDATED_BY;
            v.CREATED_DATE = DateTime.Now;
            return v;
        }
        /// <summary>
        /// 设置OwnerOPSettingList
        /// </summary>
        /// <returns></returns>
        private owner_op_setting_list SetOwneropsettingList(owner_op_setting sotype, int stepsc, string stepDescr, decimal seqNo)
        {
            // Builds one step row under an order header, linked through OOPS_GUID, which
            // SetOwneropsetting must already have set.
            owner_op_setting_list v = new owner_op_setting_list();
            v.WH_ID = sotype.WH_ID;
            v.GUID = Guid.NewGuid().ToString("N");
            v.OOPS_GUID = sotype.OOPS_GUID;
            v.EXECUTE_STEP_SC = stepsc;
            v.EXECUTE_STEP_DESCR = stepDescr;
            v.SEQ_NO = seqNo;
            v.UPDATED_BY = sotype.UPDATED_BY;
            v.UPDATED_DATE = DateTime.Now;
            v.CREATED_BY = sotype.UPDATED_BY;
            v.CREATED_DATE = DateTime.Now;
            return v;
        }

        #endregion

        /// <summary>
        /// 删除业主
        /// </summary>
        /// <param name="objList"></param>
        /// <param name="WhConfigDto"></param>
        private List<SyncResult> SyncDeleteOwner(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Sets the logical login user before the child scope is opened and the repositories
            // are resolved.
            SCM.WMS7.Service.Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> syncresult = new List<SyncResult>();
            using (IWorkContextScope childContainer = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                var ownerRepository = childContainer.Resolve<CrudRepository<owner>>();
                var ownertypeRepository = childContainer.Resolve<CrudRepository<owner_type_setting>>();
                var ownerWorkRepository = childContainer.Resolve<CrudRepository<owner_work_setting>>();
                var ownerrpsettingRepository = childContainer.Resolve<CrudRepository<owner_rp_setting>>();
                var owneropsettingRepository = childContainer.Resolve<CrudRepository<owner_op_setting>>();
                var ownerrpsettingListsRepository = childContainer.Resolve<CrudRepository<owner_rp_setting_list>>();
                var owneropsettingListsRepository = childContainer.Resolve<CrudRepository<owner_op_setting_list>>();
                var unitOfWork = childContainer.Resolve<UnitOfWork<scmwmsContext>>();

                if (objList != null && objList.Count > 0)
                {
                    foreach (var item in objList)
                    {
                        // Each item should be a string array of owner IDs; any other type makes
                        // delItem null, the first Contains call throws, and the catch reports the
                        // item as failed with an empty DATA_ID.
                        string[] delItem = item as string[];
                        try
                        {
                            // Child rows go first: type and work settings, then each receipt and
                            // order header after its step rows, and the owner itself last.
                            ownertypeRepository.Delete(q => delItem.Contains(q.OWNER_ID));
                            ownerWorkRepository.Delete(q => delItem.Contains(q.OWNER_ID));
                            var ownerList = ownerrpsettingRepository.GetByQuery(q => delItem.Contains(q.OWNER_ID)).ToList();
                            foreach (var RpSetitem in ownerList)
                            {
                                // A header's step rows are deleted before the header by its key;
                                // the headers are read into a list first so the loop does not
                                // iterate a live query while deleting.
                                ownerrpsettingListsRepository.Delete(d => d.ORPS_GUID == RpSetitem.ORPS_GUID);
                                ownerrpsettingRepository.Delete(RpSetitem.ORPS_GUID);
                            }
                            var ownerOpList = owneropsettingRepository.GetByQuery(q => delItem.Contains(q.OWNER_ID)).ToList();
                            foreach (var OpSetitem in ownerOpList)
                            {
                                owneropsettingListsRepository.Delete(d => d.OOPS_GUID == OpSetitem.OOPS_GUID);
                                owneropsettingRepository.Delete(OpSetitem.OOPS_GUID);
                            }
                            ownerRepository.Delete(d => delItem.Contains(d.OWNER_ID));
                            // One commit per item, so items already committed stay deleted when a
                            // later item fails.
                            unitOfWork.Commit(true);
                            // DATA_ID joins the item's IDs, so {"A","B"} is reported as "A,B";
                            // this method reports WH_ID, while the customer methods report WH_GID.
                            syncresult.Add(new SyncResult() { WH_ID = WhConfigDto.WH_ID, DATA_ID = string.Join(",", delItem), IS_OK = "Y", ERROR_MSG = "" });

                        }
                        catch (Exception ce)
                        {
                            syncresult.Add(new SyncResult() { WH_ID = WhConfigDto.WH_ID, DATA_ID = string.Join(",", delItem ?? new string[0]), IS_OK = "N", ERROR_MSG = ce.Message });
                        }
                    }
                }
            }
            return syncresult;
        }

        /// <summary>
        /// 同步客户信息
        /// </summary>
        /// <param name="objList"></param>
        /// <param name="WhConfigDto"></param>
        private List<SyncResult> SyncCustomer(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Non-batch entry point: each customer record is committed and reported on its own.
            return SyncCustomer(objList, WhConfigDto, loginUser, userssid, false);
        }

        /// <summary>
        /// Inserts new customers or updates existing ones, keyed by CUSTOMER_ID; isBatch chooses
        /// between one commit per record and one commit for all records.
        /// </summary>
        private List<SyncResult> SyncCustomer(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isBatch)
        {
            SCM.WMS7.Service.Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> syncresult = new List<SyncResult>();
            using (IWorkContextScope childContainer = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                var CustomerRepository = childContainer.Resolve<CrudRepository<customer>>();
                var codeDetailRepository = childContainer.Resolve<CrudRepository<sys_code_detail>>();
                var unitOfWork = childContainer.Resolve<UnitOfWork<scmwmsContext>>();

                if (objList != null && objList.Count > 0)
                {
                    List<customer> addlist = new List<customer>();
                    List<CustomerEditDTO> bulkInsertList = new List<CustomerEditDTO>();
                    // The LpnPrintMethod codes are loaded once, sorted by SEQ_NO, so the
                    // lowest-sequence code becomes the default for every new customer in this
                    // call.
                    List<sys_code_detail> codeList = codeDetailRepository.GetByQuery(s => s.SYS_CODE_TYPE == "LpnPrintMethod").OrderBy(q => q.SEQ_NO).ToList();
                    foreach (var item in objList)
                    {
                        // Maps the loosely typed item onto a CustomerEditDTO before the try block,
                        // so a mapping exception is not caught here.
                        CustomerEditDTO curitem = CommonMethod.MapData<object, CustomerEditDTO>(item, new CustomerEditDTO(), null, "", false, false, true, false);
                        try
                        {
                            customer itemCustomer = CustomerRepository.GetByID(curitem.CUSTOMER_ID);
                            if (itemCustomer == null)
                            {
                                // The default print method is set only for new customers; existing
                                // customers keep theirs unless the field-setting mapping below
                                // changes it.
                                if (codeList != null && codeList.Count > 0)
                                {
                                    curitem.LPN_PRINT_METHOD = codeList.FirstOrDefault().SYS_CODE;
                                }
                                customer add = WmsAutoMapper.Mapper.Map<CustomerEditDTO, customer>(curitem);
                                // New rows are only collected in addlist; they reach the context
                                // through AddRange just before a commit.
                                AutoFillModelData<customer>(add);
                                add.WH_ID = WhConfigDto.WH_GID;
                                addlist.Add(add);
                            }
                            else
                            {
                                // Saves DOMAIN_NAME before the field-setting mapping and restores
                                // it afterwards, so a sync can never change an existing customer's
                                // domain name.
                                string domainName = itemCustomer.DOMAIN_NAME;
                                // Only the fields that the warehouse's field settings allow for
                                // the customer form's SYNC mode are copied onto the loaded entity.
                                new CommonMethod().MapDataByWhFieldSetting<CustomerEditDTO, customer>(curitem, itemCustomer, FormKeys.customer.ToString(), SyncFormKeys.SYNC.ToString());
                                AutoFillModelData<customer>(itemCustomer);
                                itemCustomer.WH_ID = WhConfigDto.WH_GID;
                                itemCustomer.DOMAIN_NAME = domainName;
                            }
                        }
                        catch (Exception ce)
                        {
                            syncresult.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = curitem.CUSTOMER_ID, IS_OK = "N", ERROR_MSG = ce.Message });
                            continue;
                        }
                        // A record whose mapping or lookup failed above has been reported and
                        // skipped, so it never reaches this commit.
                        if (!isBatch)
                        {
                            try
                            {
                                if (addlist.Any())
                                {
                                    // The list is cleared after AddRange so that a customer added
                                    // for an earlier record is not added again at the next commit.
                                    unitOfWork.DataContext.customers.AddRange(addlist);
                                    addlist.Clear();
                                }
                                // In per-record mode this commit also saves the update made to an
                                // existing customer in this same iteration.
                                unitOfWork.Commit(true);
                                syncresult.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = curitem.CUSTOMER_ID, IS_OK = "Y", ERROR_MSG = "" });
                            }
                            catch (Exception ce)
                            {
                                syncresult.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = curitem.CUSTOMER_ID, IS_OK = "N", ERROR_MSG = ce.Message });
                            }
                        }
                        else
                        {
                            // Only records whose try block above succeeded are queued, so each is
                            // reported once with the batch commit's outcome.
                            bulkInsertList.Add(curitem);
                        }
                    }
                    // If every record failed in the try block, nothing is queued and no commit
                    // runs.
                    if (isBatch && bulkInsertList.Any())
                    {
                        try
                        {
                            if (addlist.Any())
                            {
                                unitOfWork.DataContext.customers.AddRange(addlist);
                                addlist.Clear();
                            }
                            // One commit covers all new and updated customers, so every queued
                            // record gets the same outcome: all Y, or all N with the same message.
                            unitOfWork.Commit(true);
                            foreach (var item in bulkInsertList)
                            {
                                syncresult.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.CUSTOMER_ID, IS_OK = "Y", ERROR_MSG = "" });
                            }
                        }
                        catch (Exception ce)
                        {
                            foreach (var item in bulkInsertList)
                            {
                                syncresult.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = item.CUSTOMER_ID, IS_OK = "N", ERROR_MSG = ce.Message });
                            }
                        }
                    }
                    // Clears the customer cache whenever the input list was non-empty, even if
                    // every record failed.
                    CacheMethod.ClearCache<SCM.WMS7.Model.Models.customer>(false, WhConfigDto);
                }
            }
            return syncresult;
        }

        /// <summary>
        /// 删除delete
        /// </summary>
        /// <param name="objList"></param>
        /// <returns></returns>
        private List<SyncResult> SyncDeleteCustomer(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Deletes customers one item at a time, refusing any customer that order settings or
            // shipping trade partners still reference.
            SCM.WMS7.Service.Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<SyncResult> syncresult = new List<SyncResult>();
            using (IWorkContextScope childContainer = UnityTool.GetCreateChildContainer(ref WhConfigDto))
            {
                var ownerOpRepository = childContainer.Resolve<CrudRepository<owner_op_setting>>();
                var tradePartnerRepository = childContainer.Resolve<CrudRepository<shipping_trade_partner>>();
                var unitOfWork = childContainer.Resolve<UnitOfWork<scmwmsContext>>();

                if (objList != null && objList.Count > 0)
                {
                    foreach (var item in objList)
                    {
                        string[] delItem = item as string[];
                        try
                        {
                            // Only the array's first element is used as the customer ID, while
                            // DATA_ID below still joins every element.
                            string customerid = delItem.FirstOrDefault();
                            List<owner_op_setting> opList = ownerOpRepository.GetByQuery(q => q.CUSTOMER_ID == customerid).ToList();
                            List<shipping_trade_partner> partnerList = tradePartnerRepository.GetByQuery(q => q.CUSTOMER_ID == customerid).ToList();
                            // Order settings are checked before trade partners, so a customer
                            // referenced by both gets only the order-setting message.
                            if (opList != null && opList.Count > 0)
                            {
                                var massage = C.R("BaseInfoService_000073");
                                syncresult.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", delItem), IS_OK = "N", ERROR_MSG = massage });
                                continue;
                            }
                            if (partnerList != null && partnerList.Count > 0)
                            {
                                var massage = C.R("BaseInfoService_000074");
                                syncresult.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", delItem), IS_OK = "N", ERROR_MSG = massage });
                                continue;
                            }

                            // The row is removed by a SQL delete on CUSTOMER by CUSTOMER_ID, then
                            // committed on its own, so each item succeeds or fails independently.
                            SCM.WMS7.Service.Common.CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "CUSTOMER", "CUSTOMER_ID", delItem.FirstOrDefault(), null);
                            unitOfWork.Commit(true);
                            syncresult.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", delItem), IS_OK = "Y", ERROR_MSG = "" });
                        }
                        catch (Exception ex)
                        {
                            // Falls back to an empty array so a non-array item is still reported,
                            // with an empty DATA_ID.
                            syncresult.Add(new SyncResult() { WH_ID = WhConfigDto.WH_GID, DATA_ID = string.Join(",", delItem ?? new string[0]), IS_OK = "N", ERROR_MSG = ex.Message });
                        }
                    }
                }
            }
            return syncresult;
        }

        /// <summary>
        /// 同步SKU信息
        /// </summary>
        /// <param name="objList"></param>
        /// <param name="WhConfigDto"></param>
        private List<SyncResult> SyncSku(List<object> objList, WHConfigQueryDTO WhConfigDto, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Non-batch entry point for SKU sync, passing isBatch as false like the customer
            // wrapper.
            return SyncSku(objList, WhConfigDto, loginUser, userssid, false);
        }
    }
}
