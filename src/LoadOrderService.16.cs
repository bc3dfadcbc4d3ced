/*
 * Decides whether seals can be allocated to a load order and checks that outbound orders being
 * added to a load share one transfer destination warehouse. AllocateStatus reads seal counts from
 * the container master or the truck master, subtracts seals already recorded, and reports the
 * outcome as a SyncResult instead of throwing. CheckLoadOrderDestWh throws BusinessException on
 * any mismatch. It relies on the instance fields _loadId, _repo and IsContainerDetailType being
 * set before it is called. TWSealFieldMapping supplies a fixed field-name map for seal data.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ClassHelper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.Repository;
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using Dapper;
using DynamicML;
using SCM.WMS7.DTO.Common.Enum;
using SCM.WMS7.DTO.EDI.BT.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Oracle;
using SCM.WMS7.Service.Common.Schedule;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        /// <summary>
        /// Every path returns a list holding exactly one SyncResult. IS_OK is "N" with a message on
        /// rejection, or "Y" with the computed counts in DATA. A non-empty replaceStr skips the
        /// existing-seal check, so both add counts stay 0.
        /// </summary>
        public List<SyncResult> AllocateStatus(string LoadID, string replaceStr = "")
        {
            var result = new List<SyncResult>();

            var repo = _unity.Resolve<CrudRepositoryBase>();

            var entity = repo.GetByID<load_order>(LoadID);
            if (entity == null)
            {
                result.Add(new SyncResult { WH_ID = "", DATA_ID = LoadID, IS_OK = "N", ERROR_MSG = C.R("装车单不存在") });
                return result;
            }

            // Only an empty/null PUT_ARK or "N" blocks allocation; any other value counts as
            // placed.
            if (string.IsNullOrEmpty(entity.PUT_ARK) || entity.PUT_ARK == "N")
            {
                result.Add(new SyncResult { WH_ID = "", DATA_ID = LoadID, IS_OK = "N", ERROR_MSG = C.R("装车单还未摆柜，不能分配封条") });
                return result;
            }

            //主副封数量
            int main_cnt = 0, good_cnt = 0;

            #region 如果是组柜
            // Counts come from the container master first. SEAL_MAIN or SEAL_SIDE null becomes 0,
            // and the dynamic values are converted to int on assignment.
            if (!string.IsNullOrEmpty(entity.LD_CONTAINER))
            {
                dynamic konContainerMst = SCMConfigrationClinet.GetInstance().GetContainerMst(entity.LD_CONTAINER);

                var container_no = konContainerMst != null ? konContainerMst.CONTAINER_NO : null;

                if (container_no != null)
                {
                    main_cnt = konContainerMst.SEAL_MAIN == null ? 0 : konContainerMst.SEAL_MAIN;
                    good_cnt = konContainerMst.SEAL_SIDE == null ? 0 : konContainerMst.SEAL_SIDE;
                }
            }
            #endregion 如果是组柜
            // The truck master is consulted only when both counts are still 0. If the container
            // gave one non-zero count, that pair is used as is.
            if (main_cnt == 0 && good_cnt == 0)
            {
                //从mst中获取
                var truckMst = SCMMobileClinet.GetInstance().GetTruckMstByEquipmentId(entity.VIN_NUMBER);

                if (truckMst != null && truckMst.EQUIPMENT_ID != null)
                {
                    // The || short-circuits, so a failed Udf5 parse skips Udf6. A missing truck
                    // master leaves both counts at 0, which the next check rejects.
                    if (!int.TryParse(truckMst.TruckMstUdf5, out main_cnt) || !int.TryParse(truckMst.TruckMstUdf6, out good_cnt))
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = LoadID,
                            IS_OK = "N",
                            ERROR_MSG = C.R($"设备{entity.VIN_NUMBER}主封或侧封数量不为整数，不能分配封条")
                        });
                        return result;
                    }
                }
            }

            // Either count being non-zero is enough to continue.
            if (main_cnt == 0 && good_cnt == 0)
            {
                result.Add(new SyncResult { WH_ID = "", DATA_ID = LoadID, IS_OK = "N", ERROR_MSG = C.R("设备主封或侧封数量为0，不能分配封条") });
                return result;
            }

            int main_add_cnt = 0, good_add_cnt = 0;

            if (string.IsNullOrEmpty(replaceStr))
            {
                // Remaining slots are the configured count minus existing seals of each type ("10"
                // main, "20" side). Example: main_cnt 2 and good_cnt 4, with two "10" seals and
                // one "20" seal, give main_add_cnt 0 and good_add_cnt 3. Counts go negative when
                // more seals exist than configured.
                var seals = repo.GetByQuery<load_seal>(d => d.LOAD_ID == LoadID);
                main_add_cnt = main_cnt - seals.FindAll(d => d.SEAL_TYPE == "10").Count;
                good_add_cnt = good_cnt - seals.FindAll(d => d.SEAL_TYPE == "20").Count;

                // Rejected only when neither type has room; one type with room is enough.
                if (main_add_cnt <= 0 && good_add_cnt <= 0)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = LoadID, IS_OK = "N", ERROR_MSG = C.R("主/侧封数量已满，不允许进行分配") });
                    return result;
                }
            }

            // container_no here is the load's LD_CONTAINER, not the CONTAINER_NO read from the
            // container master.
            var item = new
            {
                main_cnt = main_cnt,
                good_cnt = good_cnt,
                equipment_id = entity.VIN_NUMBER,
                container_no = entity.LD_CONTAINER,
                main_add_cnt = main_add_cnt,
                good_add_cnt = good_add_cnt
            };

            result.Add(new SyncResult { WH_ID = "", DATA_ID = LoadID, DATA = item, IS_OK = "Y", ERROR_MSG = C.R("设备可以正常分配") });
            return result;
        }

        /// <summary>
        /// 封条字段映射
        /// </summary>
        private Dictionary<string, string> TWSealFieldMapping()
        {
            // Maps each seal-side key to its counterpart name, building a new dictionary on each
            // call.
            return new Dictionary<string, string>
            {
                { "SEAL_ID", "SEAL_NUMBER" },
                { "STATUS", "SEAL_STATUES" },
                { "CAR_CONTAINER_NUMBER", "TRC_NUMBER" },
                { "LD_CONTAINER", "CABINETCAR" },
                { "SEAL_PEOPLE", "REMARK" },
                { "VIRTUAL_SEALS", "ISVIRTUALSEAL" },
                { "SEAL_TYPE", "SEAL_TYPE" },
            };
        }

        /// <summary>
        /// 检验头部出库订单的调拨目标仓是否已有装车管理单,有则报异常
        /// </summary>
        /// <param name="ids"></param>
        public void CheckLoadOrderDestWh(List<string> ids)
        {
            // An empty list returns before _loadId is validated, so no exception is raised for a
            // missing load then.
            if (ids.Count == 0) return;
            if (string.IsNullOrEmpty(_loadId))
            {
                throw new BusinessException(C.R("装车单号不能为空"));
            }
            if (_repo.GetByID<load_order>(_loadId) == null)
            {
                throw new BusinessException(C.R("未查找到装车订单" + _loadId));
            }

            var containerNotEquelTip = C.R("装车容器的调拨目标仓与已装车容器的调拨目标仓不一致,请核查!");

            var orderNotEquelTip = C.R("装车出库订单的调拨目标仓与已装车出库订单的调拨目标仓不一致,请核查!");

            // One message is chosen up front and used for every mismatch below.
            var tip = IsContainerDetailType ? containerNotEquelTip : orderNotEquelTip;

            var ontDetails = new List<shipping_pick_detail>();

            //获取新增出库管理单的调拨目标仓
            if (IsContainerDetailType)
            {
                // In container mode, ids are shipping container IDs, re-read so that only existing
                // ones remain. They are resolved through container details to PICK_IDs, then to
                // pick details.
                var containerIdList = _repo.GetByQuery<shipping_container>(p => ids.Contains(p.SHIPPING_CONTAINER_ID)).Select(c => c.SHIPPING_CONTAINER_ID).ToList();
                var containerDetailList = _repo.GetByQuery<shipping_container_detail>(p => containerIdList.Contains(p.SHIPPING_CONTAINER_ID));
                var containerDetailPickIdList = containerDetailList.Select(p => p.PICK_ID).ToList();
                ontDetails = _repo.GetByQuery<shipping_pick_detail>(p => containerDetailPickIdList.Contains(p.PICK_ID));
            }
            else
            {
                // Otherwise ids are taken directly as PICK_IDs.
                ontDetails = _repo.GetByQuery<shipping_pick_detail>(p => ids.Contains(p.PICK_ID));
            }

            var newShippingOrderIdList = ontDetails.Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList();
            var newShippingOrders = _repo.GetByIDs<shipping_order>(c => c.SHIPPING_ORDER_ID, newShippingOrderIdList);
            // Nothing resolvable means nothing to compare.
            if (!newShippingOrders.Any()) return;

            // The new rows must share one DEST_WH_ID. A null DEST_WH_ID counts as its own distinct
            // value.
            var newDestWhIdList = newShippingOrders.Select(c => c.DEST_WH_ID).Distinct().ToList();

            //新增ID存在多个调拨目标仓
            if (newDestWhIdList.Count > 1) throw new BusinessException(tip);

            //装车档明细
            var loadOrderDetails = _repo.GetByQuery<load_order_detail>(c => c.LOAD_ID == _loadId);
            //装车档没有明细
            if (loadOrderDetails.Count == 0) return;

            // Existing load details are resolved to their shipping orders the same way.
            var ldShippingOrderIdList = loadOrderDetails.Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList();

            var ldShippingOrders = _repo.GetByIDs<shipping_order>(c => c.SHIPPING_ORDER_ID, ldShippingOrderIdList);

            // After the checks below, both lists hold at most one entry. The single new
            // destination must equal the single existing one, and an empty list on either side
            // passes.
            var ldDestWhIdList = ldShippingOrders.Select(c => c.DEST_WH_ID).Distinct().ToList();

            //装车档里的出库订单存在多个调拨目标仓
            if(ldDestWhIdList.Count>1)throw new BusinessException(tip);

            //判断是否一致
            if(newDestWhIdList.Count!=0 && ldDestWhIdList.Count!=0 && newDestWhIdList[0]!=ldDestWhIdList[0])
                throw new BusinessException(tip);

        }
    }
}
