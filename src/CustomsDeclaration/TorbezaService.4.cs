/*
 * Finishes outbound shipping for the pick details bound to one piece of equipment, copies a
 * billing contract from the default warehouse into several target warehouses, and checks the input
 * for these operations. ShippedByEquipment validates the input, can block orders past their
 * requested ship date, and collects the picked details tied to the equipment. It then runs a
 * ShippingProcessor for each order inside one database transaction. After the commit it sends
 * messages and event logs that are never rolled back. CopyContract reads the source contract and
 * its child rows once, then inserts copies into each target warehouse in that warehouse's own
 * transaction and reports one SyncResult per warehouse. CheckCopyContract and CheckBindEquipment
 * throw BusinessException when a required field is missing.
 */
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Configration.DTO.Edit;
using SCM.Contract.Log.IService;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.Torbeza;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Preomodel;
using SCM.WMS7.Service.BaseManage;
using SCM.WMS7.Service.WorkBill;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Implement;
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Processor;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TorbezaService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, ITorbezaService
    {

        /// <summary>
        /// 出库-复核完成(系统控制)
        /// </summary>
        public void ShippedByEquipment(ShippingReview dto)
        {

            // Runs before any setting is read or any processor is resolved, so a failure here
            // starts no work and opens no transaction.
            CheckShippedByEquipment(dto);

            // One processor instance is reused for every order below, so ResetDetailInfo must be
            // called before each order is loaded; otherwise state from the previous order would
            // leak into the next.
            var processor = _unity.Resolve<ShippingProcessor>();
            var fun = _unity.Resolve<OutboundFunction>();

            try
            {
                //限制发货日不能为明天
                var restrictShipDate = CacheMethod.GetSetting("SYS-10044", "", _unity);
                // The date restriction applies only when setting SYS-10044 exists and its trimmed
                // VALUE is exactly "Y". A missing setting, an empty value or any other value skips
                // the whole check.
                if (restrictShipDate != null && !string.IsNullOrEmpty(restrictShipDate.VALUE) && restrictShipDate.VALUE.Trim() == "Y")
                {
                    // Every order listed in the DTO is checked here, including orders that have no
                    // pick detail on this equipment.
                    foreach (var order in _repo.GetByQuery<shipping_order>(q => dto.SHIPPING_ORDER_IDS.Contains(q.SHIPPING_ORDER_ID)))
                    {
                        // Orders with no requested ship date, or with DateTime.MinValue, are never
                        // blocked.
                        if (order.REQUEST_SHIP_DATE != null && order.REQUEST_SHIP_DATE != DateTime.MinValue)
                        {
                            var shipDate = order.REQUEST_SHIP_DATE.Value.ToShortDateString();
                            // Both sides go through ToShortDateString and back, which drops the
                            // time of day. An order requested for yesterday at any hour is
                            // blocked, while one requested for today or later passes.
                            if (DateTime.Parse(DateTime.Now.ToShortDateString()) > DateTime.Parse(shipDate))
                            {
                                // This exception is caught by the outer catch and rethrown with
                                // the "LPN未复核完成," prefix.
                                throw new BusinessException(string.Format("订单：{0}，当前日期大于[要求发货日期] 不允许发货", order.SHIPPING_ORDER_ID));
                            }
                        }
                    }
                }


                //按照设备出库数量
                var shippingPickDetails = new List<shipping_pick_detail>();
                //查询设备绑定的拣货单
                var dbData = _repo.GetQueryableByQuery<shipping_pick_detail>(q => dto.SHIPPING_ORDER_IDS.Contains(q.SHIPPING_ORDER_ID), false).ToList();
                //筛选出符合条件的拣货单

                var pickList = dbData.Where(w => w.PICK_UDF4 == dto.EQUIPMENT_NO && w.PICKED_QTY > 0 && w.ORDER_STATUS_SC != CommonStatus.Closed && w.ORDER_STATUS_SC != CommonStatus.Cancelled).OrderBy(o => o.PICKED_QTY).ToList();
                //最低数量肯定大于0
                if (pickList.FirstOrDefault(f => f.ORDER_STATUS_SC < OrderStatus.Picked) != null)
                {
                    // pickList already keeps only details with PICKED_QTY above zero. A detail
                    // whose status is still below Picked therefore has been picked in part, and
                    // any such detail stops shipping for the whole equipment.
                    throw new BusinessException("当前设备拣货明细有未全部拣货完成,不能发货!");
                }
                // If no detail bound to the equipment qualifies, execution reaches the else branch
                // and throws "无数据可操作!".
                if (pickList.Count > 0)
                {
                    // The target quantity is the total picked quantity of all qualifying details.
                    // Sum skips null values, so the result always has a value.
                    decimal shippedSumQty = pickList.Sum(s => s.PICKED_QTY).Value;
                    var sortIdx = 0;
                    //获取数据
                    foreach (var item in pickList)
                    {
                        // Each detail is copied with MapData before its quantity is changed, so
                        // the tracked entity in pickList keeps its original PICKED_QTY.
                        var newModel = CommonMethod.MapData(item, new shipping_pick_detail());

                        if (shippedSumQty > decimal.Zero)
                        {
                            var knowQty = CommonMethod.GetDecValue(item.PICKED_QTY);
                            // shippedSumQty starts as the sum of every item, and items are
                            // subtracted in ascending order, so this branch holds for each item.
                            // For example, picks of 2, 3 and 5 give a sum of 10, then 8, then 5,
                            // then 0, and all three are copied whole.
                            if (shippedSumQty >= knowQty)//出库量大于剩余量
                            {
                                shippedSumQty -= knowQty;
                                shippingPickDetails.Add(newModel);
                            }
                            else //出库量小于剩余量
                            {
                                // The partial branch caps the copy at whatever amount is left. For
                                // example, with 4 remaining and an item of 5, the copy carries 4
                                // and the remainder becomes 0.
                                newModel.PICKED_QTY = shippedSumQty;
                                shippedSumQty = 0;
                                shippingPickDetails.Add(newModel);
                            }
                            // Once the remainder reaches zero the loop stops, so no later detail
                            // is copied.
                            if (shippedSumQty == decimal.Zero)
                            {
                                break;
                            }
                        }
                        else
                        {
                            //无符合出库量的
                            shippingPickDetails.Add(newModel);
                        }

                    }

                    //执行发货
                    using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        // Marks whether the data is already saved, so the catch can tell a failure
                        // in the transactional work from a failure in the messaging that follows
                        // it.
                        var committed = false;
                        try
                        {
                            // Keeps the order and detail objects the processor holds after each
                            // order, so messages can be sent once the transaction has committed.
                            // Dictionary.Add throws if the same key object is added twice.
                            var deliverOrders = new Dictionary<shipping_order, shipping_order_detail>();

                            // Grouping by order makes ResetDetailInfo, UpdateOrderInfo,
                            // UpdateOrderStatus and the dictionary entry happen exactly once per
                            // order.
                            foreach (var ofOrders in pickList.GroupBy(g => g.SHIPPING_ORDER_ID))
                            {
                                processor.ResetDetailInfo();

                                var deliverOrder = 0M;

                                // The outer group already fixes SHIPPING_ORDER_ID, so each inner
                                // group is one order line. ORDER_LINE_ID.Value throws if a detail
                                // has no line id.
                                foreach (var detailGroup in ofOrders.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }).ToList())
                                {

                                    processor.SetProcessData(detailGroup.Key.SHIPPING_ORDER_ID, detailGroup.Key.ORDER_LINE_ID.Value);
                                    // The processor receives every detail loaded for the orders,
                                    // not only the ones bound to this equipment.
                                    processor.SetAllPickDetails(dbData);
                                    // Adds up the picked quantity across the order's lines. For
                                    // example, line A with 3 and line B with 4 give 7, which is
                                    // passed to UpdateOrderInfo.
                                    deliverOrder += detailGroup.Sum(s => s.PICKED_QTY).Value;
                                    //发货订单实体数据
                                    processor.Exceute(detailGroup.ToList());
                                }
                                // Called only after every line of the order has been processed, so
                                // it works with the order's full shipped total.
                                processor.UpdateOrderInfo(deliverOrder, false);
                                processor.UpdateOrderStatus();
                                deliverOrders.Add(processor.Order, processor.Detail);
                            }

                            // The unit of work is saved first and the database transaction is
                            // committed next. committed becomes true only after both succeed.
                            _unitofWork.Commit(true);
                            transaction.Commit();
                            committed = true;

                            //业务提交后处理其他非回退的逻辑
                            foreach (var ofOrder in deliverOrders)
                            {
                                // The processor is reset again and loaded from the stored order
                                // and detail, because it still holds the last order processed in
                                // the transaction.
                                processor.ResetDetailInfo();
                                processor.SetProcessData(ofOrder.Value, true, true, ofOrder.Key);
                                processor.SendMessageToOMS();

                                // Equipment event logs are written only when switch SYS-ZC-00011
                                // is on and the DTO names a piece of equipment.
                                if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-ZC-00011") && !string.IsNullOrEmpty(dto.EQUIPMENT_NO))
                                {
                                    // Only equipment records whose order status is PartShipped or
                                    // Shipped are fetched.
                                    List<string> cancStatus = new List<string>() { OrderStatus.PartShipped.ToString(), OrderStatus.Shipped.ToString() };
                                    var vList = GetVshippingEquipmentList(new List<string>() { ofOrder.Key.SHIPPING_ORDER_ID }, null, new List<string>() { dto.EQUIPMENT_NO }, cancStatus);
                                    // Keeps one record per order and equipment pair, the one with
                                    // the latest ACTUAL_SHIP_DATE.
                                    foreach (var itemEquip in vList.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.EQUIPMENT_NO }).Select(s => s.OrderByDescending(o => o.ACTUAL_SHIP_DATE).First()).ToList())
                                    {
                                        // The log is written on a ScopedTask that is started and
                                        // not awaited, so a failure there does not reach this
                                        // method.
                                        new ScopedTask(() => { MessageTool.SaveEventLog("WMS", R("daltenia-出库设备发货"), JsonConvert.SerializeObject(itemEquip), LoginUser, UserSSID, null, null, null, null, _wh, false, false); }).Start();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure after commit, for example while messaging, is only logged
                            // and the method returns normally, since the shipment is already
                            // saved.
                            if (committed)
                            {
                                LogEx.LogDebug(ex.Message);
                                return;
                            }
                            try
                            {
                                // Both the unit of work reset and the rollback are tried. Any
                                // error from them is only logged, so the original exception is the
                                // one that propagates.
                                _unitofWork.Reset();
                                transaction.Rollback();
                            }
                            catch (Exception err)
                            {
                                LogEx.LogDebug(err.Message);
                            }
                            throw ex;
                        }

                    }
                }
                else { throw new BusinessException("无数据可操作!"); }

            }
            catch (Exception ex)
            {
                // Every exception, including BusinessExceptions raised above, is wrapped again, so
                // the caller sees the prefix followed by the inner message.
                throw new BusinessException("LPN未复核完成," + ex.Message);
            }

        }

        /// <summary>
        /// 同步合同信息
        /// </summary>
        /// <param name="data">同步的合同数据</param>
        /// <returns></returns>
        public List<SyncResult> CopyContract(ContractCopyDTO data, AttachmentEditDTO attachmentEditDto = null)
        {

            //校验数据
            CheckCopyContract(data);

            // Receives one entry for each target warehouse that is processed, whether it succeeds,
            // fails or is skipped.
            var result = new List<SyncResult>();

            var loginUser = UserContext.GetLoginUser();

            // WH_ID is a comma-separated list, and empty entries are dropped. For example, "A,,B"
            // becomes A and B.
            var whIds = ((BillingContractEditDTO)data).WH_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var queryWhIds = new List<string>(whIds);
            // The default warehouse id is built as TTID followed by ".wh1". It is added to the
            // query so the source contract can be read even when that warehouse is not a target.
            var defWhID = $"{loginUser.TTID}.wh1";
            if (!queryWhIds.Contains(defWhID))
            {
                queryWhIds.Add(defWhID);
            }

            //获取目标仓库数据
            var queryParams = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
            queryParams.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("TTID",
                Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, loginUser.TTID));
            queryParams.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("IS_ACTIVE",
                Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, "Y"));
            queryParams.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("WH_GID",
               Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Contains, queryWhIds.ToArray()));
            // Returns the active warehouses for the login user's TTID whose WH_GID is in the list.
            var ckwsData = SCMRoleManageClinet.GetInstance().GetWHConfigData(queryParams);

            //查询来源合同信息
            billing_contract sourceContract = null;
            List<billing_contract_detail> sourceCtrDetail = null;
            List<billing_contract_payment_mode> sourceCtrPayMode = null;
            List<billing_contract_status> sourceCtrStatus = null;

            //在指定仓库查询数据
            using (var child = UnityTool.GetCreateChildContainer(ckwsData.First(f => f.WH_GID == defWhID)))
            {
                // First throws if the default warehouse is not among the returned rows. The source
                // is read once, inside that warehouse's child container.
                var repository = child.Resolve<CrudRepositoryBase>();
                //查询主表
                sourceContract = repository.GetByID<billing_contract>(data.ORG_CONTRACT_ID);
                // A missing source contract aborts the copy before any target warehouse is
                // touched.
                if (sourceContract == null)
                { throw new BusinessException("未查询到来源合同信息"); }

                //查询明细表
                sourceCtrDetail = repository.GetByQuery<billing_contract_detail>(q => q.CONTRACT_ID == data.ORG_CONTRACT_ID);
                //查询计费模式表
                sourceCtrPayMode = repository.GetByQuery<billing_contract_payment_mode>(q => q.CONTRACT_ID == data.ORG_CONTRACT_ID);
                //查询合同变更表
                sourceCtrStatus = repository.GetByQuery<billing_contract_status>(q => q.CONTRACT_ID == data.ORG_CONTRACT_ID);
            }



            // Targets are matched on WH_ID here, whereas the query above matched on WH_GID. The
            // default warehouse counts as a target only if it is listed in whIds.
            foreach (var item in ckwsData.Where(w => whIds.Contains(w.WH_ID)))
            {
                using (var child = UnityTool.GetCreateChildContainer(item))
                {
                    var orgWhUinty = child.WorkContext as IWmsWorkContext;

                    //附件新增
                    if (attachmentEditDto != null)
                    {
                        // The attachment is copied for each target before the existence checks
                        // run. Its failure throws and ends the whole method, while other
                        // per-warehouse failures only add a result entry.
                        try
                        {
                            // For example, TTID "t1", warehouse "w2" and contract "C9" give
                            // "t1.w2.C9". The same DTO object is updated on every iteration, and
                            // each pass gets a new GUID.
                            var relatedKey = $"{loginUser.TTID}.{item.WH_ID}.{((BillingContractEditDTO)data).CONTRACT_ID}";
                            var relatedType = "600";
                            attachmentEditDto.GUID = Guid.NewGuid().ToString("N");
                            attachmentEditDto.CREATED_DATE = DateTime.Now;

                            attachmentEditDto.RELATED_KEY = relatedKey;
                            attachmentEditDto.RELATED_ID = ((BillingContractEditDTO)data).CONTRACT_ID;
                            attachmentEditDto.RELATED_TYPE = relatedType;
                            attachmentEditDto.IS_COM_SOURCE = "N";
                            attachmentEditDto.DOMAIN_NAME = "PUBLIC";
                            attachmentEditDto.TT_ID = loginUser.TTID;
                            SCMConfigrationClinet.GetInstance().CopyAttachment(attachmentEditDto);
                        }
                        catch (Exception err)
                        {
                            throw new BusinessException($"附件上传失败,原因:{err.Message}");
                        }
                    }

                    var repository = orgWhUinty.Resolve<CrudRepositoryBase>();
                    var unitOfWork = orgWhUinty.Resolve<UnitOfWork<scmwmsContext>>();

                    //已存在则返回提示
                    try
                    {
                        // A contract that already exists in the target warehouse is reported with
                        // IS_OK "Y" and a message, and nothing is inserted for that warehouse.
                        if (repository.GetByID<billing_contract>(((BillingContractEditDTO)data).CONTRACT_ID) != null)
                        {
                            result.Add(new SyncResult { IS_OK = "Y", DATA_ID = ((BillingContractEditDTO)data).CONTRACT_ID, WH_ID = item.WH_NAME, ERROR_MSG = "合同信息已存在" });
                            continue;
                        }
                    }
                    catch (Exception err)
                    {
                        // A lookup error is recorded as "N", and the loop moves on to the next
                        // warehouse.
                        result.Add(new SyncResult { IS_OK = "N", DATA_ID = ((BillingContractEditDTO)data).CONTRACT_ID, WH_ID = item.WH_NAME, ERROR_MSG = $"查合同信息错误:{err.Message}" });
                        continue;
                    }

                    //判断货主是否存在
                    owner chargeObj = null;
                    try
                    {
                        // The charge object must exist as an owner in the target warehouse,
                        // because its OWNER_NAME is copied onto the new contract.
                        chargeObj = repository.GetByID<owner>(((BillingContractEditDTO)data).CHARGE_OBJECT_ID);
                        if (chargeObj == null)
                        {
                            result.Add(new SyncResult { IS_OK = "N", DATA_ID = ((BillingContractEditDTO)data).CHARGE_OBJECT_ID, WH_ID = item.WH_NAME, ERROR_MSG = "货主在目标仓不存在" });
                            continue;
                        }
                    }
                    catch (Exception err)
                    {
                        result.Add(new SyncResult { IS_OK = "N", DATA_ID = ((BillingContractEditDTO)data).CHARGE_OBJECT_ID, WH_ID = item.WH_NAME, ERROR_MSG = $"查目标仓货主错误:{err.Message}" });
                        continue;
                    }

                    using (IDbContextTransaction transaction = unitOfWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // Starts from a mapped copy of the source contract, then overwrites
                            // the key with the target CONTRACT_ID and applies the DTO's fields
                            // through Extend.
                            var newContract = WmsAutoMapper.Mapper.Map<billing_contract, billing_contract>(sourceContract);
                            //设置主键(仓库GID+合同ID)
                            newContract.CONTRACT_ID = ((BillingContractEditDTO)data).CONTRACT_ID;
                            //设置对外DTO的数据
                            SCM.WMS7.DTO.AutoMapper.Extend(newContract, data, null, false, null);
                            //设置必要对象属性
                            newContract.WH_ID = item.WH_GID;
                            // The copy is always set to Active, whatever status the source had.
                            newContract.STATUS = (decimal)ContractStatus.Active;
                            newContract.CHARGE_OBJECT_NAME = chargeObj.OWNER_NAME;
                            newContract.CONTRACT_REMARK = ((BillingContractEditDTO)data).CONTRACT_REMARK;
                            
                            // User info is cleared first so that AutoFillModelData fills it again
                            // from the target warehouse context.
                            CommonMethod.ClearInDtoUserInfo<billing_contract>(newContract);
                            CommonMethod.AutoFillModelData<billing_contract>(newContract, orgWhUinty);

                            //插入来源合同主表新数据
                            repository.Insert(newContract);
                            // Each child table is copied only if the source has rows. Every row
                            // gets the new contract's WH_ID and CONTRACT_ID before the batch
                            // insert.
                            if (sourceCtrDetail.Any())
                            {
                                //插入来源合同明细新数据
                                var newCtrDetails = WmsAutoMapper.Mapper.Map<List<billing_contract_detail>, List<billing_contract_detail>>(sourceCtrDetail);
                                newCtrDetails.ForEach(f =>
                                {
                                    f.WH_ID = newContract.WH_ID;
                                    f.CONTRACT_ID = newContract.CONTRACT_ID;
                                    CommonMethod.ClearInDtoUserInfo<billing_contract_detail>(f);
                                    CommonMethod.AutoFillModelData<billing_contract_detail>(f, orgWhUinty);
                                });
                                repository.BatchInsert<billing_contract_detail>(newCtrDetails.ToArray());
                            }
                            if (sourceCtrPayMode.Any())
                            {
                                //插入来源合同计费模式数据
                                var newPayModes = WmsAutoMapper.Mapper.Map<List<billing_contract_payment_mode>, List<billing_contract_payment_mode>>(sourceCtrPayMode);
                                newPayModes.ForEach(f =>
                                {
                                    f.WH_ID = newContract.WH_ID;
                                    f.CONTRACT_ID = newContract.CONTRACT_ID;
                                    CommonMethod.ClearInDtoUserInfo<billing_contract_payment_mode>(f);
                                    CommonMethod.AutoFillModelData<billing_contract_payment_mode>(f, orgWhUinty);
                                });
                                repository.BatchInsert<billing_contract_payment_mode>(newPayModes.ToArray());
                            }
                            if (sourceCtrStatus.Any())
                            {
                                //插入来源合同变更数据
                                var newStatus = WmsAutoMapper.Mapper.Map<List<billing_contract_status>, List<billing_contract_status>>(sourceCtrStatus);
                                newStatus.ForEach(f =>
                                {
                                    f.WH_ID = newContract.WH_ID;
                                    f.CONTRACT_ID = newContract.CONTRACT_ID;
                                    CommonMethod.ClearInDtoUserInfo<billing_contract_status>(f);
                                    CommonMethod.AutoFillModelData<billing_contract_status>(f, orgWhUinty);
                                });
                                repository.BatchInsert<billing_contract_status>(newStatus.ToArray());
                            }

                            // Saves the unit of work and then commits this warehouse's
                            // transaction, so each warehouse succeeds or fails on its own.
                            unitOfWork.Commit(true);
                            transaction.Commit();

                            // Success entries carry no WH_ID, while skip and failure entries carry
                            // the warehouse name.
                            result.Add(new SyncResult { IS_OK = "Y", DATA_ID = ((BillingContractEditDTO)data).CONTRACT_ID });
                        }
                        catch (Exception err)
                        {
                            try
                            {
                                // Here the rollback runs before the unit of work reset. Errors
                                // from either are only logged.
                                transaction.Rollback();
                                unitOfWork.Reset();
                            }
                            catch (Exception inerr)
                            {
                                LogEx.LogDebug(inerr.Message);
                            }
                            // The failure is recorded and the loop continues with the next
                            // warehouse.
                            result.Add(new SyncResult { IS_OK = "N", DATA_ID = ((BillingContractEditDTO)data).CONTRACT_ID, WH_ID = item.WH_NAME, ERROR_MSG = err.Message });
                        }
                    }

                }

            }


            // Holds one entry per matched target warehouse processed without an attachment error.
            return result;
        }

        /// <summary>
        /// 校验同步合同数据
        /// </summary>
        /// <param name="data"></param>
        private void CheckCopyContract(ContractCopyDTO data)
        {
            // The casts below assume ContractCopyDTO is a BillingContractEditDTO; any other
            // runtime type would throw InvalidCastException.
            if (string.IsNullOrEmpty(data.ORG_CONTRACT_ID))
            {
                throw new BusinessException("来源合同号不能为空");
            }
            if (string.IsNullOrEmpty(((BillingContractEditDTO)data).CONTRACT_ID))
            {
                throw new BusinessException("目标合同号不能为空");
            }
            if (string.IsNullOrEmpty(((BillingContractEditDTO)data).CHARGE_OBJECT_ID))
            {
                throw new BusinessException("计费对象不能为空");
            }
        }

        /// <summary>
        /// 绑定托盘与设备
        /// </summary>
        /// <param name="data">查询实体</param>
        private void CheckBindEquipment(AllocatebindingEquipmentDTO data)
        {
            // A null DTO is checked first, then the fields in order, and only the first missing
            // one is reported.
            if (data == null) { throw new BusinessException("绑定参数不能为空"); }
            if (string.IsNullOrEmpty(data.SHIPPING_ORDER_ID)) { throw new BusinessException("订单号不能为空"); }
            if (string.IsNullOrEmpty(data.LPN_ID)) { throw new BusinessException("托盘号不能为空"); }
            if (string.IsNullOrEmpty(data.EQUIPMENT_NO)) { throw new BusinessException("设备号不能为空"); }
        }
    }
}
