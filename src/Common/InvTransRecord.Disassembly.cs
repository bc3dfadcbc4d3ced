/*
 * Builds inventory transaction (inv_trans) rows for disassembly work, then either stages them in a
 * unit of work or inserts them and notifies subscribers. The Generate methods turn a disassembly
 * pick line into a pair of MV rows: a MoveSub at one end and a MoveAdd at the other. The matching
 * Save methods add that pair to the unit of work's DataContext without calling Notify.
 * SaveDisassemblyTrans and InsertDisassemblyAddInvTrans each build a single DA row, insert it
 * through a repository and then pass it to Notify. Notify and NotifyAll hand rows to every
 * resolved ISubscriber.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Subscriber;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using System.Data.Common;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Transactions;
using Dapper;

namespace SCM.WMS7.Service.Common
{
    public partial class InvTransRecord
    {
        /// <summary>
        /// 生成拆装拣货移库交易
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="unitofWork"></param>
        /// <param name="pick"></param>
        /// <param name="pickqty"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public List<inv_trans> GenerateDisassemblyInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork, disassembly_pick_detail pick, decimal pickqty = 0, disassembly_order order = null)
        {
            var _lotattributeretory = unity.Resolve<CrudRepository<lot_attribute>>();
            var nextNumService = unity.Resolve<NextNumGenService>();
            List<inv_trans> result = new List<inv_trans>();

            // 获取拆装主单
            //如果当前处理订单已经存在，则不需要重复获取订单
            disassembly_order orderModel = null;
            // A caller that already holds the order can pass it in to skip a repository read.
            // Otherwise the order is looked up by the pick's DISASSEMBLY_ID, and a null result
            // makes the EXTERNAL_DISASSEMBLY_ID read further down throw.
            if (order != null)
            {
                orderModel = order;
            }
            else
            {
                orderModel = unity.Resolve<CrudRepository<disassembly_order>>().GetByID(pick.DISASSEMBLY_ID);
            }

            // Mapping order matters. The pick's fields go in first, then the lot_attribute for
            // pick.LOT is mapped over the same object when it is found, and the explicit
            // assignments below overwrite both.
            var result_item = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, inv_trans>(pick); //创建交易对象

            //匹配属性
            var invlot = _lotattributeretory.GetByID(pick.LOT);
            if (invlot != null)
                WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(invlot, result_item);

            // Each row draws its own number from the INV_TRANS sequence, so the two rows of the
            // pair get separate TRANS_IDs.
            result_item.TRANS_ID = nextNumService.GenNextNumStr("INV_TRANS", null);
            result_item.TRANS_TYPE = TransType.MV;
            result_item.SOURCE_TRANS_TYPE = "MoveSub";
            result_item.TRANS_DATE = System.DateTime.Now;

            // The first row records the source side. FROM and TO both point at the pick's original
            // LOT, LOC, LPN and case, so this row does not move anything between locations.
            result_item.FROM_LOT = pick.LOT;
            result_item.FROM_LOC = pick.LOC;
            result_item.FROM_LPN_ID = pick.LPN_ID;
            result_item.FROM_CASE_ID = pick.CASE_ID;
            result_item.FROM_KEY_LOT = pick.KEY_LOT;
            result_item.TO_LOT = pick.LOT;
            result_item.TO_KEY_LOT = pick.KEY_LOT;
            result_item.TO_LOC = pick.LOC;
            result_item.TO_LPN_ID = pick.LPN_ID;
            result_item.TO_CASE_ID = pick.CASE_ID;

            result_item.FROM_TABLE = "DISASSEMBLY_PICK_DETAIL"; //单据类型(来源)
            result_item.DOC_ID = string.Empty;  //指令号(来源)
            result_item.ORDER_ID = pick.DISASSEMBLY_ID; //单据号(来源)
            result_item.ORDER_LINE_ID = pick.LINE_ID; //单据行号(来源)

            result_item.STATUS = "OK"; //交易状态
            // A pickqty of 0 means the whole PICKED_QTY is used. This row takes GetDecReduce from
            // zero of that quantity, while the MoveAdd row below takes the quantity as it is. For
            // example, pickqty 0 with PICKED_QTY 5 gives the MoveAdd row 5, and pickqty 3 gives it
            // 3.
            result_item.TRANS_QTY = pickqty == 0 ? CommonMethod.GetDecReduce(new decimal?(0), pick.PICKED_QTY) : CommonMethod.GetDecReduce(new decimal?(0), pickqty); //计算交易零售数量
            result_item.LOT_PACK_ID = pick.DISASSEMBLY_PICK_ID;
            result_item.CREATED_DATE = System.DateTime.Now;
            result_item.UPDATED_DATE = System.DateTime.Now;
            result_item.EXTERNAL_ORDER_ID = orderModel.EXTERNAL_DISASSEMBLY_ID;

            // Filling and null conversion run before the second row is built, so the second row
            // starts from the already filled values.
            result_item.AutoFillModelData(unity, true, true);
            result_item.ConvertNULL();
            result.Add(result_item);
            // The MoveAdd row is built by mapping the finished first row into a new inv_trans. Its
            // FROM fields keep the pick's original location. Only the source type, TRANS_ID, the
            // TO destination, the quantity and the dates are replaced, and the row is then filled
            // again.
            inv_trans result_targetItem = CommonMethod.MapData<inv_trans, inv_trans>(result_item, new inv_trans());
            result_targetItem.SOURCE_TRANS_TYPE = "MoveAdd";
            result_targetItem.TRANS_ID = nextNumService.GenNextNumStr("INV_TRANS", null);
            // The destination comes from the pick's TO_LOC, TO_LPN_ID and TO_CASE_ID, while TO_LOT
            // stays the pick's LOT.
            result_targetItem.TO_LOC = pick.TO_LOC;
            result_targetItem.TO_LPN_ID = pick.TO_LPN_ID;
            result_targetItem.TO_CASE_ID = pick.TO_CASE_ID;
            result_targetItem.TRANS_QTY = pickqty == 0 ? pick.PICKED_QTY : pickqty; //计算交易零售数量
            result_targetItem.CREATED_DATE = System.DateTime.Now;
            result_targetItem.UPDATED_DATE = System.DateTime.Now;
            result_targetItem.AutoFillModelData(unity, true, true);
            result_targetItem.ConvertNULL();
            result.Add(result_targetItem);
            return result;
        }

        /// <summary>
        /// Generates the pick's MoveSub/MoveAdd pair and adds both rows to the unit of work's
        /// inv_trans set. No save and no Notify call happen here.
        /// </summary>
        public void SaveDisassemblyInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, disassembly_pick_detail pickModel, decimal pickqty = 0)
        {
            var invTrans = GenerateDisassemblyInvTrans(unity, _unitofWork, pickModel, pickqty);
            _unitofWork.DataContext.inv_trans.AddRange(invTrans);
        }

        /// <summary>
        /// Stages the reverse pair from GenerateCancelDisassemblyInvTrans the same way, with no
        /// save and no Notify.
        /// </summary>
        public void SaveCancelDisassemblyInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, disassembly_pick_detail shippingPickModel, decimal pickqty = 0)
        {
            var invTrans = GenerateCancelDisassemblyInvTrans(unity, shippingPickModel, pickqty);
            _unitofWork.DataContext.inv_trans.AddRange(invTrans);
        }

        /// <summary>
        /// Builds the reverse of GenerateDisassemblyInvTrans. The MoveSub row sits at the pick's TO
        /// location, LPN and case, and the MoveAdd row points its TO side back at the pick's
        /// original LOC, LPN and case. Unlike the forward method, it always reads the order from
        /// the repository, sets DOC_ID to the disassembly id and sets LOT_PACK_ID to "STD".
        /// </summary>
        public List<inv_trans> GenerateCancelDisassemblyInvTrans(IWmsWorkContext unity, disassembly_pick_detail shippingPickModel, decimal pickqty)
        {
            var result = new List<inv_trans>();
            var repo0 = unity.Resolve<CrudRepository<lot_attribute>>();
            NextNumGenService nextNumService = unity.Resolve<NextNumGenService>();

            var orderModel = unity.Resolve<CrudRepository<disassembly_order>>().GetByID(shippingPickModel.DISASSEMBLY_ID);

            var result_item = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, inv_trans>(shippingPickModel); //创建交易对象

            //匹配属性
            var invlot = repo0.GetByID(shippingPickModel.LOT);
            if (invlot != null)
                WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(invlot, result_item);

            result_item.TRANS_ID = nextNumService.GenNextNumStr("INV_TRANS", null);
            result_item.TRANS_TYPE = SCM.WMS7.DTO.Enum.TransType.MV;
            result_item.SOURCE_TRANS_TYPE = "MoveSub";
            result_item.TRANS_DATE = System.DateTime.Now;

            result_item.FROM_LOT = shippingPickModel.LOT;
            // The source side here is where the pick was moved to, not where it came from.
            result_item.FROM_LOC = shippingPickModel.TO_LOC;
            result_item.FROM_LPN_ID = shippingPickModel.TO_LPN_ID;
            result_item.FROM_CASE_ID = shippingPickModel.TO_CASE_ID;
            result_item.FROM_KEY_LOT = shippingPickModel.KEY_LOT;
            result_item.TO_LOT = shippingPickModel.LOT;
            result_item.TO_KEY_LOT = shippingPickModel.KEY_LOT;
            result_item.TO_LPN_ID = shippingPickModel.TO_LPN_ID;
            result_item.TO_CASE_ID = shippingPickModel.TO_CASE_ID;
            result_item.TO_LOC = shippingPickModel.TO_LOC;

            result_item.FROM_TABLE = "DISASSEMBLY_PICK_DETAIL"; //单据类型(来源)
            result_item.DOC_ID = shippingPickModel.DISASSEMBLY_ID;  //指令号(来源)
            result_item.ORDER_ID = shippingPickModel.DISASSEMBLY_ID; //单据号(来源)
            result_item.ORDER_LINE_ID = shippingPickModel.LINE_ID; //单据行号(来源)

            result_item.STATUS = "OK"; //交易状态
            // The same quantity rule as the forward pair applies: a pickqty of 0 falls back to
            // PICKED_QTY.
            result_item.TRANS_QTY = pickqty == 0 ? CommonMethod.GetDecReduce(new decimal?(0), shippingPickModel.PICKED_QTY) : CommonMethod.GetDecReduce(new decimal?(0), pickqty); //计算交易零售数量
            result_item.LOT_PACK_ID = "STD";
            result_item.CREATED_DATE = System.DateTime.Now;
            result_item.UPDATED_DATE = System.DateTime.Now;

            result_item.EXTERNAL_ORDER_ID = orderModel.EXTERNAL_DISASSEMBLY_ID;

            result_item.AutoFillModelData(unity, true, true);
            result_item.ConvertNULL();
            result.Add(result_item);

            inv_trans result_targetItem = CommonMethod.MapData<inv_trans, inv_trans>(result_item, new inv_trans());

            result_targetItem.TRANS_TYPE = TransType.MV;
            result_targetItem.SOURCE_TRANS_TYPE = "MoveAdd";
            result_targetItem.TRANS_ID = nextNumService.GenNextNumStr("INV_TRANS", null);
            // Sending the MoveAdd row back to the pick's original LPN, case and LOC reverses the
            // forward move.
            result_targetItem.TO_LPN_ID = shippingPickModel.LPN_ID;
            result_targetItem.TO_CASE_ID = shippingPickModel.CASE_ID;
            result_targetItem.TO_LOC = shippingPickModel.LOC;
            result_targetItem.TRANS_QTY = pickqty == 0 ? shippingPickModel.PICKED_QTY : pickqty;
            result_targetItem.CREATED_DATE = System.DateTime.Now;
            result_targetItem.UPDATED_DATE = System.DateTime.Now;
            result_targetItem.AutoFillModelData(unity, true, true);
            result.Add(result_targetItem);

            return result;
        }

        /// <summary>
        /// Inserts one DA transaction through the inv_trans repository and notifies subscribers at
        /// once, instead of staging it in a unit of work. The caller supplies the lot attributes
        /// and the source type string, and the ending of that string decides both the date and the
        /// quantity.
        /// </summary>
        public void SaveDisassemblyTrans(IWmsWorkContext unity, disassembly_pick_detail shippingPickModel, lot_attribute lotattributeModel, string SourceTransTypeStr, decimal shippingqty = 0)
        {
            var InvTransRepository1 = unity.Resolve<CrudRepository<inv_trans>>();
            NextNumGenService nextNumService = unity.Resolve<NextNumGenService>();

            try
            {
                var orderModel = unity.Resolve<CrudRepository<disassembly_order>>().GetByID(shippingPickModel.DISASSEMBLY_ID);
                var result_item = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, inv_trans>(shippingPickModel); //创建交易对象

                // The caller's lotattributeModel is mapped as given, whereas the Generate methods
                // look the lot up themselves.
                WmsAutoMapper.Mapper.Map(lotattributeModel, result_item);

                result_item.TRANS_ID = nextNumService.GenNextNumStr("INV_TRANS", null);
                result_item.WH_ID = shippingPickModel.WH_ID;
                result_item.TRANS_TYPE = TransType.DA;
                result_item.SOURCE_TRANS_TYPE = SourceTransTypeStr;
                // A source type ending in "Sub" keeps the pick's UPDATED_DATE as the transaction
                // date, or uses now when that is null. Any other ending is stamped with now.
                if (SourceTransTypeStr.EndsWith("Sub"))
                    result_item.TRANS_DATE = shippingPickModel.UPDATED_DATE ?? System.DateTime.Now;
                else
                    result_item.TRANS_DATE = System.DateTime.Now;

                // FROM and TO both use the pick's TO location, LPN and case, so the row records a
                // quantity change at the pick's destination rather than a move.
                result_item.FROM_LOT = shippingPickModel.LOT;
                result_item.FROM_LOC = shippingPickModel.TO_LOC;
                result_item.FROM_LPN_ID = shippingPickModel.TO_LPN_ID;
                result_item.FROM_CASE_ID = shippingPickModel.TO_CASE_ID;
                result_item.FROM_KEY_LOT = shippingPickModel.KEY_LOT;
                result_item.TO_LOT = shippingPickModel.LOT;
                result_item.TO_KEY_LOT = shippingPickModel.KEY_LOT;
                result_item.TO_LPN_ID = shippingPickModel.TO_LPN_ID;
                result_item.TO_CASE_ID = shippingPickModel.TO_CASE_ID;
                result_item.TO_LOC = shippingPickModel.TO_LOC;

                result_item.FROM_TABLE = "DISASSEMBLY_PICK_DETAIL"; //单据类型(来源)
                result_item.DOC_ID = shippingPickModel.DISASSEMBLY_PICK_ID;  //指令号(来源)
                result_item.ORDER_ID = shippingPickModel.DISASSEMBLY_ID; //单据号(来源)
                result_item.ORDER_LINE_ID = shippingPickModel.LINE_ID; //单据行号(来源)

                result_item.STATUS = "OK"; //交易状态

                //计算交易零售数量
                var pickeedqty = (shippingqty == 0 ? shippingPickModel.PICKED_QTY : shippingqty);
                // A shippingqty of 0 falls back to PICKED_QTY. A source type ending in "Add"
                // records that quantity directly, and any other ending records GetDecReduce from
                // zero of it. For example, shippingqty 0 with PICKED_QTY 8 and a type ending in
                // "Add" gives 8.
                result_item.TRANS_QTY = SourceTransTypeStr.EndsWith("Add") ? pickeedqty : CommonMethod.GetDecReduce(0, pickeedqty); //计算交易零售数量

                result_item.LOT_PACK_ID = "STD";
                result_item.CREATED_DATE = System.DateTime.Now;
                result_item.UPDATED_DATE = System.DateTime.Now;
                result_item.EXTERNAL_ORDER_ID = orderModel.EXTERNAL_DISASSEMBLY_ID;

                result_item.AutoFillModelData(unity, true, true);
                result_item.ConvertNULL();
                // Insert runs before Notify, so subscribers receive the row after it has been
                // handed to the repository.
                InvTransRepository1.Insert(result_item);
                Notify(unity, result_item);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 添加库存移动
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="disassemblyDetail"></param>
        /// <param name="sourcetranstype"></param>
        /// <param name="reiecvingqty"></param>
        /// <returns></returns>
        public string InsertDisassemblyAddInvTrans(IWmsWorkContext unity, disassembly_detail disassemblyDetail, string sourcetranstype, decimal reiecvingqty = 0)
        {
            // PACK_QTY is always 1 for these rows, paired with UOM_ID and EA_UOM_ID of "EA".
            var packqty = 1;

            // A null context is replaced by the container from UnityTool, so callers may pass
            // null.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            NextNumGenService nextNumService = unity.Resolve<NextNumGenService>();
            var repo = unity.Resolve<CrudRepository<inv_trans>>();

            // The order is used only for EXTERNAL_DISASSEMBLY_ID, and a null result throws when
            // the initializer reads it.
            var orderModel = unity.Resolve<CrudRepository<disassembly_order>>().GetByID(disassemblyDetail.DISASSEMBLY_ID);

            // The row is built field by field from the disassembly detail, not through AutoMapper.
            // FROM and TO are identical, and volume, weights and price are zero. A type ending in
            // "Add" dates the row with the detail's CREATED_DATE, or 1900-01-01 when that is null;
            // other types use now. TRANS_QTY is +1 or -1 times reiecvingqty, or times
            // DISASSEMBLY_QTY when reiecvingqty is 0. For example, DISASSEMBLY_QTY 4, reiecvingqty
            // 0 and an "Add" type give 4, while a non-Add type with reiecvingqty 2 gives -2.
            var invTrans = new inv_trans()
            {
                TRANS_ID = nextNumService.GenNextNumStr("INV_TRANS", null),
                WH_ID = disassemblyDetail.WH_ID,
                TRANS_TYPE = TransType.DA,
                SOURCE_TRANS_TYPE = sourcetranstype,
                TRANS_DATE = sourcetranstype.EndsWith("Add") ? disassemblyDetail.CREATED_DATE ?? DateTime.Parse("1900-01-01") : System.DateTime.Now,
                OWNER_ID = disassemblyDetail.OWNER_ID,
                SKU_OWNER_ID = disassemblyDetail.OWNER_ID,
                SKU_ID = disassemblyDetail.SKU_ID,
                FROM_LOT = disassemblyDetail.LOT,
                FROM_LOC = disassemblyDetail.LOC,
                FROM_LPN_ID = disassemblyDetail.LPN_ID,
                FROM_CASE_ID = disassemblyDetail.CASE_ID,
                FROM_KEY_LOT = disassemblyDetail.KEY_LOT,
                TO_LOT = disassemblyDetail.LOT,
                TO_LOC = disassemblyDetail.LOC,
                TO_LPN_ID = disassemblyDetail.LPN_ID,
                TO_CASE_ID = disassemblyDetail.CASE_ID,
                TO_KEY_LOT = disassemblyDetail.KEY_LOT,
                FROM_TABLE = "RECEIPT_DETAIL_HISTORY",
                DOC_ID = disassemblyDetail.DISASSEMBLY_ID,
                DOC_LINE_ID = null,
                STATUS = "OK",//交易状态
                TRANS_QTY = ((sourcetranstype.EndsWith("Add") ? 1 : -1) * (reiecvingqty == 0 ? disassemblyDetail.DISASSEMBLY_QTY : reiecvingqty)),
                PACK_ID = disassemblyDetail.PACK_ID,
                UOM_ID = "EA",
                EA_UOM_ID = "EA",
                PACK_QTY = packqty,
                VOLUME = 0,
                GROSS_WGT = 0,
                NET_WGT = 0,
                UNIT_PRICE = 0,
                LOT_ATTR01 = disassemblyDetail.LOT_ATTR01,
                LOT_ATTR02 = disassemblyDetail.LOT_ATTR02,
                LOT_ATTR03 = disassemblyDetail.LOT_ATTR03,
                LOT_ATTR04 = disassemblyDetail.LOT_ATTR04,
                LOT_ATTR05 = disassemblyDetail.LOT_ATTR05,
                LOT_ATTR06 = disassemblyDetail.LOT_ATTR06,
                LOT_ATTR07 = disassemblyDetail.LOT_ATTR07,
                LOT_ATTR08 = disassemblyDetail.LOT_ATTR08,
                LOT_ATTR09 = disassemblyDetail.LOT_ATTR09,
                LOT_ATTR10 = disassemblyDetail.LOT_ATTR10,
                LOT_ATTR11 = disassemblyDetail.LOT_ATTR11,
                LOT_ATTR12 = disassemblyDetail.LOT_ATTR12,
                LOT_ATTR13 = disassemblyDetail.LOT_ATTR13,
                LOT_ATTR14 = disassemblyDetail.LOT_ATTR14,
                LOT_ATTR15 = disassemblyDetail.LOT_ATTR15,
                LOT_ATTR16 = disassemblyDetail.LOT_ATTR16,
                LOT_ATTR17 = disassemblyDetail.LOT_ATTR17,
                LOT_ATTR18 = disassemblyDetail.LOT_ATTR18,
                LOT_ATTR19 = disassemblyDetail.LOT_ATTR19,
                LOT_ATTR20 = disassemblyDetail.LOT_ATTR20,
                LOT_ATTR21 = disassemblyDetail.LOT_ATTR21,
                LOT_ATTR22 = disassemblyDetail.LOT_ATTR22,
                LOT_ATTR23 = disassemblyDetail.LOT_ATTR23,
                LOT_ATTR24 = disassemblyDetail.LOT_ATTR24,
                LOT_ATTR25 = disassemblyDetail.LOT_ATTR25,
                LOT_ATTR26 = disassemblyDetail.LOT_ATTR26,
                LOT_ATTR27 = disassemblyDetail.LOT_ATTR27,
                LOT_ATTR28 = disassemblyDetail.LOT_ATTR28,
                LOT_ATTR29 = disassemblyDetail.LOT_ATTR29,
                LOT_ATTR30 = disassemblyDetail.LOT_ATTR30,
                FACTORY_CODE = disassemblyDetail.FACTORY_CODE,
                STORAGE_LOCATION = disassemblyDetail.STORAGE_LOCATION,
                SKU_PROPERTY = disassemblyDetail.SKU_PROPERTY,
                RECEIPT_LINE_ID = disassemblyDetail.RECEIPT_LINE_ID,
                RECEIPT_ID = disassemblyDetail.RECEIPT_ID,
                RECEIPT_DATE = disassemblyDetail.RECEIPT_DATE,
                EXTERNAL_LOT = disassemblyDetail.EXTERNAL_LOT,
                PRODUCE_DATE = disassemblyDetail.PRODUCE_DATE,
                EXPIRE_DATE = disassemblyDetail.EXPIRE_DATE,
                LOT_PACK_ID = disassemblyDetail.PACK_ID,
                VENDOR_ID = disassemblyDetail.VENDOR_ID,
                EXTERNAL_ORDER_ID = orderModel.EXTERNAL_DISASSEMBLY_ID,
                FIRST_RECEIPT_DATE = disassemblyDetail.FIRST_RECEIPT_DATE,
                ORDER_ID = disassemblyDetail.DISASSEMBLY_ID,
                CREATED_DATE = System.DateTime.Now,
                UPDATED_DATE = System.DateTime.Now,
            };

            // AutoFillModelData is called after every explicit field is set, with the same
            // arguments used by the other methods.
            invTrans.AutoFillModelData(unity, true, true);

            repo.Insert(invTrans);

            Notify(unity, invTrans);
            // Returns the generated TRANS_ID so callers can refer to the inserted row.
            return invTrans.TRANS_ID;
        }

        /// <summary>
        /// 执行通知 
        /// </summary>
        /// <param name="invTrans">交易日志</param>
        public void Notify(IWmsWorkContext unity,params inv_trans[] invTrans)
        {
            // Every resolved subscriber sees every row, one subscriber at a time, and
            // ISubscriber(unity) is called again before each Notify. With 2 subscribers and 3
            // rows, that makes 6 ISubscriber calls and 6 Notify calls.
            var subscribers = unity.ResolveAll<ISubscriber>();
            foreach (var subscriber in subscribers)
            {
                foreach (var item in invTrans)
                {
                    subscriber.ISubscriber(unity);
                    subscriber.Notify(item);
                }
            }
        }

        /// <summary>
        /// This is the batch form of Notify. Each subscriber is first given newUnitOfWork (null
        /// when it is omitted), then ISubscriber(unity), and then receives the whole list at once
        /// as objects through NotifyArray.
        /// </summary>
        public void NotifyAll(IWmsWorkContext unity, List<inv_trans> invTrans, UnitOfWorkWrap<scmwmsContext> newUnitOfWork = null)
        {
            var subscribers = unity.ResolveAll<ISubscriber>();

            foreach (var subscriber in subscribers)
            {
                subscriber.SetNewUnitOfWork(newUnitOfWork);
                subscriber.ISubscriber(unity);
                subscriber.NotifyArray(invTrans.Cast<object>().ToList());
            }
        }

        /// <summary>
        /// 拣货结算交易
        /// </summary>
        /// <param name="invTrans"></param>
        /// <param name="unitofWork"></param>
        public void SavePickInvTrans(List<inv_trans> invTrans, UnitOfWork<scmwmsContext> unitofWork)
        {
            // Only stages the rows in the context; nothing is saved or notified here.
            unitofWork.DataContext.inv_trans.AddRange(invTrans);
        }

    }
}
