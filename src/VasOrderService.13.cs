/*
 * Reverses and performs finish confirmations for value-added processing orders, moving quantities
 * between the pick and finish stages and posting the matching inventory changes. The cancel path
 * runs on repositories taken from the passed context: it checks the order and the stock still
 * available at the finished place, returns the quantity to the pick line, writes a reversing
 * finish record with source and target swapped, adjusts inventory, deletes the original record and
 * updates the order detail through database-specific SQL. The confirm path needs Init first,
 * because the checks and the order totals read the order it loads. It then spreads the received
 * quantity over the picked lines one after another and rolls the result up to the order.
 * SetOptions supplies LOT_ATTR14 for virtual assembly and disassembly orders, and finished details
 * can be passed on to OMS afterwards.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.VAS;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        #region 取消配货

        /// <summary>
        /// 取消加工完成确认
        /// </summary>
        public vas_finish_detail ExecuteCancelFinishConfirm(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitOfWork, vas_finish_detail item, string userID)
        {
            // Every repository and helper is resolved from the passed context and unit of work,
            // not from the instance fields that the confirm path uses.
            var vasOrderRepo = unity.Resolve<CrudRepository<vas_order>>();
            var vasOrderDetailRepo = unity.Resolve<CrudRepository<vas_order_detail>>();
            var vasPickRepo = unity.Resolve<CrudRepository<vas_pick_detail>>();
            var vasFinishepo = unity.Resolve<CrudRepository<vas_finish_detail>>();
            var invRepo = unity.Resolve<CrudRepository<vinventory>>();
            var lotattRepo = unity.Resolve<CrudRepository<lot_attribute>>();
            var commonMethod = unity.Resolve<InvCommonMethod>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            //按完成确认id获取到
            var vasFinish = vasFinishepo.GetByID(item.VAS_FINISH_GUID);
            //拿到此次的增值单号, 取出增值单的加工数量
            var VasOrder = vasOrderRepo.GetByID(vasFinish.VAS_ORDER_ID);
            // A missing or closed order stops the cancel before any write.
            if (VasOrder == null) throw new BusinessException(C.R("BillingContractService_Check12"));
            if (VasOrder.VAS_STATUS_SC.Equals(VasStatus.Closed)) throw new BusinessException(C.R("BillingContractService_Check13"));
            //1, 根据增值完成表的货主,商品,批次, 库位, lpn, case找到一条库存记录
            //2, 检查库存的在库数量是否包含了取消的数量
            var vinv = new vinventory { OWNER_ID = vasFinish.OWNER_ID, SKU_ID = vasFinish.SKU_ID, LOT = vasFinish.TO_LOT, LOC = vasFinish.TO_LOC };
            // LPN and case narrow the filter only when CheckIsNull reports them present; otherwise
            // rows on any LPN or case match.
            if (!CommonMethod.CheckIsNull(vasFinish.TO_LPN_ID))
                vinv.LPN_ID = vasFinish.TO_LPN_ID;
            if (!CommonMethod.CheckIsNull(vasFinish.TO_CASE_ID))
                vinv.CASE_ID = vasFinish.TO_CASE_ID;

            //增加查询在库数量>0
            SearchParameters dynamicQuery = commonMethod.GetSearchParaByModel(vinv);
            // Rows with no available quantity are left out, so an existing row with zero available
            // still leads to the "nothing found" error.
            dynamicQuery.QueryModel.Items.Add(new ConditionItem { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
            var invs = invRepo.GetByPage(dynamicQuery).ToList(); ;

            if (invs == null || invs.Count == 0)
            {
                throw new BusinessException(C.R("BillingContractService_Check14"));
            }
            // The whole processed quantity must still be available. For example, with a finish of
            // 10 and matching rows holding 4 and 5 available, the sum is 9, so the cancel is
            // rejected.
            if (vasFinish.VASED_QTY > invs.Sum(s => s.AVAILABLE_QTY))
            {
                throw new BusinessException(C.R("BillingContractService_Check15"));
            }
            //1, 根据增值完成表的加工数量, 更新增值配货表的加工数量和配货数量
            var pick = vasPickRepo.GetByID(vasFinish.VAS_PICK_GUID);
            // Moves the quantity from processed back to picked. For example, picked 0 and
            // processed 10, cancelling 10, gives picked 10 and processed 0. The status is set to
            // Picked even if part of the line stays processed.
            pick.PICKED_QTY = pick.PICKED_QTY + vasFinish.VASED_QTY;
            pick.VASED_QTY = pick.VASED_QTY - vasFinish.VASED_QTY;
            pick.VAS_STATUS_SC = VasStatus.Picked;
            vasPickRepo.Update(pick);

            //2, 根据增值完成表的货主,商品,批次, 库位, lpn, case找到一条库存记录和上架记录
            //3, 插入一条库存异动和上架异动, 取值为增值完成表的货主,商品,批次, 库位, lpn, case, 加工数量
            //4, 更新库存的可用数据=可用数量-加工数量
            //5, 将库存上架表里多余的库位维护记录或者是删除没有上架数量的记录OPRP PROP
            //6, 删除增值完成表对应的记录
            var vasFinishDetail = CommonMethod.MapData<vas_finish_detail, vas_finish_detail>(item, new vas_finish_detail());
            // The reversing record is copied from the item and gets a new GUID. Its source and
            // target fields are swapped from the original, so it describes goods going from the
            // finished place back to the pick place.
            vasFinishDetail.VAS_FINISH_GUID = Guid.NewGuid().ToString("N");
            vasFinishDetail.PT_STATUS_SC = PutawayStatus.New;
            vasFinishDetail.VASED_QTY = vasFinish.VASED_QTY;
            vasFinishDetail.LOC = vasFinish.TO_LOC;
            vasFinishDetail.CASE_ID = vasFinish.TO_CASE_ID;
            vasFinishDetail.LPN_ID = vasFinish.TO_LPN_ID;
            vasFinishDetail.LOT = vasFinish.TO_LOT;
            vasFinishDetail.KEY_LOT = vasFinish.TO_KEY_LOT;
            vasFinishDetail.TO_LOC = vasFinish.LOC;
            vasFinishDetail.TO_LPN_ID = vasFinish.LPN_ID;
            vasFinishDetail.TO_CASE_ID = vasFinish.CASE_ID;
            vasFinishDetail.TO_LOT = vasFinish.LOT;
            vasFinishDetail.TO_KEY_LOT = vasFinish.KEY_LOT;
            // The original source LOT is looked up, and it is the reversing record's TO_LOT.
            var lot = lotattRepo.GetByID(vasFinish.LOT);
            invTransRecord.SaveVasFinishConfirmInvTrans(unity, _unitOfWork,
                vasFinishDetail, lot, 0);
            //增加库存TO_LOC
            invTransRecord.ExecuteSpInventory(_unitOfWork, vasFinishDetail, "vas_finish_detail",
                "Y", InvOperationType.Shipping,
                CommonMethod.GetDecReduce(0, vasFinishDetail.VASED_QTY), null, true);
            //减少库存LOC
            var invAdjDetail = new inv_adj_detail
            {
                UPDATED_BY = vasFinish.UPDATED_BY,
                WH_ID = vasFinish.WH_ID,
                OWNER_ID = vasFinish.OWNER_ID,
                SKU_OWNER_ID = vasFinish.SKU_OWNER_ID,
                SKU_ID = vasFinish.SKU_ID,
                LOT = vasFinish.TO_LOT,
                KEY_LOT = vasFinish.TO_KEY_LOT,
                LOC = vasFinish.TO_LOC,
                LPN_ID = vasFinish.TO_LPN_ID,
                CASE_ID = vasFinish.TO_CASE_ID,
            };
            invTransRecord.ExecuteSpInventory(_unitOfWork, invAdjDetail, "inv_adj_detail",
                "Y", InvOperationType.Adj,
                CommonMethod.GetDecReduce(0, vasFinishDetail.VASED_QTY));

            // The original finish record is deleted by the item's GUID only after the inventory
            // postings have been issued.
            vasFinishepo.Delete(item.VAS_FINISH_GUID);
            var VasOrderDet = vasOrderDetailRepo.GetByID(item.VAS_ORDER_ID, item.LINE_ID);
            //5, 更新增值单细单:加工数量=加工数量-本次取消的数量, 配货数量 = 配货数量+本次取消的数量
            VasOrderDet.VASED_QTY = VasOrderDet.VASED_QTY - vasFinish.VASED_QTY;
            VasOrderDet.VAS_PICKED_QTY = VasOrderDet.VAS_PICKED_QTY + vasFinish.VASED_QTY;
            VasOrderDet.VAS_STATUS_SC = GetVasOrderDetailStatus(item.VAS_ORDER_ID, item.LINE_ID.ToString(), unity, VasOrderDet);
            //7, 更新order_detail里的vaised_qty=vasied_qty-vasfinish_detail.vased_qty
            var _user = unity.Resolve<WHConfigQueryDTO>();
            // The SQL implementation is picked by the warehouse database type, upper-cased as the
            // resolve key.
            var _outboundSql = unity.Resolve<IOutboundSql>(_user.WH_DATABASE_TYPE.ToUpper());
            var result = _outboundSql.VasCancelFinishConfirmUpdateVasOrderDetail(VasOrderDet, vasFinish.VASED_QTY ?? 0);

            // Any result other than exactly one affected row counts as failure. The exception
            // comes after the earlier writes were issued, so undoing them is left to the
            // surrounding unit of work.
            if (result != 1)
            {
                throw new BusinessException(C.R("VAS_000356"));
            }

            // Returns the reversing record, not the deleted original.
            return vasFinishDetail;
        }

        #endregion

        #region 完成确认

        private void UpdateOrderInfo()
        {
            // Recomputes the order's processed total from every detail line, with null quantities
            // adding nothing, and stamps the local time as the processing date.
            _vasOrder.TOTAL_VASED_QTY = Details.Sum(p => p.VASED_QTY).GetValueOrDefault();
            _vasOrder.VAS_DATE = DateTime.Now;
        }

        private void CheckLotTemplateDetail(vas_pick_detail pick)
        {
            var details = GetLotTemplateDetail(pick);

            // A pick whose owner and SKU have no lot template stops the whole confirmation, and
            // the error names both of them.
            if (details == null || details.Count <= 0)
            {
                throw new BusinessException(string.Format(C.R("VAS_000353"), pick.OWNER_ID, pick.SKU_ID));
            }
        }

        private List<LotTemplateDetailQueryDTO> GetLotTemplateDetail(vas_pick_detail pick)
        {
            // The SKU owner wins when it is non-empty. For example, OWNER_ID A with SKU_OWNER_ID B
            // uses B's template.
            var ownerId = string.IsNullOrEmpty(pick.SKU_OWNER_ID) ? pick.OWNER_ID : pick.SKU_OWNER_ID;

            return GetLotTemplateDetail(ownerId, pick.SKU_ID, _unity);
        }

        private string GetLoc(VasOrderReceivedReqeustDTO received)
        {
            // The received location overrides the order's putaway location only when it is
            // non-empty.
            if (string.IsNullOrEmpty(received.LOC))
            {
                return _vasOrder.VAS_PUTAWAY_LOC;
            }
            return received.LOC;
        }

        /// <summary>
        /// 完工确认 of received.VASED_QTY of the SKU received.SKU_ID on the order vasOrderId, a picked
        /// order (or one partly processed or put away) with its service types: the quantity is
        /// finished on the order's picked lines of that SKU (of the received lot, when LotInfo is
        /// given) in turn, each up to its picked quantity (FinishConfirm per line, for a SKU with a
        /// lot template), and the order's processed total, date and status follow. Fails when these
        /// lines have less picked than received. The changes are saved; the caller commits its
        /// transaction.
        /// </summary>
        public List<vas_finish_detail> FinishConfirm(string vasOrderId, VasOrderReceivedReqeustDTO received)
        {
            // Init must come first: CheckExist, the status check and the class-type check all read
            // the order it loads.
            Init(vasOrderId);
            CheckExist();
            // The order may be in any of these four states, but the lines themselves must be
            // Picked, PartVas or PartPicked, with a picked quantity above zero.
            CheckOrderStatus(VasStatus.Picked, VasStatus.PartVas, VasStatus.PartPutaway, VasStatus.PartPicked);
            CheckVasClassType();
            int[] pickStatus = new int[] { VasStatus.Picked, VasStatus.PartVas, VasStatus.PartPicked };
            var picks = _repo.GetByQuery<vas_pick_detail>(q => q.VAS_ORDER_ID == vasOrderId && q.SKU_ID == received.SKU_ID && pickStatus.Contains(q.VAS_STATUS_SC) && q.PICKED_QTY > 0);
            // LotInfo is mapped onto a pick and turned into a predicate, which is applied in
            // memory to the lines already loaded. If the mapping yields no expression, the lines
            // are not narrowed.
            if (received.LotInfo != null)
            {
                var exp = new DefaultLambdaExpression<vas_pick_detail>();
                exp.Build(WmsAutoMapper.Mapper.Map<LotAttributeDTO, vas_pick_detail>(received.LotInfo));
                if (exp.HasExpression())
                {
                    picks = picks.Where(exp.GetExpression().Compile()).ToList();
                }
            }
            // A null received quantity becomes 0. Then the loop stops at once, yet the order
            // total, date and status are still updated.
            decimal rest = received.VASED_QTY.GetValueOrDefault();
            CheckReceiveds(picks, rest);
            var finishDetails = new List<vas_finish_detail>();
            // Lines are used in query order. For example, picked lines of 6 and 8 with 10 received
            // take 6, then 4, leaving 4 picked on the second line. Lines after the quantity runs
            // out are never touched or template-checked.
            foreach (var pick in picks)
            {
                if (rest <= decimal.Zero)
                {
                    break;
                }
                CheckLotTemplateDetail(pick);
                var qty = Math.Min(pick.PICKED_QTY.GetValueOrDefault(), rest);
                rest -= qty;
                finishDetails.Add(FinishConfirm(pick, qty, received));
            }
            UpdateOrderInfo();
            UpdateOrderStatus(VasStatus.Vas);
            _unitOfWork.Commit();
            return finishDetails;
        }

        private vas_finish_detail FinishConfirm(vas_pick_detail pick, decimal vasedQty, VasOrderReceivedReqeustDTO received)
        {
            // The finish record is inserted first, then its inventory transaction and a stock
            // increase of the positive quantity at its target are posted.
            var vasFinishDetail = CreateVasDetail(pick, vasedQty, received);

            var lot = _repo.GetByID<lot_attribute>(vasFinishDetail.TO_LOT);
            _invTransRecord.SaveVasFinishConfirmInvTrans(_unity, _unitOfWork, vasFinishDetail, lot, 0);
            //增加库存TO_LOC
            _invTransRecord.ExecuteSpInventory(_unitOfWork, vasFinishDetail, "vas_finish_detail", "Y", SCM.WMS7.DTO.Enum.InvOperationType.TransferPickConfirm, vasedQty);

            pick.PICKED_QTY -= vasedQty;
            pick.VASED_QTY += vasedQty;
            // The line stays PartVas while any picked quantity remains. For example, 8 picked
            // minus 4 finished leaves 4, so PartVas.
            pick.VAS_STATUS_SC = (pick.PICKED_QTY > 0 ? VasStatus.PartVas : VasStatus.Vas);
            _repo.Update(pick);

            var detail = _repo.GetByID<vas_order_detail>(pick.VAS_ORDER_ID, pick.LINE_ID);

            detail.VAS_PICKED_QTY -= vasedQty;
            detail.VASED_QTY += vasedQty;
            // The detail becomes Vas only when the processed quantity equals VAS_QTY exactly;
            // anything else, including more, is PartVas.
            detail.VAS_STATUS_SC = (detail.VASED_QTY == detail.VAS_QTY ? VasStatus.Vas : VasStatus.PartVas);
            _repo.Update(detail);

            return vasFinishDetail;
        }

        public void SetOptions(VasOrderOptions options)
        {
            // Null options leave LOT_ATTR14 null when a virtual assembly or disassembly record is
            // built.
            _options = options;
        }

        private vas_finish_detail CreateVasDetail(vas_pick_detail pick, decimal vasedQty, VasOrderReceivedReqeustDTO received)
        {
            //1, 从增值配货里取
            var vasFinishDetail = CommonMethod.MapData<vas_pick_detail, vas_finish_detail>(pick, new vas_finish_detail());
            vasFinishDetail.VAS_FINISH_GUID = Guid.NewGuid().ToString("N");
            vasFinishDetail.PT_STATUS_SC = PutawayStatus.New;
            vasFinishDetail.VASED_QTY = vasedQty;
            vasFinishDetail.LOC = pick.TO_LOC;
            vasFinishDetail.CASE_ID = pick.TO_CASE_ID;
            vasFinishDetail.LPN_ID = pick.TO_LPN_ID;
            vasFinishDetail.TO_LOC = GetLoc(received);
            vasFinishDetail.TO_LPN_ID = !string.IsNullOrEmpty(received.LPN_ID) ? received.LPN_ID : pick.TO_LPN_ID;
            vasFinishDetail.TO_CASE_ID = !string.IsNullOrEmpty(received.CASE_ID) ? received.CASE_ID : pick.TO_CASE_ID;

            // Only template rows whose LOT_ATTR_TYPE is 40 or 50 are used. They name the
            // lot-attribute properties that the order's class types may override.
            var lotConfigs = GetLotTemplateDetail(pick).Where(p => p.LOT_ATTR_TYPE.IsIn(new string[] { "40", "50" })).ToList();
 
            var groups = _repo.GetByQuery<vas_class_type>(p => p.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID);

            // For each property named by such a row's LOT_ATTR_FIELD, the first class type whose
            // GROUP_ID equals the row's LOT_ATTR_VALUE supplies TO_LOT_ATTRIBUTE. Without a match,
            // the copied value stays.
            foreach (var prop in typeof(vas_finish_detail).GetProperties())
            {
                var lotTemp = lotConfigs.FirstOrDefault(f => f.LOT_ATTR_FIELD == prop.Name);
                if (lotTemp != null)
                {
                    var lot = groups.FirstOrDefault(p => p.GROUP_ID == lotTemp.LOT_ATTR_VALUE);
                    if (lot != null)
                    {
                        prop.SetValue(vasFinishDetail, lot.TO_LOT_ATTRIBUTE);
                    }
                }
            }

            // VAS_CLASS_TYPE is treated as a comma-separated list. Disassembly is tested first, so
            // an order listing both types takes this branch.
            if (!string.IsNullOrEmpty(VituralDisassemblyVasType) && VituralDisassemblyVasType.IsIn(_vasOrder.VAS_CLASS_TYPE.Split(',')))
            {
                vasFinishDetail.LOT_ATTR01 = null;

                vasFinishDetail.LOT_ATTR14 = _options?.LotAttr14;
            }
            else if (!string.IsNullOrEmpty(VituralAssemblyVasType) && VituralAssemblyVasType.IsIn(_vasOrder.VAS_CLASS_TYPE.Split(',')))
            {
                vasFinishDetail.LOT_ATTR01 = _vasOrder.VAS_UDF2;
                vasFinishDetail.LOT_ATTR14 = _options?.LotAttr14;
            }

            // Called only after all attribute overrides, so it receives the final attribute values
            // when it sets TO_LOT and TO_KEY_LOT.
            lot_attribute find = CommonMethod.GetCheckLotAndKeyLot(vasFinishDetail, TransType.VAS);
            vasFinishDetail.TO_LOT = find.LOT;
            vasFinishDetail.TO_KEY_LOT = find.KEY_LOT;

            CommonMethod.ConvertNULL(vasFinishDetail);

            AutoFillModelData(vasFinishDetail);

            // The record is inserted here, before the caller posts inventory against it.
            _repo.Insert(vasFinishDetail);

            return vasFinishDetail;
        }

        #endregion

        #region 自定义明细行为接口

        public void Init(string vasOrderId)
        {
            // Loads the order by id, and the result may be null until CheckExist rejects it. Reset
            // then drops the cached details, plan and putaway lists so they do not carry over from
            // an earlier order.
            _vasOrder = _repo.Get<vas_order>(n => n.VAS_ORDER_ID == vasOrderId);

            vasOrderRelatedData.Register(vasOrderId);

            Reset();

        }

        /// <summary>
        /// 每次执行命令之前必须调用的函数
        /// </summary>
        private void Reset()
        {
            _details = null;
            _manufacturePlan = null;
            _putawayDetails = null;
        }

        /// <summary>
        /// 因为命令被执行之后,我们可以假设单据的状态已经发生改变,例如:
        /// 当收货确认命令执行后
        /// </summary>
        private void CheckOrderStatus(params int[] status)
        {
            // A closed order is rejected before the status list is checked, and the message begins
            // with the order id.
            if (_vasOrder.VAS_STATUS_SC.Equals(CommonStatus.Closed))
                throw new BusinessException(string.Format("{0}," + C.R("VAS_000266"), _vasOrder.VAS_ORDER_ID));

            // An empty status list skips this check. Otherwise the error lists the display names
            // of the allowed statuses.
            if (status.Length > 0 && !status.Contains(_vasOrder.VAS_STATUS_SC))
            {
                SysCodeSetting sys = new SysCodeSetting(SysCodeSetting.VAS_STATUS);
                throw new BusinessException(string.Format(C.R("VAS_000013"), string.Join(",", status.Select(n => sys.GetDetailName(n.ToString())))));
            }
        }

        private void CheckReceiveds(List<vas_pick_detail> picks, decimal vasedQty)
        {
            // No matching picked lines is an error of its own, separate from a shortfall.
            if (picks.Count == 0)
            {
                throw new BusinessException(C.R("VAS_000360"));
            }

            decimal pickQty = picks.Sum(n => n.PICKED_QTY).GetValueOrDefault();

            // For example, asking to finish 12 against 10 picked fails, and the message shows both
            // numbers.
            if (vasedQty > pickQty)
            {
                throw new BusinessException(string.Format(C.R("VAS_000361"), vasedQty, pickQty));
            }
        }

        private void CheckVasClassType()
        {
            // At least one class-type row must exist for the order. CreateVasDetail later draws
            // its lot-attribute overrides from these rows.
            var classTypeCount = _repo.GetByQuery<vas_class_type>(p => p.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID).Count;

            if (classTypeCount <= 0)
            {
                throw new BusinessException(C.R("VAS_000329"));
            }
        }
        #endregion

        #region OMS 加工结果

        /// <summary>
        /// 发送其他加工完成的消息
        /// </summary>
        public void SendFinishDetailMessageToOms(List<vas_finish_detail> finishDetailList)
        {
            // An empty or null list, or an order that did not come from OMS, sends nothing.
            if (finishDetailList == null || !finishDetailList.Any())
            {
                return;
            }

            if (!IsFromOms())
            {
                return;
            }
            
            // WriteOmsMessage runs inside ScopedTask.Run on the list captured by the lambda.
            ScopedTask.Run(taskUnity =>
            {
                WriteOmsMessage(finishDetailList);
            });
        }
        #endregion
    }
}
