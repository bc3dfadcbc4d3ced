/*
 * Imports billing rate and rent contract rows that arrive as edit DTOs, saving each row with its
 * own commit and returning the rows that failed, each as a two-item list of the DTO and an error
 * message. Rate import writes or updates the rate header, then rebuilds its detail, row-filter and
 * data-filter child rows, turning the operator and document-type captions of the import into
 * stored codes. Rent import updates or inserts the rent header, seeds contract-status rows for a
 * new contract and rebuilds its detail lines. The public rent import works on the session
 * warehouse and, when a sync setting is on, starts background tasks that replay the same list for
 * other warehouses through the private overload. That overload stamps every row with the target
 * warehouse id.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Inventory.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Execution;
using SCM.WMS7.Service.ExportDocument;
using SCM.WMS7.Service.MessageTaskManager;
using SCM.WMS7.Service.Normalize;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.RuleManagement.SequenceTask;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Utility;
using Quantum.FrameWorkCore.BaseClass.Message;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Specification;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    public partial class BillingService
    {

        #region 导入保存

        /// <summary>
        /// Imports rates into the warehouse in whModel. It returns an empty list when isGlobalWh is
        /// false and null when setting SYS-10083 trims to N. Otherwise it returns one {DTO,
        /// message} entry per rate that was rejected or threw before or during its commit.
        /// </summary>
        private List<object> SaveImportBillingRate(List<object> objectList, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh = true)
        {

            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var range = new List<object>();
            var cache = CacheManager.GetCache();
            // whModel is passed by ref, so this call may replace the object that the rest of the
            // method reads WH_GID from.
            var container = UnityTool.GetUnityContainer(ref whModel);
            if (isGlobalWh)
            {
                if (isGlobalWh)
                {
                    // A value of N turns the whole import off and yields null rather than an empty
                    // list, so callers must tell the two apart. A missing or empty setting lets
                    // the import run.
                    var settingModel = CacheMethod.GetSetting("SYS-10083", null, container);
                    if (settingModel != null && !string.IsNullOrEmpty(settingModel.VALUE) && settingModel.VALUE.Trim() == "N")
                    {
                        return null;
                    }
                }
                #region 业务操作

                // The repositories, the unit of work and the log processor all come from one
                // container and are reused for every row of the loop.
                CrudRepository<billing_contract> billingContractRep = container.Resolve<CrudRepository<billing_contract>>();
                CrudRepository<billing_rate> billingRateRep = container.Resolve<CrudRepository<billing_rate>>();
                CrudRepository<billing_rate_detail> rateDetailRep = container.Resolve<CrudRepository<billing_rate_detail>>();
                CrudRepository<billing_rate_filter> rateFilterRep = container.Resolve<CrudRepository<billing_rate_filter>>();


                CrudRepositoryBase crudRepository = container.Resolve<CrudRepositoryBase>();
                UnitOfWork<scmwmsContext> uow = container.Resolve<UnitOfWork<scmwmsContext>>();
                IOperationLogProcessor processor = container.Resolve<IOperationLogProcessor>();

                for (int i = 0; i < objectList.Count; i++)
                {
                    // The result of ToConvertValue is both what gets saved and what is put in the
                    // failure list for this row.
                    var model = (objectList[i] as BillingRateEditDTO).ToConvertValue<BillingRateEditDTO>();
                    try
                    {
                        // A rate may have no contract. Only a non-empty CONTRACT_ID that cannot be
                        // found rejects the row, which is reported and skipped before anything is
                        // written.
                        if (!string.IsNullOrEmpty(model.CONTRACT_ID) && billingContractRep.GetByID(model.CONTRACT_ID) == null)
                        {
                            range.Add(new List<object>() { model, string.Format("{0},{1}!", model.CONTRACT_ID, C.R("CONTRACT_ID") + C.R("TradePartner_000002")) });
                            continue;
                        }
                        // RATE_ID decides between update and insert. A rate that is found is
                        // changed in place; otherwise a new entity is built and inserted.
                        var rateModel = billingRateRep.GetByID(model.RATE_ID);
                        if (rateModel != null)
                        {
                            // Moving an existing rate to another contract is refused while the old
                            // contract still has a detail row pointing at it. The exception is
                            // caught below and fails only this rate.
                            if (rateModel.CONTRACT_ID != model.CONTRACT_ID)
                            {
                                var details = crudRepository.GetByQuery<billing_contract_detail>(q => q.CONTRACT_ID == rateModel.CONTRACT_ID && q.RATE_ID == model.RATE_ID); //检查是否已与合同绑定的费率
                                if (details.Any())
                                {
                                    throw new BusinessException(string.Format("{0},{1},{2}", C.R("RATE_ID"), model.RATE_ID, C.R("BillingContractService_Check4")));
                                }
                            }
                            // The imported values are mapped first, then AutoFillModelData runs,
                            // and WH_ID is assigned last. So the target warehouse wins over both
                            // the import and the fill.
                            model.MapTo(rateModel);
                            AutoFillModelData<billing_rate>(rateModel);
                            rateModel.WH_ID = whModel.WH_GID;
                            // Writes an Edit entry to the operation log, keyed by rate id; the
                            // insert branch logs New instead.
                            processor.Log(new OperationInfo
                            {
                                BussnessId = rateModel.RATE_ID,
                                OperationModule = OperationModule.RATE,
                                Operation = Operation.Edit
                            });
                        }
                        else
                        {
                            rateModel = new billing_rate();
                            model.MapTo(rateModel);
                            AutoFillModelData<billing_rate>(rateModel);
                            rateModel.WH_ID = whModel.WH_GID;
                            billingRateRep.Insert(rateModel);
                            processor.Log(new OperationInfo
                            {
                                BussnessId = rateModel.RATE_ID,
                                OperationModule = OperationModule.RATE,
                                Operation = Operation.New
                            });
                        }

                        // Child rows are replaced only when the import carries some, so an empty
                        // detail list leaves stored details untouched. The lines that are written
                        // are renumbered 1, 2, 3 in list order, overwriting any imported LINE_ID.
                        if (model.RateDetailList.Count > 0)
                        {
                            rateDetailRep.Delete(q => q.RATE_ID == model.RATE_ID); //清空，再写入。避免行号，是从o开始的，有些在新增的明细前，前端重新刷新一遍
                            int lineId = 0;
                            foreach (var detailModel in model.RateDetailList)
                            {
                                var billRateDetail = new billing_rate_detail();
                                detailModel.MapTo(billRateDetail);
                                AutoFillModelData<billing_rate_detail>(billRateDetail);
                                billRateDetail.LINE_ID = ++lineId;
                                billRateDetail.WH_ID = whModel.WH_GID;
                                rateDetailRep.Insert(billRateDetail);
                            }
                        }

                        // Row filters follow the same delete-then-renumber rule as details. Before
                        // insert, each one also has its captions translated and its field name
                        // resolved.
                        if (model.BillRateFilterList.Count > 0) //行计费项条件
                        {
                            rateFilterRep.Delete(d => d.RATE_ID == model.RATE_ID);//清空，再写入。避免行号，是从o开始的，有些在新增的明细前，前端重新刷新一遍
                            int lineId = 0;
                            foreach (var filterModel in model.BillRateFilterList)
                            {
                                var billRateFilter = new billing_rate_filter();
                                filterModel.MapTo(billRateFilter);
                                // Maps the import's six operator captions to stored symbols such
                                // as ⊂, ==, <>, IN and NOTIN. A caption outside these cases is
                                // kept as written, and a null OPERATOR throws here, failing the
                                // whole rate.
                                switch (billRateFilter.OPERATOR.Trim())
                                {
                                    case "包含":
                                        billRateFilter.OPERATOR = "⊂";
                                        break;
                                    case "不包含":
                                        billRateFilter.OPERATOR = "⊄";
                                        break;
                                    case "等于":
                                        billRateFilter.OPERATOR = "==";
                                        break;
                                    case "不等于":
                                        billRateFilter.OPERATOR = "<>";
                                        break;
                                    case "其中之一":
                                        billRateFilter.OPERATOR = "IN";
                                        break;
                                    case "非其中之一":
                                        billRateFilter.OPERATOR = "NOTIN";
                                        break;
                                }
                                // Maps the document-type caption to the name of the edit DTO whose
                                // columns the filter reads, for example the first case to
                                // ReceiptEditDTO. A caption that matches no case passes through
                                // unchanged and is then used as the DTO name.
                                switch (billRateFilter.FILTER_TABLE.Trim())
                                {
                                    case "入库订单":
                                        billRateFilter.FILTER_TABLE = "ReceiptEditDTO";
                                        break;
                                    case "出库订单":
                                        billRateFilter.FILTER_TABLE = "ShippingOrderEditDTO";
                                        break;
                                    case "移动单":
                                        billRateFilter.FILTER_TABLE = "InvMoveEditDTO";
                                        break;
                                    case "转移单":
                                        billRateFilter.FILTER_TABLE = "InvTransferEditDTO";
                                        break;
                                    case "货权转移单":
                                        billRateFilter.FILTER_TABLE = "InvOtransferEditDTO";
                                        break;
                                    case "包仓合同":
                                        billRateFilter.FILTER_TABLE = "BillingRentEditDTO";
                                        break;
                                    case "增值服务":
                                        billRateFilter.FILTER_TABLE = "VasChargeEditDTO";
                                        break;
                                    case "库存快照":
                                        billRateFilter.FILTER_TABLE = "InventoryHistoryQueryDTO";
                                        break;
                                    case "库存盘点":
                                        billRateFilter.FILTER_TABLE = "InvCountEditDTO";
                                        break;
                                }
                                // Gets that DTO's columns as key/value pairs and swaps the
                                // imported FILTER_FIELD, which is matched against the values, for
                                // the matching key. When the lookup returns null, the field stays
                                // as imported.
                                var fieldInfo = DDLHelper.GetTableColumnByEditDTO(billRateFilter.FILTER_TABLE, false,new string[] { "WH_ID", "FROM_WH_GID" });
                                if (fieldInfo != null)
                                {
                                    billRateFilter.FILTER_FIELD = fieldInfo.FirstOrDefault(s => s.Value == billRateFilter.FILTER_FIELD).Key.ToString();
                                }
                                // Every imported filter is joined with and; LOGIC is never taken
                                // from the import.
                                billRateFilter.LOGIC = "and";
                                AutoFillModelData<billing_rate_filter>(billRateFilter);
                                billRateFilter.LINE_ID = ++lineId;
                                billRateFilter.WH_ID = whModel.WH_GID;
                                rateFilterRep.Insert(billRateFilter);
                            }
                        }
                        // Data filters are deleted and rebuilt like the other child rows. Their
                        // table, however, comes from the rate's price method and not from the
                        // import.
                        if (model.BillRateDataFilterList.Count > 0) //费率计费项条件
                        {
                            crudRepository.Delete<billing_rate_data_filter>(d => d.RATE_ID == model.RATE_ID);
                            var vtable = rateModel.PRICE_METHOD_ID;
                            // Looked up once per rate from PRICE_METHOD_ID on the rate entity,
                            // after the import values were mapped onto it. The imported method
                            // therefore decides the table.
                            var billVieMethod = crudRepository.GetByID<billing_price_method>(vtable);
                            var dataFilterList = new List<billing_rate_data_filter>();
                            int lineId = 0;
                            foreach (var filterModel in model.BillRateDataFilterList)
                            {
                                var billRateDataFilter = new billing_rate_data_filter();
                                filterModel.MapTo(billRateDataFilter);
                                switch (billRateDataFilter.OPERATOR.Trim())
                                {
                                    case "包含":
                                        billRateDataFilter.OPERATOR = "⊂";
                                        break;
                                    case "不包含":
                                        billRateDataFilter.OPERATOR = "⊄";
                                        break;
                                    case "等于":
                                        billRateDataFilter.OPERATOR = "==";
                                        break;
                                    case "不等于":
                                        billRateDataFilter.OPERATOR = "<>";
                                        break;
                                    case "其中之一":
                                        billRateDataFilter.OPERATOR = "IN";
                                        break;
                                    case "非其中之一":
                                        billRateDataFilter.OPERATOR = "NOTIN";
                                        break;
                                }
                                // Overwrites the imported table, so every data filter of one rate
                                // reads the same VALUE_TABLE.
                                billRateDataFilter.FILTER_TABLE = billVieMethod.VALUE_TABLE;
                                var fieldInfo = DDLHelper.GetTableColumnByEditDTO(billRateDataFilter.FILTER_TABLE, false, new string[] { "WH_ID", "FROM_WH_GID" });
                                // Unlike row filters, an unmatched field name is an error here.
                                // The thrown BusinessException skips this rate's commit and
                                // reports the rate as failed. When the column list is null or
                                // empty, the field is kept as imported.
                                if (fieldInfo != null && fieldInfo.Count > 0)
                                {
                                    var fieldName = fieldInfo.FirstOrDefault(s => s.Value == billRateDataFilter.FILTER_FIELD).Key;
                                    if (string.IsNullOrEmpty(fieldName))
                                    {
                                        throw new BusinessException(string.Format(C.R("BillingService_000028"), billRateDataFilter.FILTER_FIELD));
                                    }
                                    billRateDataFilter.FILTER_FIELD = fieldName;
                                }
                                billRateDataFilter.LOGIC = "and";
                                billRateDataFilter.LINE_ID = ++lineId;
                                AutoFillModelData<billing_rate_data_filter>(billRateDataFilter);
                                dataFilterList.Add(billRateDataFilter);
                            }
                            // New data filters go onto the context's set in one AddRange, not
                            // through a repository insert per row.
                            if (dataFilterList.Any())
                            {
                                uow.DataContext.billing_rate_data_filter.AddRange(dataFilterList);
                            }
                        }

                        // One commit per imported rate, so an exception anywhere before this line
                        // leaves that rate's header and child changes unsaved.
                        uow.Commit();
                    }
                    catch (Exception exp)
                    {
                        // The unit of work is shared by every row, so all tracked entries are
                        // detached after a failure. Otherwise the failed rate's pending deletes
                        // and inserts would be saved by the next row's commit.
                        foreach (var entry in uow.DataContext.ChangeTracker.Entries().ToList())
                        {
                            entry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                        }
                        range.Add(new List<object> { model, exp.Message });
                    }
                }
                #endregion
            }
            return range;
        }

        /// <summary>
        /// Imports rent contracts into the session warehouse, using an empty id when there is none.
        /// It returns this warehouse's failed rows as {DTO, message} lists; failures in the
        /// background copies for other warehouses are not part of the result.
        /// </summary>
        public List<object> SaveImportRentContract(List<object> objectList)
        {
            var user = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();
            var localWH = CommonHelper.GetWarehouseFromSession();
            var container = UnityTool.GetUnityContainer(localWH != null ? localWH.WH_GID : string.Empty);
            var range = new List<object>();

            #region 业务操作

            CrudRepository<billing_rent> rentContractRep = container.Resolve<CrudRepository<billing_rent>>();

            CrudRepository<billing_rent_detail> rentContractDelRep = container.Resolve<CrudRepository<billing_rent_detail>>();
            CrudRepository<billing_contract_status> billingContractStatusRep = container.Resolve<CrudRepository<billing_contract_status>>();
            UnitOfWork<scmwmsContext> uow = container.Resolve<UnitOfWork<scmwmsContext>>();

            for (int i = 0; i < objectList.Count; i++)
            {
                var model = (objectList[i] as BillingRentEditDTO).ToConvertValue<BillingRentEditDTO>();
                try
                {
                    // An existing rent may be overwritten only while its STATUS equals
                    // ProcessStatus.New; otherwise it is reported and skipped. An overwritten rent
                    // has its status set back to CommonStatus.New after mapping.
                    var rentModel = rentContractRep.GetByID(model.RENT_ID);
                    if (rentModel != null)
                    {
                        if (rentModel.STATUS != ((decimal)ProcessStatus.New)) //进入流程后，不能编辑修改
                        {
                            range.Add(new List<object> { model, string.Format("{0},{1}，{2}!", model.RENT_ID, C.R("BillingService_000006"), C.R("BillingService_000017")) });
                            continue;
                        }
                        model.MapTo(rentModel);
                        rentModel.STATUS = ((decimal)CommonStatus.New);
                        AutoFillModelData<billing_rent>(rentModel);
                    }
                    else
                    {
                        rentModel = new billing_rent();
                        // STATUS is set on the DTO before mapping, so the inserted entity starts
                        // as CommonStatus.New.
                        model.STATUS = (decimal)CommonStatus.New;
                        model.MapTo(rentModel);
                        AutoFillModelData<billing_rent>(rentModel);
                        rentContractRep.Insert(rentModel);


                        var userInfo = UserContext.GetLoginUser();
                        //初始化状态
                        var statusList = CommonMethod.GetSysCodeDictonary("BillingContractStatus", container);
                        foreach (var item in statusList)
                        {
                            var conModel = new billing_contract_status
                            {
                                GUID = Guid.NewGuid().ToString("N"),
                                WH_ID = localWH != null ? localWH.WH_GID : string.Empty,
                                CONTRACT_ID = rentModel.RENT_ID,
                                STATUS = int.Parse(item.Key),
                                CONTRACT_TYPE = "20",
                                STATUS_NAME = item.Value,
                                SEQ_NO = int.Parse(item.Key)
                            };
                            // Only the status whose key is 10 gets the current user and time at
                            // creation; the other rows leave EXECUTE_BY and EXECUTE_DATE unset
                            // here.
                            if (conModel.STATUS == 10)
                            {
                                conModel.EXECUTE_BY = userInfo.UserID;
                                conModel.EXECUTE_DATE = DateTime.Now;
                            }
                            AutoFillModelData<billing_contract_status>(conModel);
                            billingContractStatusRep.Insert(conModel);
                        }

                    }

                    // Detail lines are replaced only when the import carries some. The stored
                    // lines of this rent are deleted first.
                    if (model.RentDetailList.Count > 0)
                    {
                        rentContractDelRep.Delete(q => q.RENT_ID == model.RENT_ID); //清空，再写入。避免行号，是从o开始的，有些在新增的明细前，前端重新刷新一遍
                        int lineId = 0;
                        foreach (var detailModel in model.RentDetailList)
                        {
                            if (!string.IsNullOrEmpty(detailModel.IS_BYRATE) && detailModel.IS_BYRATE == "N")
                            {
                                if (detailModel.UNIT_PRICE.GetDecValue() == Decimal.Zero || detailModel.RENT_AMOUNT.GetDecValue() == Decimal.Zero)
                                {
                                    range.Add(new List<object> { model, string.Format("{0},LINE_ID:{1}," + C.R("BillingService_000029") + "，" + C.R("BillingService_000030"), model.RENT_ID, detailModel.LINE_ID) });
                                    continue;
                                }
                            }
                            var billRentDetail = new billing_rent_detail();
                            detailModel.MapTo(billRentDetail);
                            AutoFillModelData<billing_rent_detail>(billRentDetail);
                            billRentDetail.LINE_ID = ++lineId;
                            rentContractDelRep.Insert(billRentDetail);
                        }
                    }
                    // Commits the rent header, any new status rows and the kept detail lines
                    // together.
                    uow.Commit();
                }
                catch (Exception exp)
                {
                    // Detaches everything the shared unit of work tracks, so this rent's pending
                    // changes are not saved by the next row's commit.
                    foreach (var entry in uow.DataContext.ChangeTracker.Entries().ToList())
                    {
                        entry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                    }
                    range.Add(new List<object> { model, exp.Message });
                }
            }

            #endregion

            // When the sync setting is on, the same import list is replayed for each warehouse
            // from GetWhList(false), each in its own ScopedTask. The tasks are started and not
            // awaited, and their returned lists are discarded.
            if (GetSyncSysSet())
            {
                // User and session id are read here and captured by the lambdas. The private
                // overload hands them to SetLogicalLoginUser before doing any work on its task.
                var localuser = UserContext.GetLoginUser();
                var localssid = UserContext.GetUserSessionID();
                foreach (var whConfig in GetWhList(false))
                {
                    new ScopedTask(() =>
                    {
                        SaveImportRentContract(objectList, whConfig, localuser, localssid); return;
                    }).Start();

                }
            }

            return range;
        }

        /// <summary>
        /// Rent import for one target warehouse with the same rules as the public method. It
        /// resolves its services from a child scope and sets WH_ID to whModel.WH_GID on rents,
        /// status rows and detail lines.
        /// </summary>
        private List<object> SaveImportRentContract(List<object> objectList, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var range = new List<object>();
            var cache = CacheManager.GetCache();
            // The child scope is disposed when this block ends, so everything resolved from it is
            // used only inside the loop below.
            using (var scope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var container = scope.GetWorkContext<Quantum.Framework.IWmsWorkContext>();
                CrudRepository<billing_rent> rentContractRep = container.Resolve<CrudRepository<billing_rent>>();

                CrudRepository<billing_rent_detail> rentContractDelRep = container.Resolve<CrudRepository<billing_rent_detail>>();
                CrudRepository<billing_contract_status> billingContractStatusRep = container.Resolve<CrudRepository<billing_contract_status>>();
                UnitOfWork<scmwmsContext> uow = container.Resolve<UnitOfWork<scmwmsContext>>();

                for (int i = 0; i < objectList.Count; i++)
                {
                    var model = (objectList[i] as BillingRentEditDTO).ToConvertValue<BillingRentEditDTO>();
                    try
                    {
                        var rentModel = rentContractRep.GetByID(model.RENT_ID);
                        if (rentModel != null)
                        {
                            if (rentModel.STATUS != ((decimal)ProcessStatus.New)) //进入流程后，不能编辑修改
                            {
                                range.Add(new List<object> { model, string.Format("{0},{1}，{2}!", model.RENT_ID, C.R("BillingService_000006"), C.R("BillingService_000017")) });
                                continue;
                            }
                            model.MapTo(rentModel);
                            rentModel.STATUS = ((decimal)CommonStatus.New);
                            AutoFillModelData<billing_rent>(rentModel);
                            // WH_ID is assigned after AutoFillModelData, so the target warehouse
                            // is what gets saved.
                            rentModel.WH_ID = whModel.WH_GID;
                        }
                        else
                        {
                            rentModel = new billing_rent();
                            model.STATUS = (decimal)CommonStatus.New;
                            model.MapTo(rentModel);
                            AutoFillModelData<billing_rent>(rentModel);
                            rentModel.WH_ID = whModel.WH_GID;
                            rentContractRep.Insert(rentModel);


                            var userInfo = UserContext.GetLoginUser();
                            //初始化状态
                            var statusList = CommonMethod.GetSysCodeDictonary("BillingContractStatus", container);
                            foreach (var item in statusList)
                            {
                                var conModel = new billing_contract_status
                                {
                                    GUID = Guid.NewGuid().ToString("N"),
                                    WH_ID = whModel != null ? whModel.WH_GID : string.Empty,
                                    CONTRACT_ID = rentModel.RENT_ID,
                                    STATUS = int.Parse(item.Key),
                                    CONTRACT_TYPE = "20",
                                    STATUS_NAME = item.Value,
                                    SEQ_NO = int.Parse(item.Key)
                                };
                                if (conModel.STATUS == 10)
                                {
                                    conModel.EXECUTE_BY = userInfo.UserID;
                                    conModel.EXECUTE_DATE = DateTime.Now;
                                }
                                AutoFillModelData<billing_contract_status>(conModel);
                                // Sets WH_ID again after AutoFillModelData, so the value inserted
                                // is the target warehouse even if the fill changed the
                                // initializer's value.
                                conModel.WH_ID = whModel.WH_GID;
                                billingContractStatusRep.Insert(conModel);
                            }

                        }

                        if (model.RentDetailList.Count > 0)
                        {
                            rentContractDelRep.Delete(q => q.RENT_ID == model.RENT_ID); //清空，再写入。避免行号，是从o开始的，有些在新增的明细前，前端重新刷新一遍
                            int lineId = 0;
                            foreach (var detailModel in model.RentDetailList)
                            {
                                if (!string.IsNullOrEmpty(detailModel.IS_BYRATE) && detailModel.IS_BYRATE == "N")
                                {
                                    if (detailModel.UNIT_PRICE.GetDecValue() == Decimal.Zero || detailModel.RENT_AMOUNT.GetDecValue() == Decimal.Zero)
                                    {
                                        range.Add(new List<object> { model, string.Format("{0},LINE_ID:{1}," + C.R("不按费率计算") + "，" + C.R("单价和费用必输"), model.RENT_ID, detailModel.LINE_ID) });
                                        continue;
                                    }
                                }
                                var billRentDetail = new billing_rent_detail();
                                detailModel.MapTo(billRentDetail);
                                AutoFillModelData<billing_rent_detail>(billRentDetail);
                                // Detail lines also get the target warehouse, after the fill and
                                // before numbering.
                                billRentDetail.WH_ID = whModel.WH_GID;
                                billRentDetail.LINE_ID = ++lineId;
                                rentContractDelRep.Insert(billRentDetail);
                            }
                        }
                        uow.Commit();
                    }
                    catch (Exception exp)
                    {
                        range.Add(new List<object> { model, exp.Message });
                    }
                }

            }
            return range;
        }

        /// <summary>
        /// Blocks editing or deleting a record whose data source equals OMS, compared in upper
        /// case, so oms and Oms are blocked too. A null or empty source passes without an error.
        /// </summary>
        public void CheckIsOms(string dataSource)
        {
            if (!string.IsNullOrEmpty(dataSource))
            {
                if (dataSource.ToUpper() == "OMS")
                {
                    throw new BusinessException(C.R("数据来源为OMS,不允许编辑删除!"));
                }
            }

        }
        #endregion
    }
}
