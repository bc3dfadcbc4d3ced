/*
 * Records the serial numbers scanned while reviewing a shipping order. It checks them against the
 * order and its pick lines, turns each one into a new serial detail history row tied to an order
 * line, and inserts those rows in one batch before committing. ScanSerialNos drives the work: it
 * fills the base class state, runs the inherited checks, then loads the pick view rows for the
 * order's picks. LoadReviewSerialQty turns those rows into a count per group that is still open
 * for review. GetReviewPick reads that count and AddNowRevweQty lowers it by one for each serial,
 * so serials fill one order line before spilling to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.Common.Processor.Serial;
using static SCM.WMS7.DTO.AutoMapper;
using System.Linq.Expressions;
using MySqlConnector;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.CustomsDeclaration.LF
{
    public class QRReviewService : SerialService
    {
        /// <summary>
        /// Pick view rows for the pick ids held by the base class, reloaded on each scan and read
        /// here only to build vPickReviewQty.
        /// </summary>
        List<v_shipping_pick_list> vPickDetails;
        List<shipping_order_detail> orderDetails;
        List<shipping_serial_detail_history> addSerialDetailHistory;
        List<shipping_serial_detail_history> dbSerialDetailHistory;
        /// <summary>
        /// Open review quantity per order line and lot attribute group; keys are built in
        /// LoadReviewSerialQty and decremented in place as serials are assigned.
        /// </summary>
        Dictionary<v_shipping_pick_list, decimal> vPickReviewQty;

        public QRReviewService(Quantum.Framework.IWmsWorkContext unity)
            : base(unity)
        {
            addSerialDetailHistory = new List<shipping_serial_detail_history>();
        }

        /// <summary>
        /// Returns the distinct pick ids whose SKU, lot attributes, external lot and produce date
        /// match the serial. The serial's LOT_ATTR06 is compared with the pick's LOT_ATTR05 and its
        /// LOT_ATTR07 with the pick's LOT_ATTR06, the same offset GetReviewPick uses; no match
        /// throws instead of returning an empty list.
        /// </summary>
        public List<string> FilterPickDatas(List<v_shipping_pick_list> pickDatas, inv_serial invSerialData)
        {
            List<string> list = pickDatas.Where(s => s.SKU_ID == invSerialData.SKU_ID && s.LOT_ATTR05 == invSerialData.LOT_ATTR06 && s.LOT_ATTR06 == invSerialData.LOT_ATTR07 && s.EXTERNAL_LOT == invSerialData.EXTERNAL_LOT && s.PRODUCE_DATE == invSerialData.PRODUCE_DATE).Select(x => x.PICK_ID).Distinct().ToList();

            if (list.Count == 0)
            {
                throw new Exception("有未匹配到拣货明细的序列号!");
            }

            return list;
        }
        public override void ScanSerialNos(List<inv_serial> invSerials, bool isIgnoreSkuProperty = false, string serialNo = "")
        {
            if (invSerials == null || invSerials.Count == 0)
            {
                throw new ArgumentNullException(nameof(invSerials), C.R("序列号库存为空"));
            }

            // The base class state is replaced from this batch, with each serial counting as one
            // unit (PACK_QTY 1).
            _invSerials = invSerials;
            _analyzeSerials = invSerials.Select(n => n.SERIAL_NO).ToList();
            _serialEntities = invSerials.Select(s => new SerialEntity { SERIAL_NO = s.SERIAL_NO, PACK_QTY = 1 }).ToList();

            // With isIgnoreSkuProperty the property list passed to the later steps is empty rather
            // than null, and the property match check below is skipped.
            string[] skuPropertys = null;
            if (isIgnoreSkuProperty)
            {
                skuPropertys = new string[] { };
            }
            else
            {
                skuPropertys = invSerials.Select(n => n.SKU_PROPERTY).Distinct().ToArray();
            }

            try
            {
                if (!isIgnoreSkuProperty)
                {
                    CheckSerialRuleShippingTypeSkuProperty(skuPropertys);//检查出货类型序列号必须和出货单属性匹配
                }
                // The inherited checks run in this order, all before any history row is built; the
                // pick detail is built before the quantity check that takes the same property
                // list.
                CheckSerialShipped();//检查序列号是否验货过
                BuildPickDetail(skuPropertys);//构建拣货明细对象
                CheckSerialShippedQty(skuPropertys);//检查序列号是否超过应验货数量
                CheckSerialRuleShippingTypeReceivingRecord();//检查出货类型序列号必须和收货登记匹配
                CheckSkuMatch();//检查SKU是否匹配

                // If any serial is already among ShippedSerials, the whole batch fails and the
                // message names every such serial.
                List<string> shippedSerialNos = ShippedSerials.Select(x => x.SERIAL_NO).ToList();
                if (invSerials.Any(x => shippedSerialNos.Contains(x.SERIAL_NO)))
                {
                    List<string> sns = invSerials.Where(x => shippedSerialNos.Contains(x.SERIAL_NO)).Select(c => c.SERIAL_NO).ToList();
                    throw new BusinessException(string.Format("序列号:{0}已经复核过了", string.Join(",", sns)));
                }

                // Reset so that rows from an earlier call on the same instance are not inserted
                // again.
                addSerialDetailHistory = new List<shipping_serial_detail_history>();
                dbSerialDetailHistory = _crud.GetByQuery<shipping_serial_detail_history>(x => x.SHIPPING_ORDER_ID == _orderId);

                orderDetails = _relatedData.GetDetails();
                List<string> pickIds = _pickDetails.Select(x => x.PICK_ID).ToList();
                // Pick view rows are read by the pick ids of the base class pick details; if none
                // are found, the scan stops.
                vPickDetails = _crud.GetByQuery<v_shipping_pick_list>(x => pickIds.Contains(x.PICK_ID));
                if (StringHelper.IsEmpty(vPickDetails))
                {
                    throw new BusinessException(string.Format("未查找到对应拣货信息：{0}", string.Join(",", pickIds.ToArray())));
                }
                // Must run after vPickDetails is loaded and before the loop, which reads and
                // lowers the open quantities.
                LoadReviewSerialQty();

                foreach (var invS in invSerials)
                {
                    // A serial whose group has no open quantity left, for example a third serial
                    // for a group with 2 open, throws here, and this method inserts no row from
                    // the batch.
                    v_shipping_pick_list vP = GetReviewPick(invS);
                    if (vP == null)
                    {
                        throw new BusinessException(string.Format("未匹配到对应拣货信息：{0}，{1}，{2}，{3}"
                            , invS.LOT_ATTR05, invS.LOT_ATTR06, invS.EXTERNAL_LOT, invS.PRODUCE_DATE?.ToShortDateString()));
                    }
                    shipping_serial_detail_history newDetailHistory = new shipping_serial_detail_history();

                    invS.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                    if (InvGroupProp != null)
                    {
                        string groupPropVal = Convert.ToString(InvGroupProp.GetValue(invS));
                        if (!string.IsNullOrEmpty(groupPropVal))
                        {
                            newDetailHistory.SERIAL_NO_GROUP = groupPropVal;
                        }
                    }

                    // The serial's owner is aligned with the shipping order's owner before the
                    // mapping below runs.
                    if (invS.OWNER_ID != this.ShippingOrder.OWNER_ID)
                    {
                        invS.OWNER_ID = this.ShippingOrder.OWNER_ID;
                    }

                    // Fields set after this mapping override whatever it copied, so the order id,
                    // order line, status and new GUID always come from this method.
                    WmsAutoMapper.Mapper.Map(invS, newDetailHistory);
                    if (this._udf != null)
                    {
                        newDetailHistory.Extend(this._udf, "SSHD_");
                    }
                    // The serial matching serialNo, by SERIAL_NO or LOT_ATTR04, is marked with
                    // SSHD_UDF8 "N"; other rows keep what the mapping and the UDF extension gave
                    // them.
                    if (!string.IsNullOrEmpty(serialNo))
                    {
                        if (invS.SERIAL_NO == serialNo || invS.LOT_ATTR04 == serialNo)
                        {
                            newDetailHistory.SSHD_UDF8 = "N";
                        }
                    }
                    newDetailHistory.WH_ID = CommonMethod.GetWhGid(_unity);
                    newDetailHistory.SHIPPING_ORDER_ID = this._orderId;
                    newDetailHistory.SERIAL_GUID = Guid.NewGuid().ToString("N");
                    newDetailHistory.SKU_PROPERTY = invS.SKU_PROPERTY;
                    newDetailHistory.SHIPPING_SERIAL_STATUS = CommonStatus.New;
                    // The order line comes from the matched group key; the cast throws if that key
                    // has no order line.
                    newDetailHistory.ORDER_LINE_ID = (decimal)vP.ORDER_LINE_ID;
                    newDetailHistory.SERIAL_FROM = invS.SERIAL_FROM;
                    newDetailHistory.SSHD_UDF4 = invS.SERIAL_UDF4;
                    _baseService.AutoFillModelData(newDetailHistory);

                    addSerialDetailHistory.Add(newDetailHistory);

                    // Lowers the matched group's open count, so the next serial of the same lot
                    // may fall to another order line.
                    AddNowRevweQty(invS);
                }
                // All new rows go in one batch insert, followed by the commit.
                if (addSerialDetailHistory.Any())
                {
                    _crud.BatchInsert(addSerialDetailHistory.ToArray());
                }
                Commit();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Groups pick rows by order line, SKU, lot attributes, external lot and produce date, and
        /// keeps each group's open amount (picked plus shipped minus reviewed) when it is above
        /// zero. For example, rows with picked 5, shipped 0 and reviewed 3 give 2, while a group
        /// summing to 0 is dropped. Keys are fresh objects, so later lookups take them from the
        /// dictionary itself.
        /// </summary>
        void LoadReviewSerialQty()
        {
            vPickReviewQty = vPickDetails.GroupBy(g => new { g.ORDER_LINE_ID, g.SKU_ID, g.LOT_ATTR05, g.LOT_ATTR06, g.EXTERNAL_LOT, g.PRODUCE_DATE })
                .Where(w => w.Sum(s => s.PICKED_QTY + s.SHIPPED_QTY - s.REVIEWED_QTY) > 0)//已拣数量+已发货数量-已验货数量>0
                .ToDictionary(x => new v_shipping_pick_list
                {
                    ORDER_LINE_ID = x.Key.ORDER_LINE_ID,
                    SKU_ID = x.Key.SKU_ID,
                    LOT_ATTR05 = x.Key.LOT_ATTR05,
                    LOT_ATTR06 = x.Key.LOT_ATTR06,
                    EXTERNAL_LOT = x.Key.EXTERNAL_LOT,
                    PRODUCE_DATE = x.Key.PRODUCE_DATE
                }, x => x.Sum(s => s.PICKED_QTY + s.SHIPPED_QTY - s.REVIEWED_QTY));
        }

        /// <summary>
        /// Returns the first group key, in dictionary order, that matches the serial's attributes
        /// and has open quantity above zero, or null; groups already used up are passed over.
        /// </summary>
        v_shipping_pick_list GetReviewPick(inv_serial invS)
        {
            if (vPickReviewQty.Any(f => f.Key.SKU_ID == invS.SKU_ID && f.Key.LOT_ATTR05 == invS.LOT_ATTR06 && f.Key.LOT_ATTR06 == invS.LOT_ATTR07 && f.Key.EXTERNAL_LOT == invS.EXTERNAL_LOT && f.Key.PRODUCE_DATE == invS.PRODUCE_DATE && f.Value > 0))
            {
                return vPickReviewQty.First(f => f.Key.SKU_ID == invS.SKU_ID && f.Key.LOT_ATTR05 == invS.LOT_ATTR06 && f.Key.LOT_ATTR06 == invS.LOT_ATTR07 && f.Key.EXTERNAL_LOT == invS.EXTERNAL_LOT && f.Key.PRODUCE_DATE == invS.PRODUCE_DATE && f.Value > 0).Key;
            }
            return null;
        }

        /// <summary>
        /// Takes one unit from the same group GetReviewPick returned for this serial; it relies on
        /// that call having found one, since First throws otherwise.
        /// </summary>
        void AddNowRevweQty(inv_serial invS)
        {
            this.vPickReviewQty[this.vPickReviewQty.First(f => f.Key.SKU_ID == invS.SKU_ID && f.Key.LOT_ATTR05 == invS.LOT_ATTR06 && f.Key.LOT_ATTR06 == invS.LOT_ATTR07 && f.Key.EXTERNAL_LOT == invS.EXTERNAL_LOT && f.Key.PRODUCE_DATE == invS.PRODUCE_DATE && f.Value > 0).Key] -= 1;
        }
    }
}
