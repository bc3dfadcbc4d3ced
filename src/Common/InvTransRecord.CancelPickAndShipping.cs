/*
 * Builds inventory transaction records (inv_trans) for two outbound events, cancelling a pick and
 * shipping, and either returns them or stages them for saving. A cancelled pick gives a pair of
 * records: an RPickSub record taken from where the picked goods now sit, and an RPickAdd record
 * that puts the same quantity back at the pick's source location, LPN and case. Shipping gives one
 * OT record whose quantity handling depends on the source type string passed in. Every builder
 * maps the shipping_pick_detail, then lot_attribute data, onto a new inv_trans and overwrites ids,
 * locations, dates and quantity. It then runs AutoFillModelData and ConvertNULL. The Generate*
 * methods only return records. The Save* methods add them to a unit of work, a UnitOfWorkWrap or a
 * repository, and some also pass them to Notify or NotifyAll.
 */
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.Contract.ConvertValue;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using SCM.Log.Extensions;
using SCM.WMS7.Service.Common.EFEx;
using System.Runtime.CompilerServices;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Helper;
using SCM.WMS7.Service.Common.Assemble;
using SCM.WMS7.Service.Common.Picking;
using SCM.WMS7.Service.Portal.Shipping;
using SCM.WMS7.Service.Portal.Shipping.InnerHelper;
using SCM.WMS7.Service.Common.Package;

namespace SCM.WMS7.Service.Common
{
    public partial class InvTransRecord
    {
        #region GenerateCancelPickInvTrans
        /// <summary>
        /// Returns the cancel-pick pair without saving it: the RPickSub record first, then the
        /// RPickAdd record. When ids is given it must hold at least two entries: ids[0] becomes the
        /// subtraction's TRANS_ID and ids[1] the addition's. Otherwise both ids come from
        /// NextNumGenService. A pickqty of zero means the whole PICKED_QTY of the pick detail.
        /// </summary>
        public List<inv_trans> GenerateCancelPickInvTrans(IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> _unitofWork,
            shipping_pick_detail shippingPickModel,
            decimal pickqty = 0, List<string> ids = null)
        {
            CrudRepository<lot_attribute> lotAttributeRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            CrudRepository<inv_lot> inv_lotRepository = unity.Resolve<CrudRepository<inv_lot>>();
            CrudRepository<shipping_order> shipping_orderReository = unity.Resolve<CrudRepository<shipping_order>>();
            NextNumGenService nextNumGenService = unity.Resolve<NextNumGenService>();
            OutboundCommonMethod method = unity.Resolve<OutboundCommonMethod>();
            List<inv_trans> invTransList = new List<inv_trans>();
            // The pick detail is mapped first and the lot attributes are mapped over it, so any
            // member both sources map ends up with the lot_attribute value. Lot attributes are
            // skipped when the LOT has no lot_attribute row.
            var model = WmsAutoMapper.Mapper.Map<shipping_pick_detail, inv_trans>(shippingPickModel);
            var lotattributeModel = lotAttributeRepository.GetByID(shippingPickModel.LOT);
            if (lotattributeModel != null)
                WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(lotattributeModel, model);
            // The order must exist, because its EXTERNAL_ORDER_ID is read further down without a
            // null check.
            var shippingOrder = shipping_orderReository.GetByID(shippingPickModel.SHIPPING_ORDER_ID);
            model.TRANS_ID = ids == null ? nextNumGenService.GenNextNumStr("INV_TRANS", null) : ids[0];
            model.WH_ID = shippingPickModel.WH_ID;
            model.TRANS_TYPE = TransType.OT;
            model.SOURCE_TRANS_TYPE = SourceTransType.RPickSub.ToString();
            // The transaction date is the original pick date, with 1900-01-01 used when
            // PICKED_DATE is null. SaveCancelPickInvTrans uses the current time instead.
            model.TRANS_DATE = shippingPickModel.PICKED_DATE ?? DateTime.Parse("1900-01-01");
            model.FROM_LOT = shippingPickModel.LOT;
            // Volume, weights and unit price come from the inv_lot row when it exists. Otherwise
            // they keep whatever the mappings gave them.
            var inv_lotModel = inv_lotRepository.GetByID(model.FROM_LOT);
            if (inv_lotModel != null)
            {
                model.VOLUME = inv_lotModel.VOLUME;
                model.GROSS_WGT = inv_lotModel.GROSS_WGT;
                model.NET_WGT = inv_lotModel.NET_WGT;
                model.UNIT_PRICE = inv_lotModel.UNIT_PRICE;
            }

            // Both the FROM and TO sides point at the pick's destination (TO_LOC, TO_LPN_ID,
            // TO_CASE_ID) and keep the same lot. The subtraction therefore removes stock from
            // where the picked goods were placed.
            model.FROM_LOC = shippingPickModel.TO_LOC;
            model.FROM_LPN_ID = shippingPickModel.TO_LPN_ID;
            model.FROM_CASE_ID = shippingPickModel.TO_CASE_ID;
            model.FROM_KEY_LOT = shippingPickModel.KEY_LOT;
            model.TO_LOT = shippingPickModel.LOT;
            model.TO_KEY_LOT = shippingPickModel.KEY_LOT;
            model.TO_LPN_ID = shippingPickModel.TO_LPN_ID;
            model.TO_CASE_ID = shippingPickModel.TO_CASE_ID;
            model.TO_LOC = shippingPickModel.TO_LOC;
            model.FROM_TABLE = "SHIPPING_PICK_DETAIL";
            model.DOC_ID = shippingPickModel.PICK_ID;
            model.ORDER_ID = shippingPickModel.SHIPPING_ORDER_ID;
            model.ORDER_LINE_ID = shippingPickModel.ORDER_LINE_ID;
            model.STATUS = "OK";
            // The quantity is GetDecReduce of zero and the picked amount, while the paired
            // RPickAdd record carries the amount unchanged. Example: pickqty 0 and PICKED_QTY 5
            // give 5 as the amount for both records; pickqty 2 gives 2.
            model.TRANS_QTY = CommonMethod.GetDecReduce(0m, (pickqty == decimal.Zero) ? shippingPickModel.PICKED_QTY : pickqty);
            model.LOT_PACK_ID = shippingPickModel.PACK_ID;
            model.CREATED_DATE = DateTime.Now;
            model.UPDATED_DATE = DateTime.Now;
            model.EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID;
            // ConvertNULL runs only on this record. The addition record is copied from it
            // afterwards, so it inherits the converted values.
            CommonMethod.AutoFillModelData(model, unity, true);
            CommonMethod.ConvertNULL(model);
            invTransList.Add(model);

            // The addition record is a copy of the subtraction, so lot, order, dates, weights and
            // the FROM side stay the same. Only the source type, id, destination and quantity are
            // replaced below, which moves the stock back to the pick's LOC, LPN_ID and CASE_ID.
            var model2 = CommonMethod.MapData<inv_trans, inv_trans>(model, new inv_trans(), null, "");
            model2.SOURCE_TRANS_TYPE = SourceTransType.RPickAdd.ToString();
            model2.TRANS_ID = ids == null ? nextNumGenService.GenNextNumStr("INV_TRANS", null) : ids[1];
            model2.TO_LPN_ID = shippingPickModel.LPN_ID;
            model2.TO_CASE_ID = shippingPickModel.CASE_ID;
            model2.TO_LOC = shippingPickModel.LOC;
            model2.TRANS_QTY = (pickqty == decimal.Zero) ? shippingPickModel.PICKED_QTY : pickqty;
            model2.CREATED_DATE = DateTime.Now;
            model2.UPDATED_DATE = DateTime.Now;
            CommonMethod.AutoFillModelData(model2, unity, true);
            invTransList.Add(model2);
            return invTransList;
        }

        /// <summary>
        /// Builds the same cancel-pick pair as GenerateCancelPickInvTrans and stages it instead of
        /// returning it. Both ids are always drawn fresh from NextNumGenService.
        /// </summary>
        public void SaveCancelPickInvTrans(IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> _unitofWork,
            shipping_pick_detail shippingPickModel,
            decimal pickqty = 0,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null)
        {
            CrudRepository<lot_attribute> lotAttributeRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            CrudRepository<inv_lot> inv_lotRepository = unity.Resolve<CrudRepository<inv_lot>>();
            CrudRepository<shipping_order> shipping_orderReository = unity.Resolve<CrudRepository<shipping_order>>();
            NextNumGenService nextNumGenService = unity.Resolve<NextNumGenService>();
            OutboundCommonMethod method = unity.Resolve<OutboundCommonMethod>();
            List<inv_trans> invTransList = new List<inv_trans>();
            try
            {
                var model = WmsAutoMapper.Mapper.Map<shipping_pick_detail, inv_trans>(shippingPickModel);
                var lotattributeModel = lotAttributeRepository.GetByID(shippingPickModel.LOT);
                if (lotattributeModel != null)
                    WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(lotattributeModel, model);
                var shippingOrder = shipping_orderReository.GetByID(shippingPickModel.SHIPPING_ORDER_ID);
                model.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS", null);
                model.WH_ID = shippingPickModel.WH_ID;
                model.TRANS_TYPE = TransType.OT;
                model.SOURCE_TRANS_TYPE = SourceTransType.RPickSub.ToString();
                // The current time is stamped here, not PICKED_DATE as in the Generate variant.
                model.TRANS_DATE = DateTime.Now;
                model.FROM_LOT = shippingPickModel.LOT;
                var inv_lotModel = inv_lotRepository.GetByID(model.FROM_LOT);
                if (inv_lotModel != null)
                {
                    model.VOLUME = inv_lotModel.VOLUME;
                    model.GROSS_WGT = inv_lotModel.GROSS_WGT;
                    model.NET_WGT = inv_lotModel.NET_WGT;
                    model.UNIT_PRICE = inv_lotModel.UNIT_PRICE;
                }
                model.FROM_LOC = shippingPickModel.TO_LOC;
                model.FROM_LPN_ID = shippingPickModel.TO_LPN_ID;
                model.FROM_CASE_ID = shippingPickModel.TO_CASE_ID;
                model.FROM_KEY_LOT = shippingPickModel.KEY_LOT;
                model.TO_LOT = shippingPickModel.LOT;
                model.TO_KEY_LOT = shippingPickModel.KEY_LOT;
                model.TO_LPN_ID = shippingPickModel.TO_LPN_ID;
                model.TO_CASE_ID = shippingPickModel.TO_CASE_ID;
                model.TO_LOC = shippingPickModel.TO_LOC;
                model.FROM_TABLE = "SHIPPING_PICK_DETAIL";
                model.DOC_ID = shippingPickModel.PICK_ID;
                model.ORDER_ID = shippingPickModel.SHIPPING_ORDER_ID;
                model.ORDER_LINE_ID = shippingPickModel.ORDER_LINE_ID;
                model.STATUS = "OK";
                model.TRANS_QTY = CommonMethod.GetDecReduce(0m, (pickqty == decimal.Zero) ? shippingPickModel.PICKED_QTY : pickqty);
                model.LOT_PACK_ID = shippingPickModel.PACK_ID;
                model.CREATED_DATE = DateTime.Now;
                model.UPDATED_DATE = DateTime.Now;
                model.EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID;
                CommonMethod.AutoFillModelData(model, unity, true);
                CommonMethod.ConvertNULL(model);
                invTransList.Add(model);

                // As in the Generate variant, the copy keeps the subtraction's FROM side and lot,
                // and only the destination, id, source type and positive quantity change.
                var model2 = CommonMethod.MapData<inv_trans, inv_trans>(model, new inv_trans(), null, "");
                model2.SOURCE_TRANS_TYPE = SourceTransType.RPickAdd.ToString();
                model2.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS", null);
                model2.TO_LPN_ID = shippingPickModel.LPN_ID;
                model2.TO_CASE_ID = shippingPickModel.CASE_ID;
                model2.TO_LOC = shippingPickModel.LOC;
                model2.TRANS_QTY = (pickqty == decimal.Zero) ? shippingPickModel.PICKED_QTY : pickqty;
                model2.CREATED_DATE = DateTime.Now;
                model2.UPDATED_DATE = DateTime.Now;
                CommonMethod.AutoFillModelData(model2, unity, true);
                invTransList.Add(model2);

                // Records go into the wrap when one is supplied, otherwise into the unit of work's
                // context. Nothing is saved here, so the caller must commit. Because staging is
                // the last step, a failure while building stages neither record.
                if (unitOfWorkWrap != null)
                {
                    unitOfWorkWrap.Insert(invTransList);
                }
                else
                {
                    _unitofWork.DataContext.inv_trans.AddRange(invTransList);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion
        #region 生成库存交易（出库）shippingpickmodel
        /// <summary>
        /// Builds one OT transaction for a shipping history entry and stores it. SourceTransTypeStr
        /// sets the source type and also decides whether the quantity goes through GetDecReduce.
        /// The caller supplies the lot attributes directly rather than having them looked up.
        /// </summary>
        public void SaveShippingInvTrans(IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> _unitofWork,
            shipping_pick_detail shippingPickModel,
            lot_attribute lotattributeModel,
            string SourceTransTypeStr,
            shipping_detail_history shippingDetailHistory,
            decimal shippingqty = 0,
            CacheSysSetting cacheSysSetting = null,
             UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null,
            CacheLotData lotData = null
            )
        {
            CrudRepository<inv_trans> inv_transrepository = unity.Resolve<CrudRepository<inv_trans>>(); ;
            CrudRepository<inv_lot> inv_lotRepository = unity.Resolve<CrudRepository<inv_lot>>();
            CrudRepository<shipping_order> shipping_orderReository = unity.Resolve<CrudRepository<shipping_order>>();
            NextNumGenService nextNumGenService = unity.Resolve<NextNumGenService>();
            OutboundCommonMethod method = unity.Resolve<OutboundCommonMethod>();
            List<inv_trans> invTransList = new List<inv_trans>();
            try
            {
                var model = WmsAutoMapper.Mapper.Map<shipping_pick_detail, inv_trans>(shippingPickModel);
                // The order is read by the history entry's SHIPPING_ORDER_ID, not the pick's, and
                // must exist for EXTERNAL_ORDER_ID to be read below.
                var shippingorderModel = shipping_orderReository.GetByID(shippingDetailHistory.SHIPPING_ORDER_ID);
                WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(lotattributeModel, model);
                model.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS", null);
                model.WH_ID = shippingPickModel.WH_ID;
                model.TRANS_TYPE = TransType.OT;
                model.SOURCE_TRANS_TYPE = SourceTransTypeStr;
                //Save时间改成实际出库时间
                if (shippingPickModel.SHIPPED_DATE != null && shippingPickModel.SHIPPED_DATE != default(DateTime))
                {
                    // A real shipped date on the pick detail (not null and not DateTime's default)
                    // always wins.
                    model.TRANS_DATE = shippingPickModel.SHIPPED_DATE ?? DateTime.Parse("1900-01-01");
                }
                else
                {
                    // Otherwise setting SYS-10046 decides, taken from the supplied cache when
                    // there is one. A VALUE of "Y" plus a shipped date on the history entry uses
                    // that date. A missing setting, any other value, or no history date falls back
                    // to the current time.
                    var sysSetting = (cacheSysSetting == null) ? CacheMethod.GetSysSetting("SYS-10046",unity) : cacheSysSetting.GetSetting("SYS-10046");
                    model.TRANS_DATE = (sysSetting != null && "Y".Equals(sysSetting.VALUE) && shippingDetailHistory.SHIPPED_DATE != null)
                        ? shippingDetailHistory.SHIPPED_DATE ?? DateTime.Parse("1900-01-01") : DateTime.Now;
                }
                model.FROM_LOT = shippingPickModel.LOT;
                inv_lot inv_lotModel = null;
                // With a lot cache the lot id must be registered before GetInvLot is called.
                // Without one, inv_lot is read straight from the repository.
                if (lotData != null)
                {
                    lotData.Register(model.FROM_LOT);
                    inv_lotModel = lotData.GetInvLot();
                }
                else
                {
                    inv_lotModel = inv_lotRepository.GetByID(model.FROM_LOT);
                }
                if (inv_lotModel != null)
                {
                    model.VOLUME = inv_lotModel.VOLUME;
                    model.GROSS_WGT = inv_lotModel.GROSS_WGT;
                    model.NET_WGT = inv_lotModel.NET_WGT;
                    model.UNIT_PRICE = inv_lotModel.UNIT_PRICE;
                }

                // As with cancel-pick, FROM and TO both name the pick's destination location, LPN
                // and case, where the goods sit when they ship.
                model.FROM_LOC = shippingPickModel.TO_LOC;
                model.FROM_LPN_ID = shippingPickModel.TO_LPN_ID;
                model.FROM_CASE_ID = shippingPickModel.TO_CASE_ID;
                model.FROM_KEY_LOT = shippingPickModel.KEY_LOT;
                model.TO_LOT = shippingPickModel.LOT;
                model.TO_KEY_LOT = shippingPickModel.KEY_LOT;
                model.TO_LPN_ID = shippingPickModel.TO_LPN_ID;
                model.TO_CASE_ID = shippingPickModel.TO_CASE_ID;
                model.TO_LOC = shippingPickModel.TO_LOC;
                // Links the transaction to the shipping history row rather than to the pick
                // detail.
                model.FROM_TABLE = "SHIPPING_DETAIL_HISTORY";
                model.DOC_ID = shippingDetailHistory.SHIPPING_HISTORY_ID;
                model.ORDER_ID = shippingPickModel.SHIPPING_ORDER_ID;
                model.ORDER_LINE_ID = shippingPickModel.ORDER_LINE_ID;
                model.STATUS = "OK";
                // A shippingqty of zero means the pick's full SHIPPED_QTY.
                decimal? shippedqty = (shippingqty == decimal.Zero) ? shippingPickModel.SHIPPED_QTY : shippingqty;
                // Only ShippingAdd passes the quantity through GetDecReduce from zero; every other
                // source type keeps it as given. Example: SHIPPED_QTY 3 with ShippingAdd stores
                // GetDecReduce(0, 3), while any other type stores 3.
                model.TRANS_QTY = (SourceTransTypeStr == SourceTransType.ShippingAdd.ToString())
                    ? CommonMethod.GetDecReduce(0m, shippedqty) : shippedqty;
                model.LOT_PACK_ID = shippingPickModel.PACK_ID;
                model.CREATED_DATE = DateTime.Now;
                model.UPDATED_DATE = DateTime.Now;
                model.EXTERNAL_ORDER_ID = shippingorderModel.EXTERNAL_ORDER_ID;
                CommonMethod.AutoFillModelData(model, unity, true);
                CommonMethod.ConvertNULL(model);
                // Without a wrap the record is inserted through the repository and Notify is
                // called at once. With a wrap it is only added to the wrap, and Notify is not
                // called here.
                if (unitOfWorkWrap == null)
                {
                    inv_transrepository.Insert(model);
                    Notify(unity, model);
                }
                else
                {
                    unitOfWorkWrap.Insert(model);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Builds the same shipping transaction as SaveShippingInvTrans and returns it unsaved for
        /// the SaveShippingInvTrans overloads below. A non-empty invTransId is used as TRANS_ID;
        /// otherwise one is generated with the current warehouse config. There is no inv_lot
        /// lookup, so volume, weights and price come only from the two mappings.
        /// </summary>
        public inv_trans GenerateShippingInvTrans(IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> _unitofWork,
            shipping_pick_detail shippingPickModel,
            lot_attribute lotattributeModel,
            string SourceTransTypeStr,
            shipping_detail_history shippingDetailHistory,
            decimal shippingqty = 0,
            CacheSysSetting cacheSysSetting = null,
            string invTransId=null ,
            ShippingOrderRelatedData relatedData = null)
        {
            CrudRepository crudRepository = unity.Resolve<CrudRepository>();
            // A supplied relatedData is used as is, so it must already be registered for this
            // pick's order. When none is given, one is resolved and registered with the pick's
            // SHIPPING_ORDER_ID.
            if (relatedData == null)
            {
                relatedData = unity.Resolve<ShippingOrderRelatedData>();
                relatedData.Register(shippingPickModel.SHIPPING_ORDER_ID);
            }
            try
            {
                var model = WmsAutoMapper.Mapper.Map<shipping_pick_detail, inv_trans>(shippingPickModel);
                WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(lotattributeModel, model);
                if (!string.IsNullOrEmpty(invTransId))
                {
                    model.TRANS_ID = invTransId;
                }
                else
                {
                    NextNumGenService nextNumGenService = unity.Resolve<NextNumGenService>();
                    model.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS", CommonMethod.GetCurrentWhConfig(unity));
                }
                
                // The order comes from relatedData, and its EXTERNAL_ORDER_ID is read below
                // without a null check.
                var shippingorderModel = relatedData.GetOrder(); 
                model.WH_ID = shippingPickModel.WH_ID;
                model.TRANS_TYPE = TransType.OT;
                model.SOURCE_TRANS_TYPE = SourceTransTypeStr;
                //Save时间改成实际出库时间
                if (shippingPickModel.SHIPPED_DATE != null && shippingPickModel.SHIPPED_DATE != default(DateTime))
                {
                    // Same date rule as the save variant: the pick's real shipped date first, then
                    // SYS-10046 with the history date, then the current time.
                    model.TRANS_DATE = shippingPickModel.SHIPPED_DATE ?? DateTime.Parse("1900-01-01");
                }
                else
                {
                    var sysSetting = (cacheSysSetting == null) ? CacheMethod.GetSysSetting("SYS-10046",unity) : cacheSysSetting.GetSetting("SYS-10046");
                    model.TRANS_DATE = (sysSetting != null && "Y".Equals(sysSetting.VALUE) && shippingDetailHistory.SHIPPED_DATE != null)
                        ? shippingDetailHistory.SHIPPED_DATE ?? DateTime.Parse("1900-01-01") : DateTime.Now;
                }
                model.FROM_LOT = shippingPickModel.LOT;
                model.FROM_LOC = shippingPickModel.TO_LOC;
                model.FROM_LPN_ID = shippingPickModel.TO_LPN_ID;
                model.FROM_CASE_ID = shippingPickModel.TO_CASE_ID;
                model.FROM_KEY_LOT = shippingPickModel.KEY_LOT;
                model.TO_LOT = shippingPickModel.LOT;
                model.TO_KEY_LOT = shippingPickModel.KEY_LOT;
                model.TO_LPN_ID = shippingPickModel.TO_LPN_ID;
                model.TO_CASE_ID = shippingPickModel.TO_CASE_ID;
                model.TO_LOC = shippingPickModel.TO_LOC;
                model.FROM_TABLE = "SHIPPING_DETAIL_HISTORY";
                model.DOC_ID = shippingDetailHistory.SHIPPING_HISTORY_ID;
                model.ORDER_ID = shippingPickModel.SHIPPING_ORDER_ID;
                model.ORDER_LINE_ID = shippingPickModel.ORDER_LINE_ID;
                model.STATUS = "OK";
                decimal? shippedqty = (shippingqty == decimal.Zero) ? shippingPickModel.SHIPPED_QTY : shippingqty;
                // Only ShippingAdd goes through GetDecReduce; a shippingqty of zero falls back to
                // the pick's SHIPPED_QTY.
                model.TRANS_QTY = (SourceTransTypeStr == SourceTransType.ShippingAdd.ToString())
                    ? CommonMethod.GetDecReduce(0m, shippedqty) : shippedqty;
                model.LOT_PACK_ID = shippingPickModel.PACK_ID;
                model.CREATED_DATE = DateTime.Now;
                model.UPDATED_DATE = DateTime.Now;
                model.EXTERNAL_ORDER_ID = shippingorderModel.EXTERNAL_ORDER_ID;
                CommonMethod.AutoFillModelData(model, unity, true);
                CommonMethod.ConvertNULL(model);
                return model;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Adds a single prebuilt record to the context and calls Notify before any commit, so the
        /// caller still has to save the unit of work.
        /// </summary>
        public void SaveShippingInvTrans(IWmsWorkContext unity,
             UnitOfWork<scmwmsContext> unitofWork, inv_trans invTran)
        {
            unitofWork.DataContext.inv_trans.Add(invTran);
            Notify(unity, invTran);
        }


        /// <summary>
        /// Same as the single-record overload but for a list: the records are added to the context
        /// together and passed to NotifyAll in one call.
        /// </summary>
        public void SaveShippingInvTrans(IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitofWork, List<inv_trans> invTrans)
        {
            unitofWork.DataContext.inv_trans.AddRange(invTrans);
            NotifyAll(unity, invTrans);
        }
        #endregion
    }
}
