/*
 * Ships a batch of shipping containers by id and returns a list of SyncResult entries describing
 * each outcome. It loads the containers, screens them by status under setting SYS-10068, then
 * loads their detail rows and the pick details those rows reference. Each container is handled in
 * its own try block. Its open picks are shipped through OutboundInfoService.DetailShipping, and
 * consolidation locations are optionally reset. Only when every pick result is "Y" is the
 * container marked shipped and passed to the shared container service and the operation log.
 * Results build up in one list, and the unit of work is committed once at the end.
 */
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.App.Attributes;
using Quantum.Framework.Core;
using Quantum.Framework.Core.EFWrapper;
using Quantum.Framework.DataAccess;
using Quantum.Framework.DataAccess.Enum;
using Quantum.Framework.DataAccess.Model;
using Quantum.Framework.Extensions;
using Quantum.Framework.FrameWorkCore.Extensions;
using Quantum.Framework.Sequence;
using Quantum.Framework.UM.Security;
using Quantum.Framework.UM.Shared;
using Quantum.Framework.UM.Shared.Entities;
using Quantum.Framework.UM.Shared.Menu;
using Quantum.Framework.ValidationExtension;
using Quantum.Framework.Workflow.WorkOrder;
using Quantum.Framework.WorkflowCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFWrapper;
using Quantum.FrameWorkCore.Open2.DTO.Model;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.SnowflakeId;
using Quantum.FrameWorkCore.SnowflakeId.ShortId;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using Quantum.SequenceRuleCenter;
using Quantum.WorkFlow.Center;
using SCM.Contract.Log;
using SCM.Contract.Log.DTO;
using SCM.Contract.Message.Model;
using SCM.Contract.Message.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common.Services;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Idem;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.PrintManageService;
using SCM.WMS7.Service.SnowflakeId;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class ShippingService : IService.IShippingService, Common.ApplicationService.IAppService
    {
        /// <summary>
        /// 发货
        /// </summary>
        /// <param name="Ids"></param>
        /// <returns></returns>
        public List<SyncResult> ShippingContainerShipped(List<string> Ids, bool isUpdateLocation = false)
        {
            // These services are resolved on each call from _unity. _shippingcontainerservice and
            // _baseDataEx come from fields instead, so their state outlives this call.
            var outboundInfoService = _unity.Resolve<OutboundInfoService>();
            var _outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            var crudRepository = _unity.Resolve<WMSCrudRepository>();
            var _unitOfWork = _unity.Resolve<WMSUnitOfWork>();
            List<SyncResult> data = new List<SyncResult>();
            List<String> errId = new List<string>();
            // A null or empty list returns a single failure with DATA null before any query runs.
            if (Ids == null || !Ids.Any())
            {
                data.Add(new SyncResult() { DATA = null, IS_OK = "N", ERROR_MSG = C.R("Outbound_001129") });
                return data;
            }
            // Ids that match no row are dropped without a result. An empty match as a whole is
            // reported below, with every requested id joined into the message.
            List<shipping_container> dataModel = crudRepository.GetByQuery<shipping_container>(c => Ids.Contains(c.SHIPPING_CONTAINER_ID));
            if (!dataModel.Any())
            {
                data.Add(new SyncResult() { DATA = Ids, IS_OK = "N", ERROR_MSG = String.Join(",", Ids) + C.R("Outbound_001130") });
                return data;
            }

            // Example: containers A, B and C have STATUS 40, 30 and 20, so errId is [B, C]. With
            // SYS-10068 set to Y, the whole call fails with DATA_ID "B,C" and nothing is shipped.
            errId = dataModel.Where(s => s.STATUS != 40 && s.STATUS != 50).Select(s => s.SHIPPING_CONTAINER_ID).ToList();

            var atts = CacheMethod.GetSetting("SYS-10068", "", _unity);
            if (atts.VALUE == "Y")
            {
                if (errId.Any())
                {
                    data.Add(new SyncResult() { DATA_ID = String.Join(",", errId), IS_OK = "N", ERROR_MSG = C.R("Outbound_001131") });
                    return data;
                }
            }
            else
            {
                // Without the setting, STATUS 30 is also accepted. In the same example errId
                // becomes [C]: A and B go on, and C gets no entry in the result list.
                errId = dataModel.Where(s => (s.STATUS != 40 && s.STATUS != 50 && s.STATUS != 30)).Select(s => s.SHIPPING_CONTAINER_ID).ToList();
            }

            var shippingContainerList = dataModel.Where(s => !errId.Contains(s.SHIPPING_CONTAINER_ID)).ToList();
            if (!shippingContainerList.Any())
            {
                data.Add(new SyncResult() { DATA_ID = "", IS_OK = "N", ERROR_MSG = C.R("Outbound_001130") });
                return data;
            }
            // A container with no detail rows never appears in the grouping below, so it also ends
            // without a result entry.
            var shippingContainerId = shippingContainerList.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
            var DetailList = crudRepository.GetByQuery<shipping_container_detail>(c => shippingContainerId.Contains(c.SHIPPING_CONTAINER_ID));

            var pickIds = DetailList.Select(s => s.PICK_ID).Distinct().ToList();
            // Pick details are loaded once for all containers and filtered in memory per
            // container, so the loop makes no per-container pick query.
            var PickList = crudRepository.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID));

            foreach (var item in DetailList.GroupBy(g => new { g.SHIPPING_CONTAINER_ID }))
            {
                List<SyncResult> ret = new List<SyncResult>();
                try
                {
                    var shippingPickId = item.Select(s => s.PICK_ID).Distinct().ToList();
                    // Pick details whose ORDER_STATUS_SC is 60 are left out. If every pick of a
                    // container has that value, DetailShipping receives an empty list, and if it
                    // returns nothing, no result entry is added for that container.
                    var lstPickId = PickList.Where(s => s.ORDER_STATUS_SC != 60 && shippingPickId.Contains(s.PICK_ID)).Select(s => s.PICK_ID).ToList();
                    ret.AddRange(outboundInfoService.DetailShipping(lstPickId, _unity));
                    if (ret.Any())
                    {
                        // The container is shipped only when every pick result is "Y". A single
                        // "N" sends it to one of the failure branches below.
                        if (!ret.Any(n => n.IS_OK == "N"))
                        {
                            // The consolidation locations are updated before the container is
                            // marked shipped, so a failure here cancels pick shipping and skips
                            // the container.
                            if (isUpdateLocation)
                            {
                                try
                                {
                                    var locationConvergeIds = shippingContainerList.Where(s => s.SHIPPING_CONTAINER_ID == item.Key.SHIPPING_CONTAINER_ID).Select(w => w.LOC_CONVERGE).ToList();
                                    if (locationConvergeIds != null && locationConvergeIds.Count > 0)
                                    {
                                        var locConvergeDatas = crudRepository.GetByQuery<location_converge>(l => locationConvergeIds.Contains(l.LOC_CONVERGE)).ToList();
                                        locConvergeDatas.ForEach(data => { data.LOC_CONVERGE_STATUS = 10; data.UPDATED_DATE = DateTime.Now; });
                                        crudRepository.Update(locConvergeDatas);
                                    }
                                    else
                                    {
                                        data.Add(new SyncResult() { IS_OK = "N", DATA_ID = item.Key.SHIPPING_CONTAINER_ID, ERROR_MSG = item.Key.SHIPPING_CONTAINER_ID + "发货失败，未匹配到集货位修改" });
                                        outboundInfoService.DetailCancelShipping(lstPickId, _unity);
                                        continue;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The failure entry carries the container id, the exception
                                    // message and the stack trace in one string.
                                    data.Add(new SyncResult() { IS_OK = "N", DATA_ID = item.Key.SHIPPING_CONTAINER_ID, ERROR_MSG = item.Key.SHIPPING_CONTAINER_ID + "发货失败，提示：" + e.Message + "异常" + e.StackTrace });
                                    outboundInfoService.DetailCancelShipping(lstPickId, _unity);
                                    continue;
                                }
                            }
                            // The row comes from the list loaded at the start. It is present
                            // because the grouping only covers ids drawn from that list.
                            // AutoFillModelData runs on it before Update so the filled fields are
                            // saved with the new STATUS.
                            shipping_container containerItem = dataModel.Where(s => s.SHIPPING_CONTAINER_ID == item.Key.SHIPPING_CONTAINER_ID).FirstOrDefault();
                            containerItem.STATUS = OrderStatus.Shipped;
                            _baseDataEx.AutoFillModelData(containerItem);
                            crudRepository.Update(containerItem);
                            // The success entry is added before the container service and the
                            // operation log run. If either of those throws, the catch below adds a
                            // second, failing entry for the same container.
                            data.Add(new SyncResult() { IS_OK = "Y", DATA_ID = item.Key.SHIPPING_CONTAINER_ID, ERROR_MSG = C.R("容器") + "：" + item.Key.SHIPPING_CONTAINER_ID + C.R("DeliverGoodsSuccess") });

                            // SetData must come before Shipped, which acts on the data set here.
                            // IsCheckStatus is switched off first, and because it lives on a
                            // shared field, it stays off for the following containers and later
                            // calls.
                            _shippingcontainerservice.SetData(item.Key.SHIPPING_CONTAINER_ID, null, OrderStatus.Shipped, null, null, null, null);
                            _shippingcontainerservice.IsCheckStatus = false;
                            _shippingcontainerservice.Shipped();
                            // Logs the shipment for the container under type SHIPPING_CONTAINER,
                            // passing the same unit of work that is committed at the end of the
                            // method.
                            _outboundCommonMethod.ShippingOrderOperationNew(item.Key.SHIPPING_CONTAINER_ID,string.Empty, "Outbound_000381", string.Empty, "OutboundInfoService_000377", this._unity, _unitOfWork, null, null, "SHIPPING_CONTAINER", null);
                            continue;
                        }
                        // With mixed results, the full pick list of the container goes to
                        // DetailCancelShipping, and the error message joins only the "N" messages
                        // after the container id.
                        if (ret.Any(n => n.IS_OK == "N") && ret.Any(n => n.IS_OK == "Y"))
                        {
                            var lstSuccess = ret.Where(r => r.IS_OK == "Y").Select(s => s.DATA_ID).ToList();
                            outboundInfoService.DetailCancelShipping(lstPickId, _unity);
                            data.Add(new SyncResult() { IS_OK = "N", DATA_ID = item.Key.SHIPPING_CONTAINER_ID, ERROR_MSG = item.Key.SHIPPING_CONTAINER_ID + C.R("Outbound_001132") + String.Join(",", ret.Where(w => w.IS_OK == "N").Select(w => w.ERROR_MSG).ToList()) });
                            continue;
                        }
                        if (ret.Any())
                        {
                            // When every result is "N", all messages are joined into one failure
                            // entry, and no cancel call is made for this case.
                            if (!ret.Any(n => n.IS_OK == "Y"))
                                data.Add(new SyncResult() { IS_OK = "N", DATA_ID = item.Key.SHIPPING_CONTAINER_ID, ERROR_MSG = item.Key.SHIPPING_CONTAINER_ID + C.R("Outbound_001132") + String.Join(",", ret.Select(w => w.ERROR_MSG).ToList()) });
                        }

                    }
                }
                catch (Exception ex)
                {
                    // An exception for one container is caught here. The loop goes on with the
                    // next container, and entries already added stay in the list.
                    data.Add(new SyncResult() { IS_OK = "N", DATA_ID = item.Key.SHIPPING_CONTAINER_ID, ERROR_MSG = item.Key.SHIPPING_CONTAINER_ID + C.R("Outbound_001132") + ex.Message + C.R("异常") + ex.StackTrace });
                }
            }

            // The commit happens once, after every container has been processed, not once per
            // container.
            _unitOfWork.Commit();
            return data;
        }


    }
}
