/*
 * Part of the inventory transfer service: it checks transfer detail lines against lot-attribute
 * and quantity rules, snapshots and restores a line's progress fields, and records background
 * event-log messages for WMS and, for orders from OMS, for OMS. The message senders read the
 * service's current `_order`, `Details` and `PickDetails`, along with the login user and session,
 * on the calling thread, then hand them to `ScopedTask.Run`. Inside that task,
 * `SyncUpdateOMSStatus` builds the OMS payload. `SaveOrgDetailInfo` must run before
 * `RollbackToOrginalInfo`, because the rollback reads the `_tempOrgDetail` snapshot that the save
 * writes. `BuildCanAllocateStatus` derives its status list from the configured `Processes`
 * sequence.
 */
using SCM.WMS7.DTO;
using Dapper;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Const;
using Quantum.FrameWorkCore.DynamicLinq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extend;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Objects;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using DateTime = System.DateTime;


namespace SCM.WMS7.Service.Inv
{
    public partial class InvTransferService:BaseService,IInvTransferService
    {
        #region 检查批次属性
        /// <summary>
        /// 检查批次属性
        /// 当单据状态为已确认或者部分确认的情况下
        /// 如果配置了库存转移要求批次属性必须一致，则判定两边的属性值是否一致
        /// 交换库存的方式为，先从目标仓库生成一个批次，然后用这个批次当做交换条件，生成变动。再根据变动流水，生成原本库存的变动。反方向同理
        /// </summary>
        /// <param name="detail"></param>
        private bool CheckToLotAttr(inv_transfer_detail detail)
        {
            // The setting is registered for this detail's owner before it is read, so the lookup
            // for SYS-10172 is resolved per owner.
            var cache = new CacheSysSetting(_unity);
            cache.Register(detail.OWNER_ID, new string[] { "SYS-10172" });
            var attrCheckSetting = cache.GetSetting("SYS-10172");
            // With the setting missing or any value other than "Y", no comparison is made and the
            // method returns true.
            if (attrCheckSetting != null && attrCheckSetting.VALUE == "Y")
            {
                // Both the FROM_ and TO_ columns are collected here, so the TO_ partner of each
                // FROM_ property can be found in the same list.
                var properties = typeof(inv_transfer_detail).GetPropertyInfosFromCache().Where(w=>(w.Name.StartsWith("FROM_")|| w.Name.StartsWith("TO_"))).ToList();// inv_transfer_detail 表状态LotAttributedTO相关字段
                var lotPropertiesName = typeof(LotAttributeDTO).GetPropertyInfosFromCache().Select(s=>s.Name).ToList(); //批次属性LotAttributedTO实际属性，用来过滤inv_transfer_detail 表状态LotAttributedTO相关字段(比较麻烦)
                // Only FROM_ properties whose suffix is also a LotAttributeDTO property are
                // compared, so FROM_ columns that are not lot attributes are skipped.
                foreach (var property in properties.Where(w=>w.Name.StartsWith("FROM_")))
                {
                    var lotfield = property.Name.Replace("FROM_", "");  //批次字段
                    if (lotPropertiesName.Contains(lotfield))
                    {
                        // A lot field with no matching TO_ column is not compared and cannot fail
                        // the check.
                        var toProperty = properties.FirstOrDefault(f => f.Name == $"TO_{lotfield}");
                        if (toProperty != null)
                        {
                            // Both sides are normalised using the FROM property's type and then
                            // compared as strings. For example, a null string on one side and ""
                            // on the other both become "" and count as equal, and a null decimal
                            // matches 0M because both print "0".
                            var fromValue = IsNull(property.GetValue(detail, null), property.PropertyType).ToString();
                            var toValue = IsNull(toProperty.GetValue(detail, null), property.PropertyType).ToString();
                            if (fromValue != toValue)
                            {
                                // The first mismatching lot field ends the scan, and the caller
                                // gets false.
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            return true;
        }
        /// <summary>
        /// Replaces a null with a default for the given type: "" for string, 0M for decimal, 0 for
        /// int, DateTime.MinValue for DateTime, including their nullable forms. Any other type, and
        /// any non-null value, is returned unchanged.
        /// </summary>
        private object IsNull(object obj, Type type)
        {
            if (obj == null)
            {
                if (type == typeof(string))
                {
                    return "";
                }
                if (type == typeof(decimal) || type == typeof(decimal?))
                {
                    return 0M;
                }
                if (type == typeof(int) || type == typeof(int?))
                {
                    return 0;
                }
                if (type == typeof(DateTime)|| type == typeof(DateTime?))
                {
                    return DateTime.MinValue;
                }
            }
            return obj;
        }
        #endregion

        #region 状态变更

        #region PC推送Oms
        /// <summary>
        /// PC推送OMS消息
        /// </summary>
        public void SendConfirmMessage()
        {

            // The user and session id are read here, before the task starts, so the background
            // work uses the caller's values.
            var user = loginUser;
            var userssid = UserContext.GetUserSessionID();

            // The order is mapped to `InvTransferEditDTO` and serialised to JSON inside the task.
            // The event log entry therefore reflects `_order` as it stands when the task runs.
            ScopedTask.Run((taskUnity) =>
            {
                MessageTool.SaveEventLog(
                    "WMS",
                    "库存转移确认",
                    WmsAutoMapper.Mapper.Map<inv_transfer, InvTransferEditDTO>(_order).JsonSerializer(),
                    user,
                    userssid,
                    null,
                    null,
                    null,
                    null,
                    CommonMethod.GetWh(taskUnity)
                    );
            });
        }


        /// <summary>
        /// 推送OMS: for an order that came from OMS, its confirmed quantities, the owner's stock of
        /// its SKUs and its picks go to OMS in the background (SyncUpdateOMSStatus), grouped by
        /// the order's warehouse as the owner transfer's OMS messages are.
        /// </summary>
        public void SendOMSMessage()
        {
            // Nothing is sent unless the order came from OMS and carries an OMS transfer id.
            if (_order == null || _order.ORDER_FROM_SC != "FromOms" || string.IsNullOrEmpty(_order.OMS_TRANSFER_ID))
            {
                return;
            }
            var user = loginUser;
            var userssid = UserContext.GetUserSessionID();
            // The order, detail list and pick list are copied into locals so the task closes over
            // these references rather than reading the service's members later.
            var order = _order;
            var details = Details;
            var picks = PickDetails;
            ScopedTask.Run(taskUnity =>
            {
                // The distinct SKU ids are joined with "','" between them. For example, SKUs A and
                // B give the string A','B, which is passed as the owner's SKU list to the stock
                // summary query.
                var skuIds = details.Select(d => d.SKU_ID).Distinct().ToArray();
                var invs = CommonMethod.GetInvSumByOwnerSkuList(taskUnity, order.OWNER_ID, string.Join("','", skuIds));
                SyncUpdateOMSStatus(taskUnity, order, details, picks, invs, order.WH_ID, user, userssid);
            });
        }

        /// <summary>
        /// 同步信息给OMS库存转移
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="maindata"></param>
        /// <param name="DetailList"></param>
        /// <param name="pickDetailList"></param>
        /// <param name="invByOwnerSkuList"></param>
        /// <param name="group"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        private void SyncUpdateOMSStatus(IWmsWorkContext unity,inv_transfer maindata,List<inv_transfer_detail> DetailList, List<inv_transfer_pick_detail> pickDetailList, List<InvSumByOwnerSku> invByOwnerSkuList, string group,DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            try
            {
                // Stage 20 is sent unless the order status is Confirmed, in which case it is 30.
                int stage = 20;
                if (maindata.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed)
                {
                    stage = 30; //已确认
                }
                var args = new List<TransferOrderDetailArgs>();
                var pickDetailListResult = new List<TransferOrderPickDetailArgs>();

                var _crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
                // Lot attributes for every pick's TO_LOT are loaded in one query and matched to
                // each pick in memory below.
                var lots = pickDetailList.Select(s => s.TO_LOT);
                var lotattrs = _crudRepositoryBase.GetByQuery<lot_attribute>(x => lots.Contains(x.LOT));
                foreach (var detail in DetailList)
                {

                    // A null OMS line id or confirmed quantity is sent as 0.
                    var arg = new TransferOrderDetailArgs()
                    {
                        LineId = detail.OMS_TRANSFER_LINE_ID.GetValueOrDefault(),
                        OwnerId = detail.OWNER_ID,
                        SkuId = detail.SKU_ID,
                        TransferQty = detail.TRANSFER_CONFIRM_QTY.GetValueOrDefault()
                    };

                    // The stock figures are matched on owner and SKU. When no summary row exists,
                    // the three quantity fields keep the values `TransferOrderDetailArgs` starts
                    // with.
                    var inv = invByOwnerSkuList.FirstOrDefault(f => f.OWNER_ID == detail.OWNER_ID && f.SKU_ID == detail.SKU_ID);
                    //库存之前处理过了。这里保守的处理方式是，如果为空，库存还是传0比较保险。防止有些人删掉了库存。
                    if (inv != null)
                    {
                        arg.InvQty = inv.INV_QTY;
                        arg.AvailableQty = inv.AVAILABLE_QTY;
                        arg.UnAvailableQty = inv.UNAVAILABLE_QTY;
                    }
                    args.Add(arg);



                    // Picks are linked to a detail by `LINE_ID` alone. `ToList` never returns
                    // null, so an empty list simply adds no pick arguments.
                    var pickDetails = pickDetailList.Where(p => p.LINE_ID == detail.LINE_ID).ToList();

                    if (pickDetails != null && pickDetails.Any())
                    {
                        foreach (var pick in pickDetails)
                        {
                            // A pick whose TO_LOT has no lot_attribute row gets null for every
                            // ToLotAttr field, and gets 1900-01-01 for its produce and expire
                            // dates.
                            var lotattr = lotattrs.FirstOrDefault(o => o.LOT == pick.TO_LOT);
                            var pickArg = new TransferOrderPickDetailArgs()
                            {
                                WhId = pick.WH_ID,
                                Guid = pick.GUID,
                                TransferOrderId = detail.OMS_TRANSFER_ID,
                                LineId = detail.OMS_TRANSFER_LINE_ID.GetValueOrDefault(),
                                WmsId = pick.TRANSFER_ID,
                                WmsLineId = pick.LINE_ID,
                                TransferStatusSc = pick.TRANSFER_STATUS_SC,
                                OwnerId = pick.OWNER_ID,
                                SkuId = pick.SKU_ID,
                                SkuName = pick.SKU_NAME,
                                TransferQty = pick.TRANSFER_QTY,
                                PackId = pick.PACK_ID,
                                UomId = pick.UOM_ID,
                                EaUomId = pick.EA_UOM_ID,
                                PackQty = pick.PACK_QTY,
                                Lot = pick.LOT,
                                KeyLot = pick.KEY_LOT,
                                Loc = pick.LOC,
                                LpnId = pick.LPN_ID,
                                CaseId = pick.CASE_ID,
                                ToLot = pick.TO_LOT,
                                ToKeyLot = pick.TO_KEY_LOT,
                                ToLoc = pick.TO_LOC,
                                ToLpnId = pick.TO_LPN_ID,
                                ToCaseId = pick.TO_CASE_ID,
                                CreatedBy = pick.CREATED_BY,
                                CreatedDate = pick.CREATED_DATE,
                                UpdatedBy = pick.UPDATED_BY,
                                UpdatedDate = pick.UPDATED_DATE,
                                SkuOwnerId = pick.SKU_OWNER_ID,
                                ToLotAttr01 = lotattr?.LOT_ATTR01,
                                ToLotAttr02 = lotattr?.LOT_ATTR02,
                                ToLotAttr03 = lotattr?.LOT_ATTR03,
                                ToLotAttr04 = lotattr?.LOT_ATTR04,
                                ToLotAttr05 = lotattr?.LOT_ATTR05,
                                ToLotAttr06 = lotattr?.LOT_ATTR06,
                                ToLotAttr07 = lotattr?.LOT_ATTR07,
                                ToLotAttr08 = lotattr?.LOT_ATTR08,
                                ToLotAttr09 = lotattr?.LOT_ATTR09,
                                ToLotAttr10 = lotattr?.LOT_ATTR10,
                                ToLotAttr11 = lotattr?.LOT_ATTR11,
                                ToLotAttr12 = lotattr?.LOT_ATTR12,
                                ToLotAttr13 = lotattr?.LOT_ATTR13,
                                ToLotAttr14 = lotattr?.LOT_ATTR14,
                                ToLotAttr15 = lotattr?.LOT_ATTR15,
                                ToLotAttr16 = lotattr?.LOT_ATTR16,
                                ToLotAttr17 = lotattr?.LOT_ATTR17,
                                ToLotAttr18 = lotattr?.LOT_ATTR18,
                                ToLotAttr19 = lotattr?.LOT_ATTR19,
                                ToLotAttr20 = lotattr?.LOT_ATTR20,
                                ToLotAttr21 = lotattr?.LOT_ATTR21,
                                ToLotAttr22 = lotattr?.LOT_ATTR22,
                                ToLotAttr23 = lotattr?.LOT_ATTR23,
                                ToLotAttr24 = lotattr?.LOT_ATTR24,
                                ToLotAttr25 = lotattr?.LOT_ATTR25,
                                ToLotAttr26 = lotattr?.LOT_ATTR26,
                                ToLotAttr27 = lotattr?.LOT_ATTR27,
                                ToLotAttr28 = lotattr?.LOT_ATTR28,
                                ToLotAttr29 = lotattr?.LOT_ATTR29,
                                ToLotAttr30 = lotattr?.LOT_ATTR30,
                                ToFactoryCode = lotattr?.FACTORY_CODE,
                                ToStorageLocation = lotattr?.STORAGE_LOCATION,
                                ToExternalLot = lotattr?.EXTERNAL_LOT,
                                ToSkuProperty = lotattr?.SKU_PROPERTY,
                                ToProduceDate = lotattr?.PRODUCE_DATE ?? new DateTime(1900, 1, 1),
                                ToExpireDate = lotattr?.EXPIRE_DATE?? new DateTime(1900, 1, 1),
                                ToSkuId = pick.TO_SKU_ID,
                                ToSkuName = pick.TO_SKU_NAME,
                            };
                            pickDetailListResult.Add(pickArg);
                        }
                    }
                }


                // The payload is a positional list: the type tag, stage, OMS transfer id, the
                // Confirmed status value, user id, detail JSON and pick JSON. The fourth entry is
                // the Confirmed value even when the stage is 20.
                var datalist = new List<string>();
                datalist.Add("INVENTORY_TRANSFER");
                datalist.Add(stage.ToString());
                datalist.Add(maindata.OMS_TRANSFER_ID);
                datalist.Add(InvTransferStatus.Confirmed.ToString());
                datalist.Add(loginUser.UserID);
                datalist.Add(args.JsonSerializer());
                datalist.Add(pickDetailListResult.JsonSerializer());
                // The OMS transfer id is passed along with `group`, which `SendOMSMessage` sets to
                // the order's warehouse id.
                MessageTool.SaveEventLog(
                    "OMS",
                    C.R("Inv_000119"),
                    datalist.JsonSerializer(),
                    loginUser,
                    userssid,
                    null,
                    null,
                    group,
                    maindata.OMS_TRANSFER_ID,
                    CommonMethod.GetWh(unity));

            }
            catch (Exception ex)
            {
                // Any exception is caught and only its message is logged at debug level, so a
                // failed sync never reaches the caller of `ScopedTask.Run`.
                LogEx.LogDebug(ex.Message);
            }
        }
        #endregion

        #region 检查与操作

        /// <summary>
        /// Keeps a single snapshot of one line's status, allocated quantity and confirmed quantity,
        /// along with its ids. Each call overwrites the previous snapshot.
        /// </summary>
        private void SaveOrgDetailInfo(inv_transfer_detail detail)
        {
            _tempOrgDetail = new inv_transfer_detail
            {
                TRANSFER_ID = detail.TRANSFER_ID,
                LINE_ID = detail.LINE_ID,
                OMS_TRANSFER_LINE_ID = detail.OMS_TRANSFER_LINE_ID,
                TRANSFER_STATUS_SC = detail.TRANSFER_STATUS_SC,
                TRANSFER_ALLOCATED_QTY = detail.TRANSFER_ALLOCATED_QTY,
                TRANSFER_CONFIRM_QTY = detail.TRANSFER_CONFIRM_QTY,
            };
        }

        private void RollbackToOrginalInfo(inv_transfer_detail detail)
        {
            // The restore happens only when the snapshot belongs to the same transfer and line.
            // Otherwise the detail is left unchanged, including when no snapshot has been taken.
            if(_tempOrgDetail!=null && _tempOrgDetail.TRANSFER_ID == detail.TRANSFER_ID && _tempOrgDetail.LINE_ID == detail.LINE_ID)
            {
                detail.TRANSFER_STATUS_SC = _tempOrgDetail.TRANSFER_STATUS_SC;
                detail.TRANSFER_ALLOCATED_QTY = _tempOrgDetail.TRANSFER_ALLOCATED_QTY;
                detail.TRANSFER_CONFIRM_QTY = _tempOrgDetail.TRANSFER_CONFIRM_QTY;
            }
        }

        private void CheckDetailAllocatedQty(inv_transfer_detail detail)
        {
            // A null allocated quantity counts as 0, and both cases reject the line.
            if (detail.TRANSFER_ALLOCATED_QTY.GetValueOrDefault() == 0)
            {
                throw new BusinessException(C.R("Inv_000103"));
            }
        }
        private void CheckDetailAllocatedStatus(inv_transfer_detail detail, params int[] status)
        {
            // An empty status list skips the check. Otherwise the line's status must be one of
            // those given, and the error message lists their display names from `_sysCode`.
            if (status.Length > 0 && !status.Contains(detail.TRANSFER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Inv_000152"),string.Join(",",status.Select(n=> _sysCode.GetDetailName(n.ToString())))));
            }
        }

        private void CheckDetailQty(inv_transfer_detail detail)
        {
            // The remaining quantity is transfer quantity minus allocated minus confirmed. For
            // example, 10 − 6 − 4 = 0, which throws, while 10 − 6 − 3 = 1 passes.
            if(detail.TRANSFER_QTY.GetDecValue()- detail.TRANSFER_ALLOCATED_QTY.GetDecValue() - detail.TRANSFER_CONFIRM_QTY.GetDecValue() <= 0)
            {
                throw new BusinessException(C.R("Inv_000082"));
            }
        }
        private List<int> BuildCanAllocateStatus()
        {
            // `SEQ_NO` is looked up for the Allocated step. When Processes has no Allocated step,
            // `seqNo` is null, every `<` comparison is false, and no statuses come from Processes.
            decimal? seqNo = Processes.FirstOrDefault(n => n.STATUS == InvTransferStatus.Allocated)?.SEQ_NO;
            // Example: with steps at `SEQ_NO` 10, 20 and 30, and Allocated at 30, the statuses of
            // the steps at 10 and 20 are taken.
            var result = Processes.Where(n => n.SEQ_NO < seqNo).Select(n => n.STATUS).ToList();
            if (result == null)
                result = new List<int>();
            // PartAllocated and PartConfirmed are always added, even if they already came from
            // Processes, so a value may appear twice.
            result.Add(InvTransferStatus.PartAllocated);
            result.Add(InvTransferStatus.PartConfirmed);
            return result;
        }

        #endregion

        #endregion
    }
}
