/*
 * Replenishment and container-label operations for a warehouse service: editing or splitting
 * replenishment tasks, bulk priority changes, logging automatic replenishment runs, triggering
 * replenishment after allocation, and creating new LPN records. Each method resolves its
 * repository and unit of work from a Unity container, either the shared one or a child container
 * chosen by warehouse config. Most methods report per-item outcomes as SyncResult entries with
 * IS_OK "Y" or "N". Writes only reach the database when the method calls Commit on its unit of
 * work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Linq.Expressions;
using System.Transactions;






using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using IsolationLevel = System.Data.IsolationLevel;
using Quantum.FrameWorkCore.ExceptionEx;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.InvInfo;

using Quantum.FrameWorkCore.EFEx.DynamicSearch.SortHandler;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;


namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Applies edited destination location and quantity to replenishment tasks. With a
        /// non-blank opType each edit is inserted as a new task with a numbered suffix, and the
        /// split quantity is taken off the source task. Otherwise each edit updates the task in
        /// place.
        /// </summary>
        public List<SyncResult> SaveModify(List<ModifyReplenishmentEditDTO> mRepDtos, string Id = "", string opType = "")
        {
            var user = UserSession.UserContext.GetLoginUser();
            var resultList = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer();
            var crudRepository = unity.Resolve<WMSCrudRepository>();
            var uow = unity.Resolve<WMSUnitOfWork>();

            // Turns off EF Core's automatic change scan for this context so tracked entities are
            // not rescanned on every query or add.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
                //允许补货任务操作
                SearchParameters searchParameters = new SearchParameters() { };
                // The StartWith match on the first DTO's id returns the source task together with
                // any earlier copies of it, such as "R100", "R100-1" and "R100-2".
                var conditionItem = new ConditionItem() { Field = "REPLENISHMENT_ID", Method = QueryMethod.StartWith, Value = mRepDtos[0].REPLENISHMENT_ID };
                searchParameters.QueryModel.Items.Add(conditionItem);
                // The large page size is meant to return all matching tasks in a single page.
                searchParameters.PageInfo.PageSize = 99999;
                var replenishmentModels = crudRepository
                    .GetByPage<replenishment>(searchParameters, string.Empty, false).ToList();

                //存在复制的补货任务序号=复制的补货任务最大长度 +1 
                var i = 1;
                var flag = false;
                decimal modifyRepeQty = 0;
                // With only the source task found, numbering of copies starts at 1. With earlier
                // copies found, it continues after the highest existing suffix.
                if (replenishmentModels != null && replenishmentModels.Count > 1)
                {
                    var replenishmentId = replenishmentModels.Max(s => s.REPLENISHMENT_ID).ToString();
                    // Takes the text after the last dash of the highest id. For "R100-3" the dash
                    // is at index 4, so the substring from 5 with length 6-4-1=1 is "3", and the
                    // next copy becomes 4.
                    i = Convert.ToInt32(replenishmentId.Substring(replenishmentId.LastIndexOf('-') + 1, replenishmentId.Length - replenishmentId.LastIndexOf('-') - 1));
                    i++;
                }

                foreach (var modifyReplenishment in mRepDtos)
                {
                    var replenishmentModel = crudRepository.GetByID<replenishment>(new object[] { mRepDtos[0].REPLENISHMENT_ID });


                    //保存目的货位
                    if (modifyReplenishment.TO_LOC == null || string.IsNullOrWhiteSpace(modifyReplenishment.TO_LOC))
                    {

                        // A missing or blank destination location aborts the whole batch through
                        // the catch below, so nothing is committed.
                        throw new BusinessException(C.R("InvInfoService_000660"));
                    }
                    //管理平台反馈补货任务为包装数量,系统要将移动数量=包装数量*包装数等字段





                    replenishmentModel.TO_LOC = modifyReplenishment.TO_LOC;
                    // The incoming quantity counts packs, so it is multiplied by the task's pack
                    // size. For example, 3 packs with PACK_QTY 12 gives 36 units for both the task
                    // quantity and the replenishment quantity.
                    replenishmentModel.REP_TASK_QTY = modifyReplenishment.REP_QTY * replenishmentModel.PACK_QTY;
                    replenishmentModel.REP_QTY = modifyReplenishment.REP_QTY * replenishmentModel.PACK_QTY;
                    replenishmentModel.UPDATED_BY = user.UserID;
                    replenishmentModel.UPDATED_DATE = DateTime.Now;
                    if (opType != null && !string.IsNullOrWhiteSpace(opType))
                    {
                        //判断补货任务号是否复制过
                        var replenishmentIds = replenishmentModel.REPLENISHMENT_ID.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        // Ids with more than two dash-separated parts are rejected. "R100-2"
                        // splits into two parts and passes, while "R100-2-1" splits into three and
                        // throws.
                        if (replenishmentIds.Count > 2)
                        {
                            throw new BusinessException(string.Format(C.R("InvInfoService_000661"), replenishmentModel.REPLENISHMENT_ID));
                        }
                        // The suffix makes the inserted row's key differ from the source task's
                        // key. The counter is then advanced so the next edit in the batch gets the
                        // next number.
                        replenishmentModel.REPLENISHMENT_ID = replenishmentModel.REPLENISHMENT_ID + "-" + i;
                        crudRepository.Insert(replenishmentModel);
                        i++;
                        // Keeps a running total of unit quantities moved into copies, so it can be
                        // taken off the source task after the loop.
                        modifyRepeQty += CommonMethod.GetDecPlus(replenishmentModel.REP_QTY);
                        flag = true;
                    }
                    else
                    {
                        crudRepository.Update(replenishmentModel);
                    }

                    resultList.Add(new SyncResult { WH_ID = "", DATA_ID = modifyReplenishment.REPLENISHMENT_ID, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = C.R("InvInfoService_000662") +  "," });
                }
                //补货任务拆分
                var modifyReplenishmentModel = crudRepository.GetByID<replenishment>(new object[] { mRepDtos[0].REPLENISHMENT_ID });
                if (flag)
                {
                    // For example, a source task of 100 units with two copies of 20 units each is
                    // left with 60 units for both quantity fields.
                    modifyReplenishmentModel.REP_TASK_QTY = modifyReplenishmentModel.REP_QTY - modifyRepeQty;
                    modifyReplenishmentModel.REP_QTY = modifyReplenishmentModel.REP_QTY - modifyRepeQty;
                    crudRepository.Update(modifyReplenishmentModel);
                }
                // One commit covers every insert and update in the batch. An exception before this
                // point leaves all of them unsaved.
                uow.Commit();
            }
            catch (Exception ex)
            {
                // Because the catch rethrows, this failure entry is never returned. Callers
                // receive the BusinessException carrying the underlying message instead.
                resultList.Add(new SyncResult { WH_ID = "", DATA_ID = mRepDtos[0].REPLENISHMENT_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000663") + "," + ex.Message });
                throw new BusinessException(C.R("InvInfoService_000663") + "," + ex.Message);
            }

            return resultList;
        }

        /// <summary>
        /// 批量调整优先级 
        /// </summary>
        /// <param name="replenishmentIds"></param>
        /// <param name="priprity"></param>
        /// <returns></returns>
        public List<SyncResult> AdjustPriority(List<string> replenishmentIds, decimal priprity)
        {
            var resultList = new List<SyncResult>();
            var userInfo = UserSession.UserContext.GetLoginUser();
            var unity = UnityTool.GetUnityContainer();
            var crudRepository = unity.Resolve<WMSCrudRepository>();
            var uow = unity.Resolve<WMSUnitOfWork>();

            var models = crudRepository.GetByQuery<replenishment>(r => replenishmentIds.Contains(r.REPLENISHMENT_ID)).ToList();

            var allowStatus = new string[] { ReplenishmentStatus.New.ToString(), ReplenishmentStatus.Assign.ToString(), ReplenishmentStatus.Get.ToString()
    };
            foreach (var replenishmentId in replenishmentIds)
            {
                try
                {
                    var model = models.FirstOrDefault(r => r.REPLENISHMENT_ID == replenishmentId);
                    if (model == null)
                    {
                        throw new BusinessException(C.R("VAS_000007"));
                    }
                    // Only tasks in one of the three allowed statuses may have their priority
                    // changed.
                    if (!allowStatus.Contains(model.REPLENISHMENT_STATUS_SC))
                    {
                        throw new BusinessException(C.R("InvInfoService_000664"));
                    }

                    model.PRIPRITY = priprity;

                    AutoFillModelData(model, true);

                    crudRepository.Update(model);
                    // Committing inside the loop means earlier ids stay saved even if a later id
                    // fails.
                    uow.Commit();
                    resultList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = replenishmentId,
                        DATA_LINE_ID = replenishmentId,
                        IS_OK = "Y",
                    });
                }
                catch (Exception ex)
                {
                    resultList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = replenishmentId,
                        DATA_LINE_ID = replenishmentId,
                        IS_OK = "N",
                        ERROR_MSG = string.Format("{0}:{1}", replenishmentId, ex.Message),
                    });
                }
            }

            return resultList;
        }

        /// <summary>
        ///  自动触发补货SaveReplenishmintLog
        /// </summary>
        /// <param name="replenishmentlogModel"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> SaveReplenishmintLog(replenishment_log replenishmentlogModel, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            // When wh is null, the container helper receives it by ref and works out which
            // warehouse connection the scope uses.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var wmsServiceProvider = scope.WorkContext as IWmsWorkContext;
                CrudRepository<replenishment_log> crudRepository = wmsServiceProvider.Resolve<CrudRepository<replenishment_log>>();
                var work = wmsServiceProvider.Resolve<UnitOfWork<scmwmsContext>>();
                IDbContextTransaction trans = work.DataContext.Database.BeginTransaction();
                try
                {
                    this.AutoFillModelData(replenishmentlogModel, true);
                    SCM.WMS7.Service.Common.CommonMethod.ConvertNULL<replenishment_log>(replenishmentlogModel, true);
                    //操作状态Y已执行 10手工执行 20自动执行
                    replenishmentlogModel.OPERATING_STATUS = "20";

                    crudRepository.Insert(replenishmentlogModel);
                    // The unit of work saves first and the explicit transaction commits after it,
                    // so the insert only becomes durable at trans.Commit.
                    work.Commit(true);
                    trans.Commit();
                    resultList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = replenishmentlogModel.TRANSACTION_ID,
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = C.R("ReviewService_000016")
                    });
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    resultList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = replenishmentlogModel.TRANSACTION_ID,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("InvInfoService_000665") + "," + ex.Message
                    });
                }
                finally
                {
                    // Runs on both paths, so the transaction is released whether it was committed
                    // or rolled back.
                    trans.Dispose();
                }
            }

            return resultList;

        }


        /// <summary>
        /// Runs the replenishment template for the given orders, then writes an operation log entry
        /// for each order. Any "N" result stops the process before logging.
        /// </summary>
        public void AllocateTriggerReplenishment(string ReplenishmentTemplateId, List<string> orderIds, string whid)
        {
            WHConfigQueryDTO wh = null;
            if (!string.IsNullOrEmpty(whid))
            {
                // An unknown warehouse id leaves wh null, and the child container then resolves
                // without a specific warehouse config.
                wh = CommonMethod.GetWhconfigs().FirstOrDefault(n => n.WH_GID == whid);
            }

            var errlist = ExecReplenishment(ReplenishmentTemplateId, orderIds, wh);
            var err = errlist.FirstOrDefault(f => f.IS_OK == "N");
            if (err != null)
            {
                // The error message joins the ERROR_MSG of every result, successful ones included,
                // separated by semicolons.
                throw new BusinessException(string.Join(";", errlist.Select(s => s.ERROR_MSG).ToArray()));
            }

            var unity = UnityTool.GetUnityContainer(ref wh);
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var outotherservice = unity.Resolve<Service.Outbound.OutboundCommonMethod>();

            //操作日志操作
            foreach (var orderid in orderIds)
            {
                //保存出库订单操作日志
                outotherservice.ShippingOrderOperationNew(orderid, string.Empty, "InvInfoService_000666", string.Empty, "InvInfoService_000667", unity, uow, null, null, "SHIPPING_ORDER");

            }
        }



        /// <summary>
        /// Returns only the generated ids of the newly created LPN records.
        /// </summary>
        public List<string> AddLpn(int count, string lpnType)
        {
            return AddLpnList(count, lpnType).Select(s => s.LPN_ID).ToList();
        }

        /// <summary>
        /// Generates count sequential LPN ids in one request, creates an empty record for each with
        /// status "OK" and zero inventory, and saves them all in one commit.
        /// </summary>
        public List<lpn> AddLpnList(int count, string lpnType)
        {
            var lpnCru = pubunity.Resolve<CrudRepository<lpn>>();
            var uow = pubunity.Resolve<UnitOfWork<scmwmsContext>>();
            //获取批量的自增ID
            var lpnIds = _nextNumberGenService.GenNextNumStr("LPN_ID", count, pubunity);
            List<lpn> models = new List<lpn>();
            foreach (var lpnId in lpnIds)
            {
                var model = new lpn
                {
                    LPN_ID = lpnId,
                    STATUS = "OK",
                    INV_QTY = 0,
                    LPN_TYPE_SC = lpnType,
                };
                this.AutoFillModelData(model, true);
                models.Add(model);
            }
            //用于提升性能
            uow.DataContext.lpns.AddRange(models);
            uow.Commit(true);
            return models;
        }
    }
}
