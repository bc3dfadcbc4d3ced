/*
 * Runs manufacturing-plan, requirement and VAS-finish operations. Each method resolves its
 * services from `unity` and does its database work through transactions opened on `_unitofWork`'s
 * data context. The batch methods work through a list one id or order at a time and return one
 * `SyncResult` per item. An item gets "Y" on success, or "N" with the exception message and, for a
 * `BusinessException`, its code; after a failure the shared unit of work is reset and the loop
 * goes on. `FinishVasOrder` and `SaveManufacturePlans` instead run everything in a single
 * transaction and rethrow on failure. `BatchCreateManufactureRequired` updates requirements that
 * already exist and creates the rest.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.ManufacturePlanOrder;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Finishes a VAS order in one ReadCommitted transaction. The plan and requirement can be
        /// completed along the way. A failure before the commit rolls everything back; any failure
        /// is rethrown to the caller.
        /// </summary>
        public void FinishVasOrder(string vasOrderId, VasOrderReceivedReqeustDTO received, bool ckSerialLot = false,
            string fromLpnId = null)
        {
            IVasOrderService vasService = unity.Resolve<IVasOrderService>();
            IManufactureRequiredService requireService = unity.Resolve<IManufactureRequiredService>();
            IManufacturePlanService planService = unity.Resolve<IManufacturePlanService>();
            // The transaction is begun outside the try, so if `BeginTransaction` itself throws,
            // the exception propagates and no rollback is attempted.
            var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            var repos = unity.Resolve<CrudRepositoryBase>();
            // Marks whether `tran.Commit` has run. A failure after the commit, such as in
            // `SendFinishDetailMessageToOms`, then skips the rollback and is only rethrown, while
            // the committed changes stay in place.
            bool committed = false;
            try
            {
                var details = new List<vas_finish_detail>();
                // `ckSerialLot` picks which path produces the finish details. `vasPickFinishD` in
                // this class is given `repos` and `fromLpnId`; otherwise
                // `vasService.FinishConfirm` builds them from the order id and the received data.
                if (ckSerialLot)
                {
                    details = vasPickFinishD(vasOrderId, received, vasService, repos, fromLpnId);
                }
                else
                {
                    details = vasService.FinishConfirm(vasOrderId, received);
                }

                // A plan whose `MANUFACTURE_PLAN_STATUS_SC` equals 40 or `CommonStatus.Closed`
                // counts as finished here. For such a plan, allocation and completion are skipped.
                int[] finishedStatuses = new int[] { 40, SCM.WMS7.DTO.Enum.CommonStatus.Closed };
                // The plan is read from `vasService` after the finish step has run. When it is
                // null or already in a finished status, the only steps left are
                // `additionalProcess`, the commit and the OMS message.
                if (vasService.ManufacturePlan != null &&
                    // 设置的条件是否状态是完成
                    !finishedStatuses.Contains(vasService.ManufacturePlan
                        .MANUFACTURE_PLAN_STATUS_SC))
                {
                    // A null or empty details list skips auto-allocation, but completion below is
                    // still checked.
                    if (details != null && details.Count > 0)
                    {
                        vasService.AutoAllocatePickToShipp(details);
                    }

                    // Completion only happens when the VAS order's status after the finish step
                    // equals `VasStatus.Vas`. The end date is set on `planService` before
                    // `Completed` is called for the plan. Then the requirement linked to that plan
                    // is completed too.
                    if (vasService.VasOrder.VAS_STATUS_SC == VasStatus.Vas)
                    {
                        planService.MANUFACTURE_END_DATE = DateTime.Now;
                        planService.Completed(vasService.ManufacturePlan.MANUFACTURE_PLAN_ID);
                        requireService.Completed(vasService.ManufacturePlan.MANUFACTURE_REQUIRED_ID);
                    }
                }

                // `additionalProcess` may be null, in which case nothing runs. A null `received`
                // passes a null LPN id. The step is inside the transaction, so if it throws, the
                // finish is rolled back.
                additionalProcess?.Exceute(received?.LPN_ID);
                tran.Commit();
                committed = true;
                // The message goes out only after the commit, so OMS is never sent details from a
                // finish that was rolled back.
                vasService.SendFinishDetailMessageToOms(details);
            }
            catch (Exception e)
            {
                if (!committed)
                    tran.Rollback();
                throw e;
            }
            finally
            {
                tran?.Dispose();
            }
        }

        /// <summary>
        /// Saves a batch of plans in one transaction. Plans with an empty `MANUFACTURE_PLAN_ID` are
        /// created and the rest are edited; groups are handled in the order their key first
        /// appears. For example, [A with id "", B with id "x"] creates A, then edits B.
        /// </summary>
        public void SaveManufacturePlans(List<DTO.Api.ManufacturePlanDTO> models)
        {
            IManufactureRequiredService requireService = unity.Resolve<IManufactureRequiredService>();
            IManufacturePlanService manufacturePlanService = unity.Resolve<IManufacturePlanService>();

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var group in models.GroupBy(n => string.IsNullOrEmpty(n.MANUFACTURE_PLAN_ID)))
                    {
                        if (group.Key)
                        {
                            foreach (var model in group)
                            {
                                manufacturePlanService.Create(model);
                            }

                            continue;
                        }


                        foreach (var model in group)
                        {
                            manufacturePlanService.Edit(model);
                        }
                    }

                    // The requirement is taken from the first model only, so the batch is treated
                    // as one requirement. An empty list makes `First` throw inside the try, which
                    // rolls back and rethrows.
                    requireService.Plan(models.First().MANUFACTURE_REQUIRED_ID);

                    tran.Commit();
                }
                catch (Exception e)
                {
                    // A failure in any create, edit or in `Plan` rolls back the whole batch,
                    // including plans saved earlier in the loop.
                    tran.Rollback();
                    throw e;
                }
            }
        }

        /// <summary>
        /// Deletes each plan in its own transaction. For ids [p1, p2] where p2 fails, p1's delete
        /// stays committed and the result is [{Y, p1}, {N, p2, message}].
        /// </summary>
        public List<SyncResult> DeleteManufacturePlans(List<string> manufacturePlanIds)
        {
            List<SyncResult> res = new List<SyncResult>();
            IManufactureRequiredService requireService = unity.Resolve<IManufactureRequiredService>();
            IManufacturePlanService manufacturePlanService = unity.Resolve<IManufacturePlanService>();
            foreach (var manufacturePlanId in manufacturePlanIds)
            {
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        manufacturePlanService.Delete(manufacturePlanId);
                        // The requirement id is read from `manufacturePlanService.Requirement`
                        // after `Delete` has run, so `CancelPlan` targets whatever requirement the
                        // service holds at that point.
                        requireService.CancelPlan(manufacturePlanService.Requirement.MANUFACTURE_REQUIRED_ID);
                        tran.Commit();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "Y",
                            DATA_ID = manufacturePlanId
                        });
                    }
                    catch (BusinessException businessException)
                    {
                        // Reset comes before the rollback. The unit of work is shared by every
                        // later id in the loop.
                        _unitofWork.Reset();
                        tran.Rollback();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = manufacturePlanId,
                            ERROR_MSG = businessException.Message,
                            ERROR_MSG_CODE = businessException.MesssageCode
                        });
                        continue;
                    }
                    catch (Exception e)
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = manufacturePlanId,
                            ERROR_MSG = e.Message,
                        });
                        continue;
                    }
                }
            }


            return res;
        }

        /// <summary>
        /// Each plan goes through `ExcuteTrans` with `res` and its id, first to confirm allocation
        /// and then, if that step did not record "N", to auto-allocate.
        /// </summary>
        public List<SyncResult> CofirPlanAllocation(List<string> manufacturePlanIds)
        {
            List<SyncResult> res = new List<SyncResult>();
            IManufactureRequiredService requireService = unity.Resolve<IManufactureRequiredService>();
            IManufacturePlanService planService = unity.Resolve<IManufacturePlanService>();
            foreach (var manufacturePlanId in manufacturePlanIds)
            {
                ExcuteTrans(res, () => { planService.ConfirmAllocation(manufacturePlanId); }
                    , manufacturePlanId);
                // Each ExcuteTrans call adds one entry, so the last one is this plan's
                // confirmation: only a plan confirmed here gets AutoAllication, whatever earlier
                // plans did, and a plan that gets that far yields two entries.
                if (res.Last().IS_OK != "N")
                {
                    ExcuteTrans(res, () => { planService.AutoAllication(manufacturePlanId); }
                        , manufacturePlanId);
                }
            }

            return res;
        }



        /// <summary>
        /// Confirms each plan in its own transaction. A plan that fails is rolled back and recorded
        /// as "N", and plans confirmed before it stay committed.
        /// </summary>
        public List<SyncResult> ConfirmManufacturePlans(List<string> manufacturePlanIds)
        {
            List<SyncResult> res = new List<SyncResult>();
            IManufactureRequiredService requireService = unity.Resolve<IManufactureRequiredService>();
            IManufacturePlanService planService = unity.Resolve<IManufacturePlanService>();
            foreach (var manufacturePlanId in manufacturePlanIds)
            {
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        planService.Confirm(manufacturePlanId);
                        tran.Commit();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "Y",
                            DATA_ID = manufacturePlanId
                        });
                    }
                    catch (BusinessException businessException)
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = manufacturePlanId,
                            ERROR_MSG = businessException.Message,
                            ERROR_MSG_CODE = businessException.MesssageCode
                        });
                        continue;
                    }
                    catch (Exception e)
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = manufacturePlanId,
                            ERROR_MSG = e.Message,
                        });
                        continue;
                    }
                }
            }


            return res;
        }


        /// <summary>
        /// Unlike its neighbours, this method opens no transaction, so nothing here is rolled back.
        /// A failure only resets the unit of work and records "N" for that plan id.
        /// </summary>
        public List<SyncResult> ProcessingManufacturePlans(List<string> manufacturePlanIds)
        {
            List<SyncResult> res = new List<SyncResult>();
            IManufactureRequiredService requireService = unity.Resolve<IManufactureRequiredService>();
            IManufacturePlanService planService = unity.Resolve<IManufacturePlanService>();
            foreach (var manufacturePlanId in manufacturePlanIds)
            {
                try
                {
                    planService.Process(manufacturePlanId);
                    res.Add(new SyncResult()
                    {
                        IS_OK = "Y",
                        DATA_ID = manufacturePlanId
                    });
                }
                catch (BusinessException businessException)
                {
                    _unitofWork.Reset();
                    res.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        DATA_ID = manufacturePlanId,
                        ERROR_MSG = businessException.Message,
                        ERROR_MSG_CODE = businessException.MesssageCode
                    });
                    continue;
                }
                catch (Exception e)
                {
                    _unitofWork.Reset();
                    res.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        DATA_ID = manufacturePlanId,
                        ERROR_MSG = e.Message,
                    });
                    continue;
                }
            }


            return res;
        }


        /// <summary>
        /// Loads all requested shipping orders with one `GetAll` call. It then walks the ids in
        /// input order, each in its own transaction, so a duplicate id is processed twice.
        /// </summary>
        public List<SyncResult> SubmitManufactureRequirement(List<string> shippingOrderIds)
        {
            List<SyncResult> res = new List<SyncResult>();
            IShippingService shippingService = unity.Resolve<IShippingService>();
            IManufactureRequiredService requireService = unity.Resolve<IManufactureRequiredService>();
            var outboundProcessor = unity.Resolve<ManufacturePlanOutboundOrder>();
            var orders = shippingService.GetAll(shippingOrderIds);
            foreach (var shippingOrderId in shippingOrderIds)
            {
                // An id with no loaded order yields null, and that null is passed on unchanged.
                // Any exception that results is recorded as "N" against that id.
                var shippingOrder = orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId);
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        //  下游数据带出来的生产要求类型要对应
                        shippingService.SubmitManufactureRequirement(shippingOrder);
                        // The requirements come from the outbound processor and are created inside
                        // the same transaction. A failing `Create` rolls back both the submit and
                        // the requirements already created for this order.
                        foreach (var model in outboundProcessor.Generate(shippingOrder))
                        {
                            requireService.Create(model);
                        }

                        tran.Commit();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "Y",
                            DATA_ID = shippingOrderId
                        });
                    }
                    catch (BusinessException businessException)
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = shippingOrderId,
                            ERROR_MSG = businessException.Message,
                            ERROR_MSG_CODE = businessException.MesssageCode
                        });
                        continue;
                    }
                    catch (Exception e)
                    {  
                        _unitofWork.Reset();
                        tran.Rollback();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = shippingOrderId,
                            ERROR_MSG = e.Message,
                        });
                        continue;
                    }
                }
            }


            return res;
        }

        /// <summary>
        /// Detail DTOs are grouped by their distinct shipping order ids. The loop runs over the
        /// orders actually loaded, not the requested ids, so an id with no matching order gets no
        /// result entry at all.
        /// </summary>
        public List<SyncResult> SubmitManufactureRequirements(List<SkuOrderDetialsDTO> shippingOrders)
        {
            List<SyncResult> res = new List<SyncResult>();
            IShippingService shippingService = unity.Resolve<IShippingService>();
            IManufactureRequiredService requireService = unity.Resolve<IManufactureRequiredService>();
            var outboundProcessor = unity.Resolve<ManufacturePlanOutboundOrder>();
            List<string> ids = shippingOrders.Select(P => P.SHIPPING_ORDER_ID).Distinct().ToList();



            var orders = shippingService.GetAll(ids);


            foreach (var shippingOrder in orders)
            {
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // Only the detail lines for the current order are passed to `Generates`,
                        // so each order's requirements are built from its own lines.
                        List<SkuOrderDetialsDTO> details = shippingOrders
                            .Where(p => p.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID).ToList();
                        //  下游数据带出来的生产要求类型要对应
                        shippingService.SubmitManufactureRequirement(shippingOrder, "");
                        foreach (var model in outboundProcessor.Generates(shippingOrder, details))
                        {
                            requireService.Create(model);
                        }

                        tran.Commit();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "Y",
                            DATA_ID = shippingOrder.SHIPPING_ORDER_ID
                        });
                    }
                    catch (BusinessException businessException)
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = shippingOrder.SHIPPING_ORDER_ID,
                            ERROR_MSG = businessException.Message,
                            ERROR_MSG_CODE = businessException.MesssageCode
                        });
                        continue;
                    }
                    catch (Exception e)
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = shippingOrder.SHIPPING_ORDER_ID,
                            ERROR_MSG = e.Message,
                        });
                        continue;
                    }
                }
            }


            return res;
        }

        /// <summary>
        /// Same flow as `SubmitManufactureRequirements`, but it uses the allocation variants of the
        /// submit and generate calls. Each order's transaction runs at ReadCommitted.
        /// </summary>
        public List<SyncResult> AllocationSubmitManufactureRequirements(List<SkuAllocationOrderDetialsDTO> shippingOrders)
        {
            List<SyncResult> res = new List<SyncResult>();
            IShippingService shippingService = unity.Resolve<IShippingService>();
            IManufactureRequiredService requireService = unity.Resolve<IManufactureRequiredService>();
            var outboundProcessor = unity.Resolve<ManufacturePlanOutboundOrder>();
            List<string> ids = shippingOrders.Select(P => P.SHIPPING_ORDER_ID).Distinct().ToList();
            var orders = shippingService.GetAll(ids);
            foreach (var shippingOrder in orders)
            {
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Filters the allocation details down to the order being processed. An
                        // order matched by no detail line would get an empty list.
                        List<SkuAllocationOrderDetialsDTO> details = shippingOrders
                            .Where(p => p.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID).ToList();
                        //  下游数据带出来的生产要求类型要对应
                        shippingService.AllicationSubmitManufactureRequirement(shippingOrder, "");
                        foreach (var model in outboundProcessor.AllicatonGenerates(shippingOrder, details))
                        {
                            requireService.Create(model);
                        }
                        tran.Commit();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "Y",
                            DATA_ID = shippingOrder.SHIPPING_ORDER_ID
                        });
                    }
                    catch (BusinessException businessException)
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = shippingOrder.SHIPPING_ORDER_ID,
                            ERROR_MSG = businessException.Message,
                            ERROR_MSG_CODE = businessException.MesssageCode
                        });
                        continue;
                    }
                    catch (Exception e)
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                        res.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = shippingOrder.SHIPPING_ORDER_ID,
                            ERROR_MSG = e.Message,
                        });
                        continue;
                    }
                }
            }


            return res;
        }


        /// <summary>
        /// 生产要求对接
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public string CreateManufactureRequired(ManufactureRequiredDTO model)
        {
            // Creates a single requirement with no transaction of its own and returns the string
            // that `Create` returns.
            IManufactureRequiredService requireService = unity.Resolve<IManufactureRequiredService>();
            return requireService.Create(model);
        }

        /// <summary>
        /// Upserts requirements in one transaction and returns one requirement id per input item,
        /// in input order. Existing rows are matched by OMS order, OMS line and requirement type.
        /// </summary>
        public List<string> BatchCreateManufactureRequired(List<ManufactureRequiredDTO> list)
        {
            List<string> manufactureRequireIds = new List<string>();
            IManufactureRequiredService requireService = unity.Resolve<IManufactureRequiredService>();
            // This local unit of work, resolved from the container, hides the class field of the
            // same name. The transaction below is opened on its data context, and the commit below
            // goes through it.
            UnitOfWork<scmwmsContext> _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // Runs before the try, so an empty list throws here unwrapped. The existing rows are
            // loaded only for the first item's OMS order; an item from another order never matches
            // and is always created.
            string omsOrderId = list.First().OMS_ORDER_ID;
            var repos = unity.Resolve<CrudRepositoryBase>();
            var tran = _unitofWork.DataContext.Database.BeginTransaction();

            // Existing rows are loaded once, before the loop. Two items with the same key and no
            // row yet are therefore both created, not merged.
            List<manufacture_required> requireds =
                repos.GetByQuery<manufacture_required>(n => n.OMS_ORDER_ID == omsOrderId);

            try
            {
                foreach (var item in list)
                {
                    var require =
                        requireds.FirstOrDefault(n =>
                            n.OMS_ORDER_ID == item.OMS_ORDER_ID && n.OMS_LINE_ID == item.OMS_LINE_ID &&
                            n.MANUFACTURE_REQUIRED_TYPE_SC == item.MANUFACTURE_REQUIRED_TYPE_SC);
                    if (require == null)
                    {
                        // No match, so a new requirement is created and the id returned by
                        // `Create` is recorded for this item.
                        manufactureRequireIds.Add(requireService.Create(item));
                    }
                    else
                    {
                        // The existing id is copied into the DTO before `Edit`, so the edit
                        // targets the matched row. That id is then returned for this item and the
                        // update is logged.
                        item.MANUFACTURE_REQUIRED_ID = require.MANUFACTURE_REQUIRED_ID;
                        requireService.Edit(item);
                        manufactureRequireIds.Add(require.MANUFACTURE_REQUIRED_ID);
                        LogEx.LogInfo(
                            string.Format(C.R("WebApiService_000381"), item.MANUFACTURE_REQUIRED_TYPE_SC,
                                item.OMS_ORDER_ID, item.OMS_LINE_ID));
                    }
                }

                // The unit of work is committed first and the database transaction second. Both
                // happen only after every item has been processed.
                _unitofWork.Commit(true);
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                // Any failure, business or not, rolls back the whole batch. It is rethrown as a
                // `BusinessException` whose text is built from a resource format with the original
                // message.
                throw new BusinessException(string.Format(C.R("WebApiService_000382"), ex.Message));
            }
            finally
            {
                // The transaction is disposed on both the success and the failure paths.
                tran.Dispose();
            }

            return manufactureRequireIds;
        }
    }
}
