/*
 * Handles three jobs for shipping containers: it queues event-log messages when containers are
 * reviewed or a review is cancelled, it rebuilds a container's type rows from SKU LPN usage, and
 * it marks containers shipped once all of their picks have shipped. RefreshContainerType clears
 * the existing type rows, either all of them or only some, then calls CreateContainerType.
 * CreateContainerType checks the quantities, builds the rows, batch-inserts them and commits. The
 * shipping methods find the container details for a shipping order and group them by container. A
 * container is promoted only when none of its picks has a status other than Shipped. The methods
 * share the current container (Order/_order), whModel, _repo and the _isCommit flag that
 * DisabledAutoCommit clears.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.EntityFrameworkCore.ExceptionEx;
using Quantum.EntityFrameworkCore.StateTracking;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Resources.Properties;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Upload;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Server;
using SCM.WMS7.Service.Configuration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Save.SaveExtend;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Api;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        /// <summary>
        /// 发送容器复核消息消息
        /// </summary>
        /// <param name="shippingContainerList"></param>
        public void SendReviewMessage(List<shipping_container> shippingContainerList)
        {
            if (shippingContainerList != null && shippingContainerList.Any())
            {
                // The user and session are read here, before the task starts, and the task body
                // uses the captured values.
                var userInfo = UserContext.GetLoginUser();
                var sessionId = UserContext.GetUserSessionID();
                // Uses the warehouse GID from whModel, or looks it up when that is blank, and sends
                // WH_ID from the warehouse config, as the cancel message does.
                string whGid = string.IsNullOrWhiteSpace(whModel.WH_GID) ? CommonMethod.GetWhGid(_unity) : whModel.WH_GID;
                // WH_ID is resolved once and shared by every message the task writes.
                var whId = CommonMethod.GetWHConfigByWHGID(whGid)?.WH_ID;
                ScopedTask.Run((taskUnity) =>
                {
                    //容器复核消息建议过滤状态："已复核"触发消息
                    var sendDatas = shippingContainerList.Where(x => x.STATUS == ShippingContainerStatus.Review).ToList();
                    foreach (var item in sendDatas)
                    {
                        var sendData = WmsAutoMapper.Mapper.Map<shipping_container, ShippingContainerEditDTO>(item);
                        sendData.WH_ID = whId;
                        // The container ID is passed as both trailing key arguments, so each log
                        // entry can be traced to its container.
                        MessageTool.SaveEventLog("WMS", C.R("容器复核创建"), sendData.JsonSerializer(), userInfo, sessionId,
                    null, null, sendData.SHIPPING_CONTAINER_ID, sendData.SHIPPING_CONTAINER_ID);
                    }
                });
            }
        }

        public void SendCancelReviewMessage()
        {
            // Runs only when a current container is loaded; otherwise it does nothing.
            if (_order != null)
            {
                var userInfo = UserContext.GetLoginUser();
                var sessionId = UserContext.GetUserSessionID();
                // The DTO is mapped on the calling thread, so the message carries the container
                // state as it was when this method was called.
                var sendData = WmsAutoMapper.Mapper.Map<shipping_container, ShippingContainerEditDTO>(_order);
                string whGid = string.IsNullOrWhiteSpace(whModel.WH_GID) ? CommonMethod.GetWhGid(_unity) : whModel.WH_GID;
                var whConfig = CommonMethod.GetWHConfigByWHGID(whGid);
                sendData.WH_ID = whConfig?.WH_ID;
                ScopedTask.Run((taskUnity) =>
                {
                    MessageTool.SaveEventLog("WMS", C.R("容器复核取消"), sendData.JsonSerializer(), userInfo, sessionId,
                null, null, sendData.SHIPPING_CONTAINER_ID, sendData.SHIPPING_CONTAINER_ID);
                });
            }
        }

        /// <summary>
        /// Copies the extended container info onto Order through AutoMapperUtils.Extend, but only
        /// when _containerInfo is set.
        /// </summary>
        void UpdateOrderByExtendInfo()
        {
            if (_containerInfo != null)
            {
                AutoMapperUtils.Extend(this.Order,
                    _containerInfo);
            }
        }

        /// <summary>
        /// 根据SKU拥有的包装和关联信息 整理出集装箱类型，用于后续使用
        /// </summary>
        public void RefreshContainerType(List<SkuLpnSettingUsedInfoDTO> lpnUsedInfos, bool isDeleteContainerType = false)
        {
            CheckExist();

            // When isDeleteContainerType is false, every type row of the container is deleted;
            // when it is true, PartialDeletionContainerType keeps some of them.
            if (!isDeleteContainerType)
            {
                DeleteContainerType();
            }
            else
            {
                PartialDeletionContainerType();
            }

            // Rows are inserted only after the delete has committed, so the container ends up with
            // the remaining kept rows plus the newly built ones.
            CreateContainerType(lpnUsedInfos);
        }

        /// <summary>
        /// 创建集装箱类型
        /// </summary>
        void CreateContainerType(List<SkuLpnSettingUsedInfoDTO> lpnUsedInfos)
        {
            CheckExist();
            // Both delete paths and this create step stop with CheckOrderStatus for closed
            // containers before they touch any rows.
            CheckOrderStatus(CommonStatus.Closed, false);
            // Every quantity must be a positive whole number before it is cast to int for
            // SCONTAINER_QTY.
            CheckLpnUsedInfoQty(lpnUsedInfos);

            var contTypes = new List<shipping_container_type>();

            //标箱类型
            if (!string.IsNullOrEmpty(this.Order.LPN_NO))
            {
                var standLpn = lpnUsedInfos.FirstOrDefault(n => n.IS_CONTAINER_TYPE_LPN);
                if (standLpn != null)
                {
                    contTypes.Add(new shipping_container_type()
                    {
                        SHIPPING_CONTAINER_ID = this.Order.SHIPPING_CONTAINER_ID,
                        CONTAINER_SYS_CODE = standLpn.LPN_CODE,
                        CONTAINER_DESCRIPTION = standLpn.LPN_NAME,
                        SCONTAINER_QTY = 1,
                        UDF1 = this.Order.LPN_NO
                    });
                    //标箱LPN就不加到集装箱类型中去了
                    standLpn.LPN_QTY--;
                    if (standLpn.LPN_QTY == 0)
                    {
                        lpnUsedInfos.Remove(standLpn);
                    }
                }
            }

            // Each remaining entry becomes one row whose quantity is its LPN_QTY.
            contTypes.AddRange(lpnUsedInfos.Select(n =>
            {
                var type = new shipping_container_type()
                {
                    SHIPPING_CONTAINER_ID = this.Order.SHIPPING_CONTAINER_ID,
                    CONTAINER_SYS_CODE = n.LPN_CODE,
                    CONTAINER_DESCRIPTION = n.LPN_NAME,
                    SCONTAINER_QTY = (int)n.LPN_QTY
                };

                return type;
            }));

            foreach (var item in contTypes)
            {
                // Each row is passed through AutoFillModelData before the single batch insert.
                AutoFillModelData(item);
            }

            _repo.BatchInsert(contTypes.ToArray());

            Commit();
        }

        void DeleteContainerType()
        {
            CheckExist();
            CheckOrderStatus(CommonStatus.Closed, false);

            // Removes every type row of the container.
            _repo.BatchDelete<shipping_container_type>(n => n.SHIPPING_CONTAINER_ID == this.Order.SHIPPING_CONTAINER_ID);

            Commit();
        }

        //非全部类型删除
        void PartialDeletionContainerType()
        {
            CheckExist();
            CheckOrderStatus(CommonStatus.Closed, false);
            List<string> contSysCodes = new List<string>();

            // These are the type codes the container currently has.
            List<string> conts = _repo.GetByQuery<shipping_container_type>(n => n.SHIPPING_CONTAINER_ID == this.Order.SHIPPING_CONTAINER_ID).Select(x => x.CONTAINER_SYS_CODE).ToList();

            //自定义类型数据
            List<string> rqcodelist = _repo.GetByQuery<sys_code_detail>(s => s.SYS_CODE_TYPE == "ContainersType" && s.IS_ACTIVE.Equals("Y")).Where(x => x.SCD_UDF4 == "RQ").Select(x => x.SYS_CODE).ToList();
            // Only RQ codes that the container already uses are candidates to keep.
            List<string> intersectList = rqcodelist.Intersect(conts).ToList();
            if (!StringHelper.IsEmpty(intersectList))
            {
                // A candidate is dropped from the keep list when an sku_lpn_setting has it as its
                // LPN_CODE. For example, the container has X, Y and Z, the RQ codes are X and Y,
                // and Y is an LPN code: X is kept, and Y and Z are deleted.
                List<string> existcons = _repo.GetByQuery<sku_lpn_setting>(n => intersectList.Contains(n.LPN_CODE)).Select(x => x.LPN_CODE).ToList();
                if (!StringHelper.IsEmpty(existcons))
                {
                    foreach (string a in existcons)
                    {
                        if (intersectList.Contains(a))
                        {
                            intersectList.Remove(a);
                        }
                    }
                }
            }

            contSysCodes.AddRange(intersectList);
            //不为空进行删除
            if (!StringHelper.IsEmpty(contSysCodes))
            {
                // Deletes every row of the container whose code is not in the keep list.
                _repo.BatchDelete<shipping_container_type>(n => n.SHIPPING_CONTAINER_ID == this.Order.SHIPPING_CONTAINER_ID && !contSysCodes.Contains(n.CONTAINER_SYS_CODE));
            }
            //为空则全部删除
            else
            {
                // With nothing to keep, this works the same as DeleteContainerType.
                _repo.BatchDelete<shipping_container_type>(n => n.SHIPPING_CONTAINER_ID == this.Order.SHIPPING_CONTAINER_ID);
            }
            Commit();

        }

        void CheckLpnUsedInfoQty(List<SkuLpnSettingUsedInfoDTO> lpnUsedInfos)
        {
            // Rejects the first entry with a quantity of zero or less. A null LPN_QTY passes this
            // check and the next one, because lifted comparisons with null evaluate to false.
            var overItem = lpnUsedInfos.FirstOrDefault(n => n.LPN_QTY <= 0);
            if (overItem != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]必须大于0"), C.R("SCONTAINER_QTY"), overItem.LPN_QTY));
            }

            // Rejects fractional quantities such as 2.5, whose floor is 2.
            overItem = lpnUsedInfos.FirstOrDefault(n => n.LPN_QTY.HasValue && n.LPN_QTY != Math.Floor(n.LPN_QTY.Value));
            if (overItem != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]必须是整数"), C.R("SCONTAINER_QTY"), overItem.LPN_QTY));
            }
        }

        public List<ShippingContainerTypeQueryDTO> GetContainerType(string shippingContainerId)
        {
            // Returns the container's type rows mapped to query DTOs; an unknown ID gives an empty
            // list.
            var contTypes = _repo.GetByQuery<shipping_container_type>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId).ToList();
            return WmsAutoMapper.Mapper.Map<List<shipping_container_type>, List<ShippingContainerTypeQueryDTO>>(contTypes);
        }

        /// <summary>
        /// Clears _isCommit and returns the same instance so calls can be chained. Nothing in this
        /// file sets the flag back.
        /// </summary>
        public IShippingContainerService DisabledAutoCommit()
        {
            _isCommit = false;
            return this;
        }

        public void UpdateStatusToShipping(string orderId, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Sets the given user and session as the logical login user before any query runs.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var updateContainerIds = new List<string>();
            var containerDetails = _repo.GetByQuery<shipping_container_detail>(x => x.SHIPPING_ORDER_ID == orderId);
            if (containerDetails.Any())
            {
                var pickIds = containerDetails.Select(x => x.PICK_ID).ToList();
                var pickDetailTasks = _repo.GetByIDs<shipping_pick_detail>(x => x.PICK_ID, pickIds);
                // For example, container C1 has picks P1 (shipped) and P2 (not shipped), so it is
                // skipped. C2 has only P3 (shipped), so it is added. A pick ID with no pick-detail
                // row does not hold back its container.
                foreach (var items in containerDetails.GroupBy(x => x.SHIPPING_CONTAINER_ID).ToList())
                {
                    var currentPickIds = items.Select(x => x.PICK_ID).ToList();
                    if (!pickDetailTasks.Exists(x => currentPickIds.Contains(x.PICK_ID) && x.ORDER_STATUS_SC != OrderStatus.Shipped))
                    {
                        updateContainerIds.Add(items.Key);
                    }
                }
            }
            if (updateContainerIds.Any())
            {
                // Only containers still in Review are loaded.
                var containerList = _repo.GetByQuery<shipping_container>(x => updateContainerIds.Contains(x.SHIPPING_CONTAINER_ID) && x.STATUS == ShippingContainerStatus.Review);
                // These are the status records of those containers with a Shipped stage, matched
                // by ORDER_ID against the container ID.
                var containerStatusList = _repo.GetByQuery<shipping_container_status>(x => updateContainerIds.Contains(x.ORDER_ID) && x.STATUS == ShippingContainerStatus.Shipped);
                // Reads setting SYS-10068 with an empty owner. When its value is anything other
                // than "N", a container whose status is below Load is left unchanged.
                var shippingAndLoadOption = CacheMethod.GetSetting("SYS-10068", "", _unity);
                foreach (var item in containerList)
                {
                    if (item.STATUS == ShippingContainerStatus.Shipped) continue;
                    if (item.STATUS < ShippingContainerStatus.Review) continue;
                    if (shippingAndLoadOption.VALUE != "N" && item.STATUS < ShippingContainerStatus.Load) continue;
                    item.STATUS = ShippingContainerStatus.Shipped;
                    item.UPDATED_BY = loginUser.UserID;
                    item.UPDATED_DATE = DateTime.Now;
                    _repo.Update(item);
                    var containerStatus = containerStatusList.Find(x => x.ORDER_ID == item.SHIPPING_CONTAINER_ID);
                    if (containerStatus != null)
                    {
                        // The begin and end execution times are both stamped with the current
                        // time.
                        containerStatus.EXECUTE_B_DATE = containerStatus.EXECUTE_E_DATE = DateTime.Now;
                        containerStatus.EXECUTE_BY = loginUser.UserID;
                        _repo.Update(containerStatus);
                    }
                    // Commits after each container, so the containers updated before a failure
                    // stay saved.
                    _unitofWork.Commit();
                }
            }
        }

        public void NewUpdateStatusToShipping(shipping_order order)
        {
            // Takes the user from the current context, not from arguments.
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            var updateContainerIds = new List<string>();
            var containerDetails = _repo.GetByQuery<shipping_container_detail>(x => x.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
            if (containerDetails.Any())
            {
                var pickIds = containerDetails.Select(x => x.PICK_ID).ToList();
                var pickDetailTasks = _repo.GetByIDs<shipping_pick_detail>(x => x.PICK_ID, pickIds);
                foreach (var items in containerDetails.GroupBy(x => x.SHIPPING_CONTAINER_ID).ToList())
                {
                    var currentPickIds = items.Select(x => x.PICK_ID).ToList();
                    if (!pickDetailTasks.Exists(x => currentPickIds.Contains(x.PICK_ID) && x.ORDER_STATUS_SC != OrderStatus.Shipped))
                    {
                        updateContainerIds.Add(items.Key);
                    }
                }
            }
            if (updateContainerIds.Any())
            {
                var containerList = _repo.GetByQuery<shipping_container>(x => updateContainerIds.Contains(x.SHIPPING_CONTAINER_ID) && x.STATUS == ShippingContainerStatus.Review);
                var containerStatusList = _repo.GetByQuery<shipping_container_status>(x => updateContainerIds.Contains(x.ORDER_ID) && x.STATUS == ShippingContainerStatus.Shipped);
                // Here SYS-10068 is read for the order's owner.
                var shippingAndLoadOption = CacheMethod.GetSetting("SYS-10068", order.OWNER_ID, _unity);
                foreach (var item in containerList)
                {
                    if (item.STATUS == ShippingContainerStatus.Shipped) continue;
                    if (item.STATUS < ShippingContainerStatus.Review) continue;
                    if (shippingAndLoadOption.VALUE != "N" && item.STATUS < ShippingContainerStatus.Load) continue;
                    QueryModel model = new QueryModel();
                    model.Items.Add(new ConditionItem { Field = "SHIPPING_CONTAINER_ID", Value = item.SHIPPING_CONTAINER_ID });
                    model.Items.Add(new ConditionItem { Field = "STATUS", Value = ShippingContainerStatus.Review });
                    // Issues a set-based update filtered on the container ID and Review status,
                    // not an update of the loaded entity. This method has no Commit call of its
                    // own.
                    _unitOfWorkWrap.BatchUpdate<shipping_container>(model, n => new shipping_container { STATUS = ShippingContainerStatus.Shipped, UPDATED_BY = loginUser.UserID,
                        UPDATED_DATE = DateTime.Now});
                    var containerStatus = containerStatusList.Find(x => x.ORDER_ID == item.SHIPPING_CONTAINER_ID);
                    if (containerStatus != null)
                    {
                        QueryModel query = new QueryModel();
                        query.Items.Add(new ConditionItem { Field = "ORDER_ID", Value = item.SHIPPING_CONTAINER_ID });
                        query.Items.Add(new ConditionItem { Field = "STATUS", Value = ShippingContainerStatus.Shipped });
                        // Updates the Shipped status record by ORDER_ID, stamping execution and
                        // update fields with the current time.
                        _unitOfWorkWrap.BatchUpdate<shipping_container_status>(query, n => new shipping_container_status
                        {
                            EXECUTE_B_DATE = DateTime.Now, EXECUTE_E_DATE = DateTime.Now, EXECUTE_BY = loginUser.UserID,
                            UPDATED_BY=loginUser.UserID,UPDATED_DATE=DateTime.Now
                        });
                    }
                }
            }
        }

        public void UpdateStatus(int status)
        {
            // _status is set to Pick whatever value is passed; the argument goes only to
            // UpdateOrderStatus, and the commit then goes straight through _unitofWork.
            _status = ShippingContainerStatus.Pick;
            UpdateOrderStatus(status, true);
            _unitofWork.Commit();
        }
    }
}
