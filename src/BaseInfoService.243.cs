/*
 * Ships part of a wave's picked stock for one SKU, optionally limited to one customer, and reports
 * the outcome as a serialized WebApiResult string. The method resolves per-warehouse repositories
 * and OutboundFunction from a container and reads the wave's shipping orders. It then narrows them
 * to the customer, sums the SKU's picked quantity and rejects a request larger than that sum. Next
 * it spreads the requested quantity over the pick rows inside one transaction and, if no step
 * failed, moves each order to the Shipping step. Finally it rereads the wave so the caller can
 * tell whether the wave reached status "60".
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using SCM.Contract.Cloud;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Inbound;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService.RFReceiving;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Log.Log;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 平台客户自定义

        /// <summary>
        /// 按客户发运波次
        /// </summary>
        public string WaveShippingByCustomerAndSku(string waveid, string customerid, string skuid, string qty, WHConfigQueryDTO wh)
        {

            bno ob = new bno();
            ob.customerid = customerid;
            ob.skuid = skuid;
            string Result = string.Empty;

            // The container is chosen through wh, and every repository and the unit of work below
            // must come from it so they share one DataContext.
            var container = UnityTool.GetUnityContainer(ref wh);
            var uow = container.Resolve<UnitOfWork<scmwmsContext>>();
            var tradePartnerEntityRepository = container.Resolve<CrudRepository<shipping_trade_partner>>();
            var shippingPickDetailEntityRepository = container.Resolve<CrudRepository<shipping_pick_detail>>();
            var waveDetailEntityEntityRepository = container.Resolve<CrudRepository<wave_detail>>();
            var outboundFunction = container.Resolve<OutboundFunction>();

            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            string errorMsg = string.Empty;

            try
            {
                //根据波次号获取发运单
                SearchParameters parameters = new SearchParameters();
                // A page size of 99999 fetches every wave row in one page, up to that count.
                parameters.PageInfo.PageSize = 99999;
                parameters.QueryModel.Items.Add(new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.Equal, Value = waveid });

                var shippingList = waveDetailEntityEntityRepository.GetByPage(parameters).ToList();
                // One shipping order can have several wave rows, so ids are de-duplicated before
                // they are used as Contains filters.
                ob.shippingorderids = shippingList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                // With an empty customer id the customer check is skipped and all of the wave's
                // orders stay in scope.
                if (!string.IsNullOrEmpty(ob.customerid))
                {
                    //检查客户是否属于客户ID
                    var list = tradePartnerEntityRepository.GetByQuery(q => ob.shippingorderids.Contains(q.SHIPPING_ORDER_ID) && q.CUSTOMER_ID == ob.customerid);
                    if (list == null || list.Count == 0)
                    {
                        Result = JsonConvert.JsonSerializer(new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000169")});
                        return Result;
                    }
                    ob.shippingorderids = list.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                }

                //检查sku总数是否超过
                var pickEntityList = shippingPickDetailEntityRepository
                    .GetByQuery(q => ob.shippingorderids.Contains(q.SHIPPING_ORDER_ID) && q.SKU_ID == ob.skuid && q.PICKED_QTY > 0)
                    .ToList();
                // Only rows with PICKED_QTY above zero are loaded, so an empty list means nothing
                // of this SKU has been picked in scope.
                if (pickEntityList == null || pickEntityList.Count == 0)
                {
                    Result = JsonConvert.JsonSerializer(new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000170") });
                    return Result;
                }
                var pickedQty = pickEntityList.Sum(s => s.PICKED_QTY).Value;
                // Convert.ToDecimal throws on a non-numeric qty, which the outer catch turns into
                // an N result with message 000168.
                if (Convert.ToDecimal(qty) > pickedQty)
                {
                    Result = JsonConvert.JsonSerializer(new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000171") });
                    return Result;
                }

                #region 发运处理
                try
                {
                    var user = UserContext.GetLoginUser();
                    List<SyncResult> sResultList = new List<SyncResult>();
                    var _tran = uow.DataContext.Database.BeginTransaction();

                    try
                    {
                        // lastqty holds what still has to be shipped. Example: pick rows 5, 3 and
                        // 4 with qty 7. The first row ships its full 5 and leaves 2. The second
                        // ships only 2 and leaves 0, so the loop stops before the third row.
                        decimal lastqty = Convert.ToDecimal(qty);

                        foreach (var detail in pickEntityList)
                        {
                            // The row is copied, so lowering PICKED_QTY for a partial shipment
                            // changes only the copy passed to ExecuteShippingInfo.
                            shipping_pick_detail currentInfo = CommonMethod.MapData<shipping_pick_detail, shipping_pick_detail>(detail, new shipping_pick_detail());
                            if (lastqty >= currentInfo.PICKED_QTY)
                            {
                                lastqty = CommonMethod.GetDecReduce(lastqty, currentInfo.PICKED_QTY);
                            }
                            else
                            {
                                currentInfo.PICKED_QTY = lastqty;
                                lastqty = 0;
                            }

                            //按拣货数进行分配，最后一次拣货分配剩余数
                            var syncResult = outboundFunction.ExecuteShippingInfo(container, uow, currentInfo, user.UserID,wh);
                            sResultList.Add(syncResult);

                            if(lastqty == 0)
                            {
                                break;
                            }
                        }

                        // The unit of work is saved before the explicit transaction commits, so
                        // both sets of changes land together or are rolled back together.
                        uow.Commit(true);
                        _tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        _tran.Rollback();
                        // An exception rolls back every row already shipped in this loop and is
                        // recorded as one failed SyncResult.
                        sResultList.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    }

                    // A failure here can be an IS_OK of N returned by ExecuteShippingInfo or the
                    // rollback entry added in the catch.
                    var failOrderIds = sResultList.Where(w => w.IS_OK == "N").ToList();
                    if (failOrderIds.Count > 0)
                    {
                        errorMsg += string.Format(C.R("WebApiService_000106"), string.Join(";", failOrderIds.Select(s => s.ERROR_MSG).ToArray()));
                    }

                    //更新发运单状态为发运
                    if (failOrderIds.Count == 0)
                    foreach (var detail in ob.shippingorderids)
                    {
                        // The ids here are the customer-filtered orders, so every order in scope
                        // is moved to Shipping, not only those whose rows were used.
                        string msg = outboundFunction.UpdateOrderStatus(detail, OrderOptionStep.Shipping, false, new List<SyncResult> { new SyncResult { DATA_ID = detail, IS_OK = "Y" } },wh);
                        if (!string.IsNullOrEmpty(msg))
                        {
                            errorMsg += C.R("WebApiService_000107:") + msg;
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorMsg += C.R("WebApiService_000108:") + ex.Message;
                }
                #endregion

                // Any error text collected above, from shipping or from status updates, turns the
                // whole call into an N result.
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    return Result = JsonConvert.JsonSerializer(new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = errorMsg });
                }

                // The wave is read through a container resolved again through wh, after all the
                // shipping and status updates have run.
                container = UnityTool.GetUnityContainer(ref wh);
                var waveEntity = container.Resolve<CrudRepository<wave>>().GetByID(waveid);
                if (waveEntity != null)
                {
                    // EXEC_RESULT is Y in all three success results. Only STATUS differs: it is Y
                    // when the wave's status code is "60", and N for any other status or when no
                    // wave is found.
                    if (waveEntity.WAVE_STATUS_SC.Equals("60"))
                    {
                        return Result = JsonConvert.JsonSerializer(new WebApiResult { STATUS = "Y", EXEC_RESULT = "Y", ERROR_MSG = C.R("WebApiService_000172") });
                    }
                    return Result = JsonConvert.JsonSerializer(new WebApiResult { STATUS = "N", EXEC_RESULT = "Y", ERROR_MSG = C.R("WebApiService_000172") });
                }

                return Result = JsonConvert.JsonSerializer(new WebApiResult { STATUS = "N", EXEC_RESULT = "Y", ERROR_MSG = C.R("WebApiService_000172") });
            }
            catch (Exception ex)
            {
                // Any exception before the transactional block, such as a failing query or a bad
                // qty, ends up here.
                Result = JsonConvert.JsonSerializer(new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000168：")+ ex.Message.ToString()});
            }
            return Result;
        }

        #endregion
    }
}
