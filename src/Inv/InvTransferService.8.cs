/*
 * Confirms a warehouse transfer order in one pass by turning each detail in Details into a
 * confirmed inv_transfer_pick_detail row. For each detail it resolves the destination lot and key
 * lot, queues allocate and confirm inventory SQL into one shared StringBuilder, records inventory
 * transactions and checks the target location. After the loop it adds the pick rows and
 * transactions to the EF context and runs the queued SQL in batches. It then commits several times
 * while the order moves through the allocated and confirmed statuses. It reads and writes the
 * partial class's shared state: Details, _detailDic, _order, _repo, _unitofWork and _pickDetails.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExtendMethods;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.DTO.QueryConditionEntities;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvTransferService : BaseService, IInvTransferService
    {
        /// <summary>
        /// 添加移位上架明细
        /// </summary>
        public void AddComplatedDetails()
        {
            CheckDetails();
            InvTransRecord invTransRecord = _unity.Resolve<InvTransRecord>();
            ILocationService _locationService = _unity.Resolve<ILocationService>();

            List<inv_transfer_pick_detail> pickDetails = new List<inv_transfer_pick_detail>();
            // Lot attributes and lots are fetched once for all distinct source lots, so the loop
            // can look them up in memory instead of querying for each detail.
            var lotIds = Details.Select(n => n.FROM_LOT).Distinct().ToArray();

            var lotAtts = _repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT));
            var lots = _repo.GetByQuery<inv_lot>(n => lotIds.Contains(n.LOT));

            var docLocs = Details.Select(n => n.TO_LOC).Distinct().ToList();
            _repo.GetByQuery<location>(q => docLocs.Contains(q.LOC));

            List<inv_trans> invTrans = new List<inv_trans>();
            StringBuilder transferSqlString = new StringBuilder();
            CheckWavePickTaskDoing();
            // Each detail is processed in full here: inventory SQL is only appended to
            // transferSqlString, while pick rows and transactions are gathered in lists and saved
            // after the loop.
            foreach (var item in Details)
            {
                if (item.FROM_LOC == item.TO_LOC && item.FROM_LPN_ID == item.TO_LPN_ID && item.FROM_CASE_ID == item.TO_CASE_ID && CheckFromAndToValue(item, item, "FROM_", "TO_"))//此次转移为原库存转移，源与目的不能完全相同
                {
                    throw new BusinessException(C.R("Inv_000223"));
                }

                inv_transfer_pick_detail transferPickModel = item.MapData(new inv_transfer_pick_detail());
                #region       

                // After MapData, the source-side values (lot, key lot, location, LPN, case) are
                // copied into the pick row's plain columns. The destination values go into the TO_
                // columns. The "N" GUID format gives 32 hex digits without hyphens.
                transferPickModel.TRANSFER_STATUS_SC = CommonStatus.New;
                transferPickModel.LOT = item.FROM_LOT;
                transferPickModel.KEY_LOT = item.FROM_KEY_LOT;
                transferPickModel.LOC = item.FROM_LOC;
                transferPickModel.TO_LOC = item.TO_LOC;
                transferPickModel.LPN_ID = item.FROM_LPN_ID;
                transferPickModel.TO_LPN_ID = item.TO_LPN_ID;
                transferPickModel.CASE_ID = item.FROM_CASE_ID;
                transferPickModel.TO_CASE_ID = item.TO_CASE_ID;
                transferPickModel.GUID = Guid.NewGuid().ToString("N");
                #endregion                
                transferPickModel.TRANSFER_QTY = item.TRANSFER_QTY;

                // When _detailDic has entries, the quantity for this pick comes from it, keyed by
                // the detail object itself. A detail missing from a non-empty dictionary makes the
                // indexer throw KeyNotFoundException.
                if (_detailDic != null && _detailDic.Any())
                {
                    transferPickModel.TRANSFER_QTY = _detailDic[item];
                }
                //输入From属性 覆盖 原属性的值   默认原属性 转为 To属性
                #region 属性设定
                inv_transfer_detail curSubModel = item.MapData(new inv_transfer_detail());
                // First throws if no lot_attribute row was fetched for this detail's FROM_LOT.
                var lotAttModel = lotAtts.First(n => n.LOT == item.FROM_LOT);
                // The current lot value is kept only when both the TO_ and FROM_ inputs are empty;
                // otherwise the TO_ value wins. Example: TO empty, FROM empty, lot "A" gives "A";
                // TO "B" gives "B"; TO empty and FROM "C" gives an empty TO value.
                curSubModel.TO_LOT_ATTR01 = string.IsNullOrEmpty(item.TO_LOT_ATTR01) && string.IsNullOrEmpty(item.FROM_LOT_ATTR01) ? lotAttModel.LOT_ATTR01 : item.TO_LOT_ATTR01;
                curSubModel.TO_LOT_ATTR02 = string.IsNullOrEmpty(item.TO_LOT_ATTR02) && string.IsNullOrEmpty(item.FROM_LOT_ATTR02) ? lotAttModel.LOT_ATTR02 : item.TO_LOT_ATTR02;
                curSubModel.TO_LOT_ATTR03 = string.IsNullOrEmpty(item.TO_LOT_ATTR03) && string.IsNullOrEmpty(item.FROM_LOT_ATTR03) ? lotAttModel.LOT_ATTR03 : item.TO_LOT_ATTR03;
                curSubModel.TO_LOT_ATTR04 = string.IsNullOrEmpty(item.TO_LOT_ATTR04) && string.IsNullOrEmpty(item.FROM_LOT_ATTR04) ? lotAttModel.LOT_ATTR04 : item.TO_LOT_ATTR04;
                curSubModel.TO_LOT_ATTR05 = string.IsNullOrEmpty(item.TO_LOT_ATTR05) && string.IsNullOrEmpty(item.FROM_LOT_ATTR05) ? lotAttModel.LOT_ATTR05 : item.TO_LOT_ATTR05;
                curSubModel.TO_LOT_ATTR06 = string.IsNullOrEmpty(item.TO_LOT_ATTR06) && string.IsNullOrEmpty(item.FROM_LOT_ATTR06) ? lotAttModel.LOT_ATTR06 : item.TO_LOT_ATTR06;
                curSubModel.TO_LOT_ATTR07 = string.IsNullOrEmpty(item.TO_LOT_ATTR07) && string.IsNullOrEmpty(item.FROM_LOT_ATTR07) ? lotAttModel.LOT_ATTR07 : item.TO_LOT_ATTR07;
                curSubModel.TO_LOT_ATTR08 = string.IsNullOrEmpty(item.TO_LOT_ATTR08) && string.IsNullOrEmpty(item.FROM_LOT_ATTR08) ? lotAttModel.LOT_ATTR08 : item.TO_LOT_ATTR08;
                curSubModel.TO_LOT_ATTR09 = string.IsNullOrEmpty(item.TO_LOT_ATTR09) && string.IsNullOrEmpty(item.FROM_LOT_ATTR09) ? lotAttModel.LOT_ATTR09 : item.TO_LOT_ATTR09;
                curSubModel.TO_LOT_ATTR10 = string.IsNullOrEmpty(item.TO_LOT_ATTR10) && string.IsNullOrEmpty(item.FROM_LOT_ATTR10) ? lotAttModel.LOT_ATTR10 : item.TO_LOT_ATTR10;
                curSubModel.TO_LOT_ATTR11 = string.IsNullOrEmpty(item.TO_LOT_ATTR11) && string.IsNullOrEmpty(item.FROM_LOT_ATTR11) ? lotAttModel.LOT_ATTR11 : item.TO_LOT_ATTR11;
                curSubModel.TO_LOT_ATTR12 = string.IsNullOrEmpty(item.TO_LOT_ATTR12) && string.IsNullOrEmpty(item.FROM_LOT_ATTR12) ? lotAttModel.LOT_ATTR12 : item.TO_LOT_ATTR12;
                curSubModel.TO_LOT_ATTR13 = string.IsNullOrEmpty(item.TO_LOT_ATTR13) && string.IsNullOrEmpty(item.FROM_LOT_ATTR13) ? lotAttModel.LOT_ATTR13 : item.TO_LOT_ATTR13;
                curSubModel.TO_LOT_ATTR14 = string.IsNullOrEmpty(item.TO_LOT_ATTR14) && string.IsNullOrEmpty(item.FROM_LOT_ATTR14) ? lotAttModel.LOT_ATTR14 : item.TO_LOT_ATTR14;
                curSubModel.TO_LOT_ATTR15 = string.IsNullOrEmpty(item.TO_LOT_ATTR15) && string.IsNullOrEmpty(item.FROM_LOT_ATTR15) ? lotAttModel.LOT_ATTR15 : item.TO_LOT_ATTR15;
                curSubModel.TO_LOT_ATTR16 = string.IsNullOrEmpty(item.TO_LOT_ATTR16) && string.IsNullOrEmpty(item.FROM_LOT_ATTR16) ? lotAttModel.LOT_ATTR16 : item.TO_LOT_ATTR16;
                curSubModel.TO_LOT_ATTR17 = string.IsNullOrEmpty(item.TO_LOT_ATTR17) && string.IsNullOrEmpty(item.FROM_LOT_ATTR17) ? lotAttModel.LOT_ATTR17 : item.TO_LOT_ATTR17;
                curSubModel.TO_LOT_ATTR18 = string.IsNullOrEmpty(item.TO_LOT_ATTR18) && string.IsNullOrEmpty(item.FROM_LOT_ATTR18) ? lotAttModel.LOT_ATTR18 : item.TO_LOT_ATTR18;
                curSubModel.TO_LOT_ATTR19 = string.IsNullOrEmpty(item.TO_LOT_ATTR19) && string.IsNullOrEmpty(item.FROM_LOT_ATTR19) ? lotAttModel.LOT_ATTR19 : item.TO_LOT_ATTR19;
                curSubModel.TO_LOT_ATTR20 = string.IsNullOrEmpty(item.TO_LOT_ATTR20) && string.IsNullOrEmpty(item.FROM_LOT_ATTR20) ? lotAttModel.LOT_ATTR20 : item.TO_LOT_ATTR20;
                curSubModel.TO_LOT_ATTR21 = string.IsNullOrEmpty(item.TO_LOT_ATTR21) && string.IsNullOrEmpty(item.FROM_LOT_ATTR21) ? lotAttModel.LOT_ATTR21 : item.TO_LOT_ATTR21;
                curSubModel.TO_LOT_ATTR22 = string.IsNullOrEmpty(item.TO_LOT_ATTR22) && string.IsNullOrEmpty(item.FROM_LOT_ATTR22) ? lotAttModel.LOT_ATTR22 : item.TO_LOT_ATTR22;
                curSubModel.TO_LOT_ATTR23 = string.IsNullOrEmpty(item.TO_LOT_ATTR23) && string.IsNullOrEmpty(item.FROM_LOT_ATTR23) ? lotAttModel.LOT_ATTR23 : item.TO_LOT_ATTR23;
                curSubModel.TO_LOT_ATTR24 = string.IsNullOrEmpty(item.TO_LOT_ATTR24) && string.IsNullOrEmpty(item.FROM_LOT_ATTR24) ? lotAttModel.LOT_ATTR24 : item.TO_LOT_ATTR24;
                curSubModel.TO_LOT_ATTR25 = string.IsNullOrEmpty(item.TO_LOT_ATTR25) && string.IsNullOrEmpty(item.FROM_LOT_ATTR25) ? lotAttModel.LOT_ATTR25 : item.TO_LOT_ATTR25;
                // Attributes 26 to 30 are tested only against null, not against empty string,
                // before falling back to the lot's value.
                curSubModel.TO_LOT_ATTR26 = item.TO_LOT_ATTR26 == null && item.FROM_LOT_ATTR26 == null ? lotAttModel.LOT_ATTR26 : item.TO_LOT_ATTR26;
                curSubModel.TO_LOT_ATTR27 = item.TO_LOT_ATTR27 == null && item.FROM_LOT_ATTR27 == null ? lotAttModel.LOT_ATTR27 : item.TO_LOT_ATTR27;
                curSubModel.TO_LOT_ATTR28 = item.TO_LOT_ATTR28 == null && item.FROM_LOT_ATTR28 == null ? lotAttModel.LOT_ATTR28 : item.TO_LOT_ATTR28;
                curSubModel.TO_LOT_ATTR29 = item.TO_LOT_ATTR29 == null && item.FROM_LOT_ATTR29 == null ? lotAttModel.LOT_ATTR29 : item.TO_LOT_ATTR29;
                curSubModel.TO_LOT_ATTR30 = item.TO_LOT_ATTR30 == null && item.FROM_LOT_ATTR30 == null ? lotAttModel.LOT_ATTR30 : item.TO_LOT_ATTR30;

                curSubModel.TO_FACTORY_CODE = string.IsNullOrEmpty(item.TO_FACTORY_CODE) && string.IsNullOrEmpty(item.FROM_FACTORY_CODE) ? lotAttModel.FACTORY_CODE : item.TO_FACTORY_CODE;
                curSubModel.TO_STORAGE_LOCATION = string.IsNullOrEmpty(item.TO_STORAGE_LOCATION) && string.IsNullOrEmpty(item.FROM_STORAGE_LOCATION) ? lotAttModel.STORAGE_LOCATION : item.TO_STORAGE_LOCATION;
                curSubModel.TO_EXTERNAL_LOT = string.IsNullOrEmpty(item.TO_EXTERNAL_LOT) && string.IsNullOrEmpty(item.FROM_EXTERNAL_LOT) ? lotAttModel.EXTERNAL_LOT : item.TO_EXTERNAL_LOT;
                curSubModel.TO_SKU_PROPERTY = string.IsNullOrEmpty(item.TO_SKU_PROPERTY) && string.IsNullOrEmpty(item.FROM_SKU_PROPERTY) ? lotAttModel.SKU_PROPERTY : item.TO_SKU_PROPERTY;
                // For dates, null and DateTime.MinValue both count as unset. If both TO and FROM
                // are unset, the lot's date is used; otherwise the TO date is used, which is still
                // unset when only FROM was given.
                curSubModel.TO_PRODUCE_DATE = item.TO_PRODUCE_DATE == null || item.TO_PRODUCE_DATE == DateTime.MinValue ? (item.FROM_PRODUCE_DATE == null || item.FROM_PRODUCE_DATE==DateTime.MinValue ? lotAttModel.PRODUCE_DATE : item.TO_PRODUCE_DATE) : item.TO_PRODUCE_DATE;
                curSubModel.TO_EXPIRE_DATE = item.TO_EXPIRE_DATE == null || item.TO_EXPIRE_DATE == DateTime.MinValue ? (item.FROM_EXPIRE_DATE == null || item.FROM_EXPIRE_DATE == DateTime.MinValue ? lotAttModel.EXPIRE_DATE : item.TO_EXPIRE_DATE) : item.TO_EXPIRE_DATE;
                curSubModel.TO_RECEIPT_DATE = item.TO_RECEIPT_DATE == null || item.TO_RECEIPT_DATE == DateTime.MinValue ? (item.FROM_RECEIPT_DATE == null || item.FROM_RECEIPT_DATE == DateTime.MinValue ? lotAttModel.RECEIPT_DATE : item.TO_RECEIPT_DATE) : item.TO_RECEIPT_DATE;
                // This fallback checks the detail's PACK_ID rather than a FROM_ field before
                // taking the lot's PACK_ID.
                curSubModel.TO_PACK_ID = string.IsNullOrEmpty(item.TO_PACK_ID) && string.IsNullOrEmpty(item.PACK_ID) ? lotAttModel.PACK_ID : item.TO_PACK_ID;

                curSubModel.OWNER_ID = item.OWNER_ID;
                curSubModel.SKU_OWNER_ID = item.SKU_OWNER_ID;
                curSubModel.SKU_ID = item.SKU_ID;

                lot_attribute att = null;
                // The using declaration disposes the child container at the end of each loop pass,
                // so every detail gets its own scope.
                using var scope = UnityTool.GetCreateChildContainer(_wh);
                var container = scope.WorkContext as IWmsWorkContext;
                try
                {
                    // The TR transaction type and "TO_" prefix make the lookup use the destination
                    // attributes just filled in on curSubModel. The returned lot_attribute
                    // supplies the target lot and key lot.
                    att = curSubModel.GetCheckLotAndKeyLot(TransType.TR, "TO_", _wh, container);
                }
                catch (Exception)
                {
                    //重置UOW.
                    container.Resolve<UnitOfWork<scmwmsContext>>().Reset();
                    throw;
                }
                #endregion

                // Both ExecuteSpInventory calls receive transferSqlString, which is split on ';'
                // and run after the loop. The allocate call runs before TO_LOT and TO_KEY_LOT are
                // assigned; the confirm call runs after.
                invTransRecord.ExecuteSpInventory(_unitofWork, transferPickModel, "inv_transfer_pick_detail", "N",
                    InvOperationType.TransferAllocate, transferPickModel.TRANSFER_QTY.GetDecValue(), null, false, transferSqlString);

                // When GetCheckLotAndKeyLot throws, the catch resets the child unit of work and
                // rethrows, so att is set whenever this point is reached.
                transferPickModel.TO_KEY_LOT = att.KEY_LOT;
                transferPickModel.TO_LOT = att.LOT;

                SP_INVENTORY_EXECUTE spInventoryData = new SP_INVENTORY_EXECUTE();
                var inv_lot_User = lots.FirstOrDefault(f => f.LOT == transferPickModel.LOT);
                if (inv_lot_User != null)
                {
                    spInventoryData.P_VOLUME = inv_lot_User.VOLUME;
                    spInventoryData.P_GROSS_WGT = inv_lot_User.GROSS_WGT;
                    spInventoryData.P_NET_WGT = inv_lot_User.NET_WGT;
                    spInventoryData.P_UNIT_PRICE = inv_lot_User.UNIT_PRICE;
                }

                //扣减          
                invTransRecord.ExecuteSpInventory(_unitofWork, transferPickModel, "inv_transfer_pick_detail", "Y",
                    InvOperationType.TransferConfirm, transferPickModel.TRANSFER_QTY.GetDecValue(), null, false, transferSqlString);

                // Inventory transaction rows are appended to the invTrans list and saved in bulk
                // after the loop.
                invTransRecord.SaveTransferInvTrans(_unity, _unitofWork, transferPickModel, att, 0, invTrans);

                // This check runs after the SQL has been queued and transactions recorded;
                // throwing here abandons everything gathered so far, since nothing has been
                // committed yet.
                if (string.IsNullOrEmpty(transferPickModel.TO_KEY_LOT) || string.IsNullOrEmpty(transferPickModel.TO_LOT))
                {
                    throw new BusinessException(C.R("Inv_000106"));//106=KeyLot不能为空！
                }
                // The destination location is validated for an internal-transfer pick task, using
                // the quantity, LPN, case, SKU, owner, key lot and order of this pick row.
                _locationService.LocValidateCheck(transferPickModel.TO_LOC, LocStrategyOperationType.TransferPickTask, LocStrategyBusinessType.WareHouseInternalTransfer, new LocStrategyData
                {
                    Qty = transferPickModel.TRANSFER_QTY,
                    LpnId = transferPickModel.TO_LPN_ID,
                    CaseId = transferPickModel.TO_CASE_ID,
                    SkuId = transferPickModel.SKU_ID,
                    OwnerId = transferPickModel.OWNER_ID,
                    Loc = transferPickModel.TO_LOC,
                    KeyLot = transferPickModel.TO_KEY_LOT,
                    OrderId = transferPickModel.TRANSFER_ID
                });
                transferPickModel.AutoFillModelData(_unity);
                pickDetails.Add(transferPickModel);
                // Confirmed quantity accumulates across calls, and the detail becomes Confirmed
                // only when it exactly equals TRANSFER_QTY. Example: TRANSFER_QTY 10, previously
                // confirmed 4, this pick 6 gives 10 and Confirmed; a pick of 3 gives 7 and
                // PartConfirmed.
                item.TRANSFER_CONFIRM_QTY = item.TRANSFER_CONFIRM_QTY + transferPickModel.TRANSFER_QTY;
                transferPickModel.TRANSFER_STATUS_SC = InvTransferStatus.Confirmed;
                item.TRANSFER_STATUS_SC = InvTransferStatus.PartConfirmed;
                if (item.TRANSFER_CONFIRM_QTY.Equals(item.TRANSFER_QTY))
                {
                    item.TRANSFER_STATUS_SC = InvTransferStatus.Confirmed;
                }
                _repo.Update(item);
            }

            //保存上架单据
            if (pickDetails.Any())
            {
                _unitofWork.DataContext.inv_transfer_pick_detail.AddRange(pickDetails);
            }
            // The created pick rows stay available to other members of the partial class through
            // _pickDetails.
            _pickDetails = pickDetails;


            //保存库存事务
            if (invTrans.Any())
            {
                _unitofWork.DataContext.inv_trans.AddRange(invTrans);
            }
            //使用命令，执行库存增减
            if (transferSqlString.Length > 0)
            {
                List<string> pageSql = new List<string>();
                // RemoveEmptyEntries drops the empty piece left by a trailing ';' and any doubled
                // separators, so only real statements are counted and batched.
                List<string> sqlStrs = transferSqlString.ToString().Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
                // Above 500 statements, they are grouped into batches of at most 500, and each
                // statement goes through SpecStrMethod. Example: 1200 statements give batches of
                // 500, 500 and 200, and the loop stops on the short batch. Exactly 1000 gives two
                // full batches, then an empty third slice ends the loop.
                if (sqlStrs.Count > 500)
                {
                    int i = 0;
                    while (true)
                    {
                        var subSqlStrs = sqlStrs.Skip(i * 500).Take(500).ToList();
                        if (subSqlStrs.Count == 0)
                        {
                            break;
                        }
                        string subSqlStr = string.Join(";", subSqlStrs.Select(s => CommonMethod.SpecStrMethod(s)).ToArray());
                        pageSql.Add(subSqlStr);

                        if (subSqlStrs.Count < 500)
                        {
                            break;
                        }

                        i++;
                    }
                }
                else
                {
                    // With 500 statements or fewer, the whole string is passed through
                    // SpecStrMethod once, without being split.
                    string subSqlStr = CommonMethod.SpecStrMethod(transferSqlString.ToString());
                    pageSql.Add(subSqlStr);
                }

                // On Oracle each statement in a batch is executed on its own; other providers
                // receive each batch as one multi-statement command.
                if (_unitofWork.DataContext.Database.IsOracle())
                {
                    foreach (string itemSql in pageSql)
                    {
                        foreach (string itemSql1 in itemSql.Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(itemSql1);
                        }
                    }
                }
                else
                {
                    pageSql.ForEach(f =>
                    {
                        _unitofWork.DataContext.Database.ExecuteSqlRaw(f);
                    });
                }
            }

            // This commit saves the pick rows, transactions and detail updates before the order
            // status changes.
            _unitofWork.Commit(true);
            // Each detail counts as Allocated when allocated plus confirmed quantity reaches
            // TRANSFER_QTY, otherwise PartAllocated. Min then passes the lowest enum value among
            // those statuses.
            UpdateOrderStatus(InvTransferStatus.Allocated, false, true, Details
                .Select(s => s.TRANSFER_ALLOCATED_QTY + s.TRANSFER_CONFIRM_QTY >= s.TRANSFER_QTY ? InvTransferStatus.Allocated : InvTransferStatus.PartAllocated).Distinct().Min());
            // The allocated-status update is committed on its own before the order is moved to
            // Confirmed.
            _unitofWork.Commit(true);

            UpdateOrderStatus(InvTransferStatus.Confirmed, false, true);

            // The reviewer and confirmer are both the logged-in user. The two dates come from
            // separate DateTime.Now calls, so they can differ slightly.
            _order.REVIEWED_BY = loginUser.UserID;
            _order.REVIEWED_DATE = DateTime.Now;
            _order.TRANSFER_CONFIRM_BY = loginUser.UserID;
            _order.TRANSFER_CONFIRM_DATE = DateTime.Now;
            // The total is summed over every detail's confirmed quantity, including amounts
            // confirmed in earlier calls.
            _order.TOTAL_CONFIRM_QTY = Details.Sum(s => s.TRANSFER_CONFIRM_QTY);
            _repo.Update(_order);

            // The log entry records the move from allocated to confirmed for this order's
            // TRANSFER_ID, and the last commit saves it together with the order fields.
            _operationLogProcessor.UdfLog(new UdfOperationInfo
            {
                BussnessId = _order.TRANSFER_ID,
                OperationModule = OperationModule.TRANSFER,
                OperationLog = "#分配#-->#确认#"
            });

            _unitofWork.Commit(true);
        }



    }
}
