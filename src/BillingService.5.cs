/*
 * Copies billing rates with their detail, constraint, filter and data-filter rows onto a contract,
 * and saves edited rate dates and unit prices, each within one warehouse's unit of work.
 * SaveContractCopyDetail restores the passed user, opens a child container for the warehouse,
 * loads the source rates and children by the old rate ids, gives every rate a newly generated id,
 * re-points the children to it, appends numbered contract detail lines and commits once.
 * SaveBillingRateDetail updates dates and prices for rates already on the contract, then may start
 * one ScopedTask per warehouse to repeat the save there. For global-warehouse calls, setting
 * SYS-10083 with value N suppresses the local save.
 */
using SCM.WMS7.DTO;
using Microsoft.Extensions.DependencyInjection;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWork.Common.ApiCache;
using Quantum.FrameWork.Common.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper.Json;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.QueryEx;
using Quantum.FrameWorkCore.Infrastructure;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Exceptions;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Parameter;
using SCM.WMS7.Service.Picking;
using SCM.WMS7.Service.Region.DataConvert;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WarehouseDefaultValue;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Panda.DynamicWebApi;
using Quantum.FrameworkCore.Infrastructure.QueueLock;
using Quantum.FrameWorkCore.UserSession.Notification;
using SCM.WMS7.DTO.Output.Billings;
using SCM.WMS7.Service.Const;
using SCM.WMS7.Service.ExportImportTask;
using SCM.WMS7.Service.PubXML;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// Copies the comma-separated rates in rateids into contract id for the warehouse in
        /// whModel. Its parameters carry the user and session explicitly, so it can run away from
        /// the caller's context.
        /// </summary>
        private void SaveContractCopyDetail(string id, string rateids, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            // Binds the passed user and session id to the current logical context before the scope
            // is created, so the work below runs as that user.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // whModel is passed by ref to build a child container for that warehouse. Everything
            // resolved from scope is released when the using block ends.
            using (var scope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();

                // Only global-warehouse calls check SYS-10083. A missing setting, an empty value
                // or any trimmed value other than exactly "N" lets the copy proceed.
                if (isGlobalWh)
                {
                    var wmsNotifySetVal = CacheMethod.GetSetting("SYS-10083", null, unity);
                    if (wmsNotifySetVal != null && !string.IsNullOrEmpty(wmsNotifySetVal.VALUE) && wmsNotifySetVal.VALUE.Trim() == "N")
                    {
                        // Returns before anything is staged, so nothing is written for this
                        // warehouse.
                        return;
                    }
                }
                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>(); // 获取一个工作单元
                var _iOperationLogProcessor = unity.Resolve<IOperationLogProcessor>();
                // Turns off automatic change scanning on the context. Rows passed to AddRange are
                // still tracked as added, so the commit below inserts them.
                uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                var _iQueryEx = unity.Resolve<CrudRepositoryBase>(); // 获取一个增删改查的基类
                var cache = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
                var relatedtaskModel = whModel;
                //复制contract(new)
                var dtoIds = rateids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> rateidlist = dtoIds.ToList();
                var ConDetailDatas = _iQueryEx.GetByQuery<billing_contract_detail>(q => q.CONTRACT_ID == id);
                decimal newConDetailMax = ConDetailDatas == null ? 1 : Convert.ToDecimal(ConDetailDatas.Max(m => m.LINE_ID)) + 1;
                // Each table is read once for all requested rates; the rows are then split per
                // rate in memory below.
                var datas = _iQueryEx.GetByQuery<billing_rate>(q => rateidlist.Contains(q.RATE_ID));
                var ratedetaildatas = _iQueryEx.GetByQuery<billing_rate_detail>(q => rateidlist.Contains(q.RATE_ID));
                var rateConstraintdatas = _iQueryEx.GetByQuery<billing_rate_constraint>(q => rateidlist.Contains(q.RATE_ID));
                var rateFilterdatas = _iQueryEx.GetByQuery<billing_rate_filter>(q => rateidlist.Contains(q.RATE_ID));
                var rateDataFilterdatas = _iQueryEx.GetByQuery<billing_rate_data_filter>(q => rateidlist.Contains(q.RATE_ID));
                var saveratedatas = new List<billing_rate>();
                var saveratedetaildatas = new List<billing_rate_detail>();
                var saverateconstraintdatas = new List<billing_rate_constraint>();
                var saverateFilterdatas = new List<billing_rate_filter>();
                var saverateDataFilterdatas = new List<billing_rate_data_filter>();
                datas.ForEach(f =>
                   {
                       // The old id must be kept because the children are still keyed by it. It is
                       // also stored as RATE_NAME and as ST_RATE_ID, the link back to the source
                       // rate.
                       var oldRateId = f.RATE_ID;
                       f.RATE_NAME = f.RATE_ID;
                       // The number generator is called once per rate, so each copied rate gets
                       // its own BILLING_RATE number.
                       f.RATE_ID = unity.CR<NextNumGenService>(_nextNumberGenService).GenNextNumStr("BILLING_RATE", whModel);
                       f.ST_RATE_ID = oldRateId;

                       // Matching uses oldRateId because f.RATE_ID already holds the new number at
                       // this point.
                       var ratedetaillist = ratedetaildatas.Where(w => w.RATE_ID == oldRateId).ToList();
                       if (ratedetaillist.Count > 0)
                       {
                           ratedetaillist.ForEach(detail =>
                               {
                                   // The loaded detail is re-pointed and stripped of user info,
                                   // then mapped into a fresh entity. Only that copy is saved,
                                   // stamped with the target warehouse.
                                   detail.RATE_ID = f.RATE_ID;
                                   detail.ClearInDtoUserInfo();
                                   var d = CommonMethod.MapData(detail, new billing_rate_detail());
                                   AutoFillModelData(d);
                                   d.WH_ID = whModel.WH_GID;
                                   saveratedetaildatas.Add(d);
                               });
                       }
                       #region 费用转移功能

                       var rateConstraintlist = rateConstraintdatas.Where(w => w.RATE_ID == oldRateId).ToList();
                       if (rateConstraintlist.Count > 0)
                       {
                           rateConstraintlist.ForEach(constraint =>
                           {
                               constraint.RATE_ID = f.RATE_ID;
                               constraint.ClearInDtoUserInfo();
                               var d = CommonMethod.MapData(constraint, new billing_rate_constraint());
                               AutoFillModelData(constraint);
                               constraint.WH_ID = whModel.WH_GID;
                               saverateconstraintdatas.Add(constraint);
                           });
                       }
                       var rateFilterlist = rateFilterdatas.Where(w => w.RATE_ID == oldRateId).ToList();
                       if (rateFilterlist.Count > 0)
                       {
                           // Filters follow the same pattern as details: the re-pointed row is
                           // mapped to a new entity and tagged with the warehouse.
                           rateFilterlist.ForEach(filter =>
                           {
                               filter.RATE_ID = f.RATE_ID;
                               filter.ClearInDtoUserInfo();
                               var d = CommonMethod.MapData(filter, new billing_rate_filter());
                               AutoFillModelData(d);
                               d.WH_ID = whModel.WH_GID;
                               saverateFilterdatas.Add(d);
                           });
                       }
                       var rateDataFilterlist = rateDataFilterdatas.Where(w => w.RATE_ID == oldRateId).ToList();
                       if (rateDataFilterlist.Count > 0)
                       {
                           rateDataFilterlist.ForEach(filter =>
                           {
                               filter.RATE_ID = f.RATE_ID;
                               filter.ClearInDtoUserInfo();
                               var d = CommonMethod.MapData(filter, new billing_rate_data_filter());
                               AutoFillModelData(d);
                               saverateDataFilterdatas.Add(d);
                           });
                       }
                       #endregion
                       // The rate itself is cloned last, after its children have captured the new
                       // RATE_ID.
                       f.ClearInDtoUserInfo();
                       var m = CommonMethod.MapData(f, new billing_rate());
                       // The copy is attached to the target contract and warehouse.
                       m.CONTRACT_ID = id;
                       AutoFillModelData(m);
                       m.WH_ID = whModel.WH_GID;
                       saveratedatas.Add(m);
                   });

                // Each AddRange runs only when something was collected; nothing is written until
                // the commit below.
                if (saveratedatas.Count > 0)
                {

                    uow.DataContext.billing_rate.AddRange(saveratedatas);
                }

                if (saverateconstraintdatas.Count > 0)
                {
                    uow.DataContext.billing_rate_constraint.AddRange(saverateconstraintdatas);
                }
                if (saveratedetaildatas.Count > 0)
                {
                    uow.DataContext.billing_rate_detail.AddRange(saveratedetaildatas);
                }
                if (saverateFilterdatas.Count > 0)
                {
                    uow.DataContext.billing_rate_filter.AddRange(saverateFilterdatas);
                }
                if (saverateDataFilterdatas.Count > 0)
                {
                    uow.DataContext.billing_rate_data_filter.AddRange(saverateDataFilterdatas);
                }
                var detailDto = new List<billing_contract_detail>();
                // One contract line is added per distinct new rate id, numbered consecutively: if
                // newConDetailMax is 6 and two rates were copied, the lines get 6 and 7.
                foreach (var tt in datas.Select(s => s.RATE_ID).Distinct().ToList())
                {
                    var adddetailDto = new billing_contract_detail();

                    // relatedtaskModel is whModel, so this is the same warehouse id written on the
                    // rates, or an empty string when the model is null.
                    adddetailDto.WH_ID = relatedtaskModel?.WH_GID ?? string.Empty;
                    adddetailDto.CONTRACT_ID = id;
                    adddetailDto.IS_ACTIVE = Ynstatus.Y.ToString();
                    adddetailDto.RATE_ID = tt;
                    adddetailDto.LINE_ID = newConDetailMax;
                    adddetailDto.IS_COPY = Ynstatus.Y.ToString(); //费用转移要让界面标识为可调期分组读取
                    AutoFillModelData(adddetailDto);
                    detailDto.Add(adddetailDto);
                    newConDetailMax++;

                }

                // A CopyDetail operation log is written only when at least one line was added. It
                // is keyed by the contract id.
                if (detailDto.Count > 0)
                {
                    uow.DataContext.billing_contract_detail.AddRange(detailDto);
                    _iOperationLogProcessor.Log(new OperationInfo
                    {
                        BussnessId = detailDto.First().CONTRACT_ID,
                        OperationModule = OperationModule.CONTRACT,
                        Operation = Operation.CopyDetail
                    });
                }
                // Commits all rows staged above in one call.
                uow.Commit(true);
            }
        }
        /// <summary>
        /// Applies edited dates and prices to rates on contractid. When unity2 is null the
        /// service's own _unity is used.
        /// </summary>
        public void SaveBillingRateDetail(string contractid, List<BillingRateDetailListQueryDTO> SaveDtoList,
            IWmsWorkContext unity2, bool isGlobalWh=false)
        {
            if (unity2 == null)
            {
                unity2 = _unity;
            }
            var  iQueryEx = unity2.Resolve<CrudRepositoryBase>(); // 获取一个增删改查的基类
            var Ratecdatas = new List<billing_rate>();
            var skipSave = false;
            //仓库级处理
            if (isGlobalWh)
            {
                // Same SYS-10083 rule as the copy. Here it only skips the local save; the fan-out
                // at the end still runs.
                var wmsNotifySetVal = CacheMethod.GetSetting("SYS-10083", null, unity2);
                if (wmsNotifySetVal != null && !string.IsNullOrEmpty(wmsNotifySetVal.VALUE) && wmsNotifySetVal.VALUE.Trim() == "N")
                {
                    skipSave = true;
                }
            }

            if (!skipSave)
            {
                var uow = unity2.Resolve<UnitOfWork<scmwmsContext>>(); // 获取一个工作单元
                // Rate ids and line ids are collected separately. The detail query therefore
                // matches any combination of them, and exact pairs are picked out in memory later.
                var rateids = SaveDtoList.Select(s => s.RATE_ID).Distinct().ToList();
                var ratelineids = SaveDtoList.Select(s => s.LINE_ID).Distinct().ToList();

                // Only rates that belong to this contract are loaded and edited.
                Ratecdatas = iQueryEx.GetByQuery<billing_rate>(q => q.CONTRACT_ID == contractid && rateids.Contains(q.RATE_ID));
                if (Ratecdatas.Count > 0)
                {
                    foreach (var ff in rateids)
                    {
                        var item = SaveDtoList.Where(w => w.RATE_ID == ff).OrderBy(o => o.LINE_ID).FirstOrDefault();
                        if (item != null)
                        {
                            var dto = Ratecdatas.FirstOrDefault(f => f.RATE_ID == ff);
                            if (dto != null)
                            {
                                var issave = false;
                                // A date is applied only when it is set, not DateTime.MinValue,
                                // and different from the stored one. A rate is updated and logged
                                // only if at least one date changed.
                                if (item.EFFECTIVE_DATE != null && item.EFFECTIVE_DATE != DateTime.MinValue && (dto.EFFECTIVE_DATE != item.EFFECTIVE_DATE))
                                {
                                    dto.EFFECTIVE_DATE = item.EFFECTIVE_DATE;
                                    issave = true;
                                }
                                if (item.EXPIRATION_DATE != null && item.EXPIRATION_DATE != DateTime.MinValue && (dto.EXPIRATION_DATE != item.EXPIRATION_DATE))
                                {
                                    dto.EXPIRATION_DATE = item.EXPIRATION_DATE;
                                    issave = true;
                                }

                                if (issave)
                                {
                                    _operationLogProcessor.UdfLog(new UdfOperationInfo()
                                    {
                                        BussnessId = dto.RATE_ID,
                                        OperationModule = OperationModule.RATE,
                                        OperationLog = "#BillingService_000004#"
                                    });
                                    iQueryEx.Update(dto);
                                }
                            }

                        }
                    }
                }
                // rateids is narrowed to the rates actually found on the contract, so details of
                // rates outside it are never touched.
                rateids = Ratecdatas.Select(s => s.RATE_ID).Distinct().ToList();
                var detaillistedit = iQueryEx.GetByQuery<billing_rate_detail>(q => rateids.Contains(q.RATE_ID) && ratelineids.Contains(q.LINE_ID));

                if (detaillistedit.Count > 0)
                {
                    foreach (var item in SaveDtoList)
                    {
                        // An input row changes a price only when both its RATE_ID and LINE_ID
                        // match a loaded detail. Rows without a match are ignored.
                        var detail = detaillistedit.FirstOrDefault(f => f.RATE_ID == item.RATE_ID && f.LINE_ID == item.LINE_ID);
                        if (detail != null)
                        {
                            // The log records the old price before it is overwritten, then the new
                            // one.
                            _operationLogProcessor.UdfLog(new UdfOperationInfo()
                            {
                                BussnessId = detail.RATE_ID,
                                OperationModule = OperationModule.RATE,
                                OperationLog = $"#费率明细##修改单价##原单价#{detail.PRICE}#修改后单价#{item.PRICE}"
                            });
                            detail.PRICE = item.PRICE;
                            iQueryEx.Update(detail);
                        }
                    }
                    // The commit sits inside the check for matched details and runs once for all
                    // updates made above.
                    uow.Commit(true);
                }
            }

            // The save is fanned out for global-warehouse calls, or when GetSyncSysSet("") returns
            // true. Ratecdatas is empty if the local save was skipped.
            if (isGlobalWh || GetSyncSysSet(""))
            {
                // The user and session are read here, on the calling thread, and passed into each
                // task.
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                var ts = GetWhList(isGlobalWh);
                // The rates are mapped to edit DTOs once, and that same list is handed to every
                // task.
                var tempRateList = AutoMapperTool.Map<List<billing_rate>, List<BillingRateEditDTO>>(Ratecdatas);

                foreach (var ss in ts)
                {
                    // One task is started per warehouse from GetWhList. The method does not wait
                    // for them, so it returns before they finish.
                    new ScopedTask(() =>
                    {
                        SaveBillingRateDetail(contractid, tempRateList, SaveDtoList, ss, user, userssid, isGlobalWh);
                    }).Start();
                }
            }
        }
    }
}
