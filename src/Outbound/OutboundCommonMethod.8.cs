/*
 * Recomputes a wave's summary figures and per-stage execution records from the shipping orders it
 * contains. ExecUpdateWaveStatus locates the wave by wave id, or else through the first
 * wave_detail row of a shipping order. It then loads every order in that wave with its udf rows,
 * detail lines and process-list rows. From these it may reset the wave status code, rewrites the
 * counts and quantity totals, and passes the wave to UpdateContarner and UpdateLocConverge.
 * Finally it sets or clears executor and begin/end times on each wave_status row, and commits only
 * when isCommit is true.
 */
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels.Constants;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Result;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using SCM.Contract.Common.Helper;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.IDAO.IDA;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod: BaseService
    {
        /// <summary>
        /// Every repository, the service and the unit of work are resolved from unity, so all reads
        /// and updates here go through one UnitOfWork; unity defaults to null but is used
        /// immediately, so callers must pass it.
        /// </summary>
        private void ExecUpdateWaveStatus(string shippingorderid, string waveid= "", WHConfigQueryDTO wh =null, IWmsWorkContext unity = null,bool isCommit=true)
        {
            CrudRepository<wave> crudwaveRepo = unity.Resolve<CrudRepository<wave>>();
            CrudRepository<wave_detail> crudWaveDetailRepository = unity.Resolve<CrudRepository<wave_detail>>();
            CrudRepository<wave_status> crudWaveStatusRepository = unity.Resolve<CrudRepository<wave_status>>();
            CrudRepository<shipping_order> crudShippingOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_udf> crudShippingOrderUDFRepository = unity.Resolve<CrudRepository<shipping_udf>>();
            CrudRepository<shipping_order_detail> crudShippingDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            CrudRepository<shipping_process_list> crudShippingProcessListRepository = unity.Resolve<CrudRepository<shipping_process_list>>();
            CrudRepositoryBase crudBaseRepository = unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> UOW = unity.Resolve<UnitOfWork<scmwmsContext>>();
            IWaveService waveService = unity.Resolve<IWaveService>();


            // The logged-in user is read once and later written as EXECUTE_BY on each stage that
            // has started.
            var userinfo = UserContext.GetLoginUser();

            wave waveModel = null;


            // A non-empty waveid wins over shippingorderid; if both are empty or nothing matches,
            // waveModel stays null and the method returns without updating or committing.
            if (!string.IsNullOrEmpty(waveid))//传入波次ID
            {
                waveModel = crudwaveRepo.GetByID(waveid);
            }
            else if (!string.IsNullOrEmpty(shippingorderid))//传入出库单ID
            {
                // Only the first wave_detail row for the order is used, so only one wave is
                // recomputed per call.
                wave_detail wd = crudWaveDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid).FirstOrDefault();
                if (wd != null)
                {
                    waveModel = crudwaveRepo.GetByID(wd.WAVE_ID);
                }
            }

            if (waveModel != null)
            {

                List<wave_detail> waveDetailList = crudWaveDetailRepository.GetByQuery(q => q.WAVE_ID == waveModel.WAVE_ID).ToList();


                // A wave can hold several detail rows for one order, so ids are de-duplicated; for
                // rows A, A, B the list is [A, B] and ORDER_COUNT becomes 2.
                var orderidlist = waveDetailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();


                List<shipping_order> shippingOrderList = crudShippingOrderRepository.GetByQuery(q => orderidlist.Contains(q.SHIPPING_ORDER_ID)).ToList();
                List<shipping_udf> shippingOrderUDFList = crudShippingOrderUDFRepository.GetByQuery(q => orderidlist.Contains(q.SHIPPING_ORDER_ID)).ToList();


                // Process-list rows, matched on ORDER_ID, are the input to both GetWaveStatus
                // calls below.
                List<shipping_process_list> waveStatusList = crudShippingProcessListRepository.GetByQuery(q => orderidlist.Contains(q.ORDER_ID)).ToList();

                var orderidListStr = string.Join("','", orderidlist.ToArray());
                try
                {

                    if (waveModel != null)
                    {

                        #region 重排波次状态
                        // WAVE_STATUS_SC is recalculated only when the wave service asks for it;
                        // otherwise the stored status is left unchanged.
                        if (waveService.IsReloadStatus)
                        { 
                            waveModel.WAVE_STATUS_SC = GetWaveStatus(waveStatusList).ToString();
                        }

                        #endregion


                        #region 更新波次筑桥

                        // The projection reads only the listed columns, and ToList runs the query
                        // once so every aggregate below is computed in memory.
                        var orderDeatailModel = crudShippingDetailRepository.GetQueryableByQuery(n => orderidlist.Contains(n.SHIPPING_ORDER_ID))
                 .Select(n => new
                 {
                     n.SKU_ID,
                     n.LPN_ID,
                     n.CASE_ID,
                     n.ORDER_QTY,
                     n.PICKED_QTY,
                     n.ALLOCATED_QTY,
                     n.SHIPPED_QTY,
                     n.REVIEWED_QTY,
                     n.STOCKUP_QTY,
                 }).ToList();


                        waveModel.ORDER_COUNT = orderidlist.Count;
                        waveModel.TOTAL_ORDER_QTY = shippingOrderList.Sum(s => s.TOTAL_ORDER_QTY);
                        waveModel.SKU_COUNT = orderDeatailModel.Select(n => n.SKU_ID).Distinct().Count();
                        // Blank and "N/A" ids are excluded before counting distinct values;
                        // CASE_ID values C1, C1, N/A and "" give TOTAL_CASE_COUNT 1.
                        waveModel.TOTAL_CASE_COUNT = orderDeatailModel.Where(n => !string.IsNullOrEmpty(n.CASE_ID) && n.CASE_ID != "N/A").Select(n => n.CASE_ID).Distinct().Count();
                        waveModel.TOTAL_LPN_COUNT = orderDeatailModel.Where(n => !string.IsNullOrEmpty(n.LPN_ID) && n.LPN_ID != "N/A").Select(n => n.LPN_ID).Distinct().Count();

                        // Quantity totals add up every detail line of every order in the wave; an
                        // empty wave gives zero.
                        waveModel.TOTAL_ALLOCATED_QTY = orderDeatailModel.Sum(s => s.ALLOCATED_QTY);
                        waveModel.TOTAL_PICKED_QTY = orderDeatailModel.Sum(s => s.PICKED_QTY);
                        waveModel.TOTAL_REVIEWED_QTY = orderDeatailModel.Sum(s => s.REVIEWED_QTY);
                        waveModel.TOTAL_SHIPPED_QTY = orderDeatailModel.Sum(s => s.SHIPPED_QTY);
                        waveModel.TOTAL_STOCKUP_QTY = orderDeatailModel.Sum(s => s.STOCKUP_QTY);
         
                        crudwaveRepo.Update(waveModel);
                        UpdateContarner(waveModel, crudBaseRepository);
                        UpdateLocConverge(waveModel.LOC_CONVERGE, crudBaseRepository);
 

                        #endregion

                    }
                    // Stage rows whose STATUS is New are skipped entirely and keep their current
                    // executor and times.
                    foreach (var waveStatusModel in crudWaveStatusRepository.GetByQuery(q => q.WAVE_ID == waveModel.WAVE_ID).ToList())
                    {
                        if (waveStatusModel.STATUS != OrderStatus.New)
                        {

                            // Passing the stage code makes GetWaveStatus return this stage's value
                            // across the process list; a result of New means the stage has not
                            // been reached.
                            var waveStatusValue = GetWaveStatus(waveStatusList, waveStatusModel.STATUS.ToString());


                            if (waveStatusValue != OrderStatus.New)
                            {


                                waveStatusModel.EXECUTE_BY = userinfo.UserID;
                                // An existing begin time is kept, so recomputing the wave does not
                                // move the start of a stage that already began.
                                waveStatusModel.EXECUTE_B_DATE = waveStatusModel.EXECUTE_B_DATE == null ? DateTime.Now : waveStatusModel.EXECUTE_B_DATE;

                                // A value whose last digit is 0 counts as finished and gets an end
                                // time if it has none; any other last digit clears the end time,
                                // so a stage that reopens loses it.
                                if (waveStatusValue % 10 == 0)//完成：看它分位是否为零
                                {
                                    waveStatusModel.EXECUTE_E_DATE = waveStatusModel.EXECUTE_E_DATE == null ? DateTime.Now : waveStatusModel.EXECUTE_E_DATE;
                                }
                                else
                                {
                                    waveStatusModel.EXECUTE_E_DATE = null;

                                }

                                AutoFillModelData(waveStatusModel);
                                crudWaveStatusRepository.Update(waveStatusModel);

                            }
                            else
                            {
                                // A stage that is no longer reached has its executor and both
                                // times cleared, so it shows no execution.
                                waveStatusModel.EXECUTE_BY = "";

                                waveStatusModel.EXECUTE_B_DATE = null;


                                waveStatusModel.EXECUTE_E_DATE = null;



                                AutoFillModelData(waveStatusModel);
                                crudWaveStatusRepository.Update(waveStatusModel);
                            }
                        }
                    }


                    // With isCommit false, the changes stay pending in the shared UnitOfWork for
                    // the caller to commit with its own work.
                    if (isCommit)
                    {
                        UOW.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is rethrown as a plain Exception that carries only the original
                    // message, and the commit is not reached.
                    throw new Exception(ex.Message);
                }
            }
        }
    }
}
