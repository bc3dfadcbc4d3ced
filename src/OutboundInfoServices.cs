using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CoreConfigConst.Exceptions.WmsException;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Verify;
using SCM.WMS7.Service.Services.VirtualDelivery;
using SCM.WMS7.Service.Services.WorkFlow;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.WebUI.Cache;
using System.Transactions;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Mobile.ShippingOutbound;
using SCM.WMS7.Service.Services.Common;
using SCM.WMS7.Service.Services.Mobile.Outbound;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库业务基础服务
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {


#if CANNOT_COMPILE // nothing calls it; CheckWaveStatus is written nowhere
        /// <summary>
        /// Deletes the waves in a comma-separated id list as one all-or-nothing batch. Every
        /// rejected wave gets its own "N" result. On success a single "Y" row carries the whole
        /// input string as DATA_ID.
        /// </summary>
        public List<SyncResult> DeleteWave(string waveids)
        {
            IWmsWorkContext workContext = UnityTool.GetUnityContainer();
            List<SyncResult> outResult = new List<SyncResult>();
            CrudRepository<wave> repoWave = workContext.Resolve<CrudRepository<wave>>();
            CrudRepository<wave_detail> repoWaveDetail = workContext.Resolve<CrudRepository<wave_detail>>();
            CrudRepository<shipping_order> repoShippingOrder = workContext.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_operation> repoOperation = workContext.Resolve<CrudRepository<shipping_operation>>();
            UnitOfWork<scmwmsContext> unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
            OutboundFunction outboundFunction = workContext.Resolve<OutboundFunction>();
            CacheSysSetting cacheSysSetting = new CacheSysSetting(workContext);
            FunctionStatusProxyService functionService = workContext.Resolve<FunctionStatusProxyService>();

            // Empty entries are dropped, so "W1,,W2" yields two ids. Ids that match no wave are
            // ignored silently. An empty input deletes nothing and still ends with a "Y" result.
            List<string> listKey = waveids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var listwave = repoWave.GetByQuery(q => listKey.Contains(q.WAVE_ID), true).ToList();

            // The converge locations are taken before the waves are deleted. They are used after
            // the transaction, when the wave rows may no longer exist.
            var lisLocCoverage = listwave.Select(n => n.LOC_CONVERGE).Distinct();

            var listWaveDetail = repoWaveDetail.GetByQuery(q => listKey.Contains(q.WAVE_ID), true).ToList();
            List<string> shippingorderidlist = listWaveDetail.Select(s => s.SHIPPING_ORDER_ID).ToList();
            repoShippingOrder.GetByQuery(q => shippingorderidlist.Contains(q.SHIPPING_ORDER_ID), true).ToList();

            using (IDbContextTransaction trans = unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var item in listwave)
                    {
                        if (item != null && item.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                        {
                            outResult.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = item.WAVE_ID,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = C.R("OutboundInfoService_000133")
                            });
                            continue;
                        }

                        //查询系统配置判断是否允许部分分配后删除
                        var configValue = cacheSysSetting.GetSetting("SYS-10152");
                        // When SYS-10152 is "N", only New waves may be deleted. When the setting
                        // is missing or holds any other value, New, PartStockup and Stockup waves
                        // are all allowed.
                        if (configValue != null && configValue.VALUE == "N")
                        {
                            if (item.WAVE_STATUS_SC != OrderStatus.New.ToString())
                            {
                                outResult.Add(new SyncResult()
                                {
                                    WH_ID = "",
                                    DATA_ID = item.WAVE_ID,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = string.Format(C.R("OutboundInfoService_000061"))
                                });
                                continue;
                            }
                        }
                        else
                        {
                            //尚未执行波次不能撤销
                            if (item.WAVE_STATUS_SC != WaveStatus.PartStockup.ToString() &&
                                item.WAVE_STATUS_SC != WaveStatus.Stockup.ToString() &&
                                item.WAVE_STATUS_SC != OrderStatus.New.ToString())
                            {
                                outResult.Add(new SyncResult()
                                {
                                    WH_ID = "",
                                    DATA_ID = item.WAVE_ID,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = string.Format(C.R("OutboundInfoService_000376"))
                                });
                                continue;
                            }
                        }
                        // A failure from CheckWaveStatus is turned into a per-wave "N" result
                        // instead of aborting the whole batch.
                        try
                        {
                            CheckWaveStatus(item, workContext);
                        }
                        catch (Exception ex)
                        {
                            outResult.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = item.WAVE_ID,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                            continue;
                        }

                        // Waves currently held by a locked AutoWave run are rejected, so a running
                        // auto-wave job does not lose its data.
                        var functionStatus =
                                functionService.GetFunctionStatus(FunctionStatusId.AutoWave.ToString());
                        if (functionStatus.IsLocked && functionStatus.DataIDList.Contains(item.WAVE_ID))
                        {
                            outResult.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = item.WAVE_ID,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = C.R(string.Format(C.R("OutboundInfoService_000273"), item.WAVE_ID))
                            });
                            continue;
                        }

                        var detailList = listWaveDetail.Where(w => w.WAVE_ID == item.WAVE_ID).ToList();
                        var detailshippidList = detailList.Select(s => s.SHIPPING_ORDER_ID).ToList();
                        //只有按波次分配分配过才执行以下方法
                        if (detailList.Count > 0 &&
                            item.WAVE_STATUS_SC == OrderStatus.New.ToString())
                        {
                            outboundFunction.CancelShippingOrderIsWave(detailshippidList, workContext);
                        }
                        else if (detailList.Count > 0)
                        {
                            if (item.WAVE_STATUS_SC == WaveStatus.PartStockup.ToString() || item.WAVE_STATUS_SC == WaveStatus.Stockup.ToString())
                            {

                                EmptyShippingOrderIsWaveAndWaveId(detailshippidList, workContext);
                            }
                        }

                        // Rows are removed from the status and detail tables before the wave
                        // header, so the header goes last.
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "WAVE_STATUS", "WAVE_ID", item.WAVE_ID);
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "WAVE_DETAIL", "WAVE_ID", item.WAVE_ID);
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "WAVE", "WAVE_ID", item.WAVE_ID);
                    }
                    // The loop keeps going after a rejection so that every failing wave is
                    // reported. But a single "N" rolls back the deletes already done for the waves
                    // that passed, so nothing is removed.
                    if (outResult.FirstOrDefault(f => f.IS_OK == "N") != null)
                    {
                        trans.Rollback();
                        return outResult;
                    }
                    OutboundCommonMethod outboundCommonMethod = workContext.Resolve<OutboundCommonMethod>();
                    List<shipping_operation> insertList = new List<shipping_operation>();
                    //插入出货单操作日志
                    foreach (var shippingorderid in shippingorderidlist)
                    {
                        outboundCommonMethod.ShippingOrderOperationNew(shippingorderid, string.Empty, "OutboundInfoService_000019", string.Empty, "OutboundInfoService_000274", workContext
                            , unitOfWork, null, insertList, "SHIPPING_ORDER");
                    }
                    //插入波次操作日志
                    foreach (var wave in listWaveDetail.Select(p => p.WAVE_ID).Distinct().ToList())
                    {
                        outboundCommonMethod.ShippingOrderOperationNew(wave, string.Empty, "OutboundInfoService_000019", string.Empty, "OutboundInfoService_000275", workContext
                            , unitOfWork, null, insertList, "WAVE");
                    }
                    if (insertList.Count > 0)
                    {
                        repoOperation.BatchInsert(insertList.ToArray());
                    }
                    // Pending unit-of-work changes are saved inside the open transaction, then the
                    // transaction is committed.
                    unitOfWork.Commit(true);

                    trans.Commit();
                    outResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = waveids,
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = C.R("TradePartner_000012")
                    });
                }
                catch (Exception e)
                {
                    // Any unexpected error undoes every delete in the batch and is reported as one
                    // "N" for the whole input.
                    trans.Rollback();
                    foreach (var entry in unitOfWork.DataContext.ChangeTracker.Entries().ToList())
                    {
                        entry.State = EntityState.Detached;
                    }
                    outResult.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = waveids,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("OutboundInfoService_000081") + ":" + e.Message
                    });
                }
            }

            // This runs whether the transaction committed or rolled back. The converge locations
            // of every requested wave that was found are recalculated either way.
            var MixPickRule = workContext.Resolve<CrudRepositoryBase>();
            OutboundCommonMethod commonMethod = workContext.Resolve<OutboundCommonMethod>();
            foreach (var locconverge in lisLocCoverage)
            {
                if (!string.IsNullOrEmpty(locconverge))
                {
                    commonMethod.UpdateLocConverge(locconverge, MixPickRule);
                }
            }
            // This commit stores the converge updates outside the transaction above.
            unitOfWork.Commit(true);

            return outResult;
        }
#endif

        /// <summary>
        /// Takes the orders off their wave: IS_WAVE becomes "N" and WAVE_ID empty. The caller's
        /// commit saves them.
        /// </summary>
        private void EmptyShippingOrderIsWaveAndWaveId(List<string> shippingOrderIds, IWmsWorkContext unity)
        {
            var shippingOrderCrud = unity.Resolve<CrudRepository<shipping_order>>();
            foreach (var order in shippingOrderCrud.GetByQuery(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID), false, false))
            {
                order.IS_WAVE = "N";
                order.WAVE_ID = null;
                AutoFillModelData(order);
                shippingOrderCrud.Update(order);
            }
        }
    }
}
