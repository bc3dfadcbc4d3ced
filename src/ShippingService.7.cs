/*
 * Lets users change shipping orders and related rows, in three flows. Responsible-party edits
 * check each stockup line, update it, commit it and report a per-line result without throwing.
 * Equipment saves either insert a first equipment row for the order or update driver and equipment
 * number on an existing row. Batch edits copy the chosen fields from each edit DTO onto the order
 * and its transport, trade-partner and UDF rows, log the changed fields and commit per order.
 * Missing orders are gathered into one exception after the loop.
 */
using AutoMapper;
using Panda.DynamicWebApi.Attributes;
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.CA.Extra;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Ex;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.DaoEx;
using SCM.WMS7.Model.Dtos;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CA.Extra;
using SCM.WMS7.Service.Common.CA.Filter;
using SCM.WMS7.Service.Common.DB;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.ReversePurchaseOrderCreation;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Passport.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service
{
    public partial class ShippingService : IService.IShippingService, IAppService
    {
        #region 更改发货包装明细责任方
        /// <summary>
        /// Each input line is handled on its own: any exception becomes an IS_OK "N" entry with an
        /// ERROR_MSG, so one bad line never stops the rest. The result has one entry per input, in
        /// input order, duplicates included.
        /// </summary>
        public List<SyncResult> ModfiyShippingStockupResponsibleParty(List<ShippingStockupDetailQueryDTO2> dataList)
        {
            var result = new List<SyncResult>();
            // Order ids and line ids go into separate arrays, so the query loads any pairing of
            // them: inputs (A,1) and (B,2) also load (A,2). The exact pair is picked per input
            // below.
            var shippingOrderIds = dataList.Select(d => d.SHIPPING_ORDER_ID).ToArray();
            var lineIds = dataList.Select(d => d.LINE_ID).ToArray();

            var stockupDetails = _crud.GetByQuery<shipping_stockup_detail>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID) && lineIds.Contains(s.LINE_ID), true);

            foreach (var data in dataList)
            {
                var resultItem = new SyncResult
                {
                    DATA_ID = data.SHIPPING_ORDER_ID,
                    DATA_LINE_ID = data.LINE_ID.ToString(),
                    IS_OK = "N"
                };

                try
                {
                    // Matches both order id and line id, so the extra pairings loaded by the
                    // combined query are never used.
                    var stockupDetail = stockupDetails.FirstOrDefault(s => s.SHIPPING_ORDER_ID == data.SHIPPING_ORDER_ID && s.LINE_ID == data.LINE_ID);

                    if (stockupDetail == null)
                    {
                        throw new BusinessException(C.R("Outbound_000455"));
                    }

                    // A line still in New stockup status cannot be given a responsible party.
                    if (stockupDetail.STOCKUP_STATUS_SC == OrderStockupStatus.New)
                    {
                        throw new BusinessException(C.R("STOCKUP_STATUS_SC") + C.R("Outbound_000456"));
                    }

                    // Lines where GetDecReduce of STOCKUP_QTY and PICKED_QTY yields zero are
                    // rejected; the message names UNPICKED_QTY.
                    if (CommonMethod.GetDecReduce(stockupDetail.STOCKUP_QTY, stockupDetail.PICKED_QTY) == decimal.Zero)
                    {
                        throw new BusinessException(C.R("UNPICKED_QTY") + "为0");
                    }

                    // The party can be set only once: a line that already has a non-blank party is
                    // rejected rather than overwritten.
                    if (!string.IsNullOrWhiteSpace(stockupDetail.RESPONSIBLE_PARTY))
                    {
                        throw new BusinessException(C.R("Outbound_000457") + C.R("Outbound_000458"));
                    }

                    stockupDetail.RESPONSIBLE_PARTY = data.RESPONSIBLE_PARTY;
                    // Without a designator in the input, the logged-in user's id is used. Without
                    // a designation date, the current time is used.
                    stockupDetail.DESIGNATE_BY = !string.IsNullOrEmpty(data.DESIGNATE_BY) ? data.DESIGNATE_BY : UserSession.UserContext.GetLoginUser().UserID;
                    stockupDetail.DESIGNATE_DATE = data.DESIGNATE_DATE.HasValue ? data.DESIGNATE_DATE : DateTime.Now;
                    _baseDataEx.AutoFillModelData(stockupDetail);

                    _crud.Update(stockupDetail);
                    // Committing inside the loop means lines that succeeded stay saved even when
                    // later lines fail.
                    _unitofWork.Commit(true);

                    resultItem.IS_OK = "Y";
                }
                catch (Exception ex)
                {
                    // Business errors keep their own message followed by a fixed suffix. Any other
                    // exception gets a fixed prefix before its message.
                    if (ex is BusinessException)
                    {
                        resultItem.ERROR_MSG = ex.Message + C.R("Outbound_000459");
                    }
                    else
                    {
                        resultItem.ERROR_MSG = C.R("Outbound_000460") + ex.Message;
                    }
                }

                result.Add(resultItem);
            }

            return result;
        }
        #endregion

        #region 发货单-同步运单
        /// <summary>
        /// Passes only when IS_BILLING is exactly "Y". Null, blank or lower-case values all throw,
        /// with the order id in the message.
        /// </summary>
        private void CheckSyncBillingOrder(shipping_order order)
        {
            if ("Y" != order.IS_BILLING)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000462"), order.SHIPPING_ORDER_ID));
            }
        } 
        #endregion

        /// <summary>
        /// 保存发货单设备明细
        /// </summary>
        /// <param name="detailEditDTO"></param>
        public void SaveShippingEquipmentDetail(ShippingEquipmentDetailEditDTO detailEditDTO)
        {
            // The order must exist before any equipment row is read or written.
            var order = _crud.Get<shipping_order>(s => s.SHIPPING_ORDER_ID == detailEditDTO.SHIPPING_ORDER_ID);
            if (order == null)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000463"), order?.WAYBILL_NO, detailEditDTO.SHIPPING_ORDER_ID));
            }

            var shippingEquipmentDetails = _crud.GetByQuery<shipping_equipment_detail>(s => s.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID, true);
            // Highest LINE_ID among the order's equipment rows, or 0 when it has none.
            var maxLine = (shippingEquipmentDetails == null || shippingEquipmentDetails.Count == 0) ? 0 : shippingEquipmentDetails.FirstOrDefault(x => x.LINE_ID == shippingEquipmentDetails.Max(xx => xx.LINE_ID)).LINE_ID;
            // The first row returned is the one that gets updated. A new row is inserted only when
            // the order has no equipment rows; maxLine is then 0, so the new row gets LINE_ID 1.
            var model = shippingEquipmentDetails?.FirstOrDefault();
            if (model == null)
            {
                detailEditDTO.LINE_ID = maxLine + 1;
                detailEditDTO.GUID = Guid.NewGuid().ToString("N");
                // A newly inserted row starts with status "10". It is saved under the key
                // (SHIPPING_ORDER_ID, LINE_ID).
                detailEditDTO.EQIPMENT_STATUS = "10";
                _baseDataEx.SaveModel<shipping_equipment_detail, ShippingEquipmentDetailEditDTO>(detailEditDTO, new object[] { detailEditDTO.SHIPPING_ORDER_ID, detailEditDTO.LINE_ID });
                return;
            }
            // An existing row can be edited only while it is in ShippingEquipmentStatus.New.
            if (model.EQIPMENT_STATUS != ShippingEquipmentStatus.New)
            {
                throw new BusinessException(string.Format(C.R("Outbound_000464"), order.WAYBILL_NO, detailEditDTO.SHIPPING_ORDER_ID));
            }
            // The stored row is mapped into a fresh DTO, and only DRIVER_NAME and EQUIPMENT_NO are
            // taken from the input. Other fields in the caller's DTO do not change an existing
            // row.
            ShippingEquipmentDetailEditDTO shippingEquipmentDetailEditDTO = new ShippingEquipmentDetailEditDTO();
            shippingEquipmentDetailEditDTO = WmsAutoMapper.Mapper.Map<shipping_equipment_detail, ShippingEquipmentDetailEditDTO>(model, shippingEquipmentDetailEditDTO);
            shippingEquipmentDetailEditDTO.LINE_ID = model.LINE_ID;
            shippingEquipmentDetailEditDTO.DRIVER_NAME = detailEditDTO.DRIVER_NAME;
            shippingEquipmentDetailEditDTO.EQUIPMENT_NO = detailEditDTO.EQUIPMENT_NO;
            _baseDataEx.SaveModel<shipping_equipment_detail, ShippingEquipmentDetailEditDTO>(shippingEquipmentDetailEditDTO, new object[] { shippingEquipmentDetailEditDTO.SHIPPING_ORDER_ID, shippingEquipmentDetailEditDTO.LINE_ID });
        }

        /// <summary>
        /// 发货单批量编辑
        /// </summary>
        /// <param name="shippingOrderList"></param>
        /// <param name="fieldList"></param>
        public void BatchEditShippingOrderFields(List<ShippingOrderEditDTO> shippingOrderList, List<string> fieldList, List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            // When either list is null or empty the method returns without doing anything or
            // raising an error.
            if (shippingOrderList != null && shippingOrderList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                var fields = fieldList.ToArray();
                // A unit of work and repositories are resolved from the container, so every write
                // in the loop and the operation log share tempUnitOfWork.
                var tempUnitOfWork = _unity.Resolve<WMSUnitOfWork>();
                var tempCrud = _unity.Resolve<WMSCrudRepository>();
                var tempOwnerCrud = _unity.Resolve<CrudRepository<owner>>();
                var tempOwnerSettingCrud = _unity.Resolve<CrudRepository<owner_work_setting>>();
                var tempCustomerCrud = _unity.Resolve<CrudRepository<customer>>();
                var tempCarrierCrud = _unity.Resolve<CrudRepository<carrier>>();
                var tempShippingTradePartner = _unity.Resolve<CrudRepository<shipping_trade_partner>>();
                var tempShippingTransport = _unity.Resolve<CrudRepository<shipping_transport>>();
                var tempShippingUdf = _unity.Resolve<CrudRepository<shipping_udf>>();
                var tempOutboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
                List<object> errorList = new List<object>();

                foreach (var item in shippingOrderList)
                {
                    List<DifferentFieldValue> differences = new List<DifferentFieldValue>();
                    // A missing order is recorded and skipped, and the remaining orders are still
                    // processed. The recorded messages are thrown together after the loop.
                    var shippingmodel = tempCrud.GetByID<shipping_order>(item.SHIPPING_ORDER_ID);
                    if (shippingmodel == null)
                    {
                        errorList.Add(new List<object>() { item, $"{C.R("Outbound_000465")}{item.SHIPPING_ORDER_ID}{C.R("Outbound_000393")}" });
                        continue;
                    }
                    else
                    {
                        #region 处理取消时是否能保存
                        // Runs before any field is compared or mapped. If it throws, the exception
                        // leaves the method, and orders committed earlier in the loop stay saved.
                        CheckBatchEditIsCancel(item, shippingmodel, fieldInfoList);
                        #endregion


                        // Differences are taken before MapData, so they hold the stored old value
                        // and the DTO's new value for each listed field.
                        differences.AddRange(CommonMethod.CompareDiffFields(shippingmodel, item, fields));
                        item.MapData(shippingmodel, fields: "", isIgnoreNullDate: false, isIgnoreNullString: false, isDecimalNotNull: true);
                        // Applies the batch-edit rules in fieldInfoList to the order, using the
                        // differences collected so far.
                        CommonMethod.SetValueByWay(fieldInfoList, differences, shippingmodel);
                        // Decimal fields are rewritten from the recorded new value after MapData
                        // and SetValueByWay, on each row the edit writes, so the value saved is the
                        // parsed difference (a zero too, which MapData skips), not whatever the
                        // mapping left there. Fields whose name contains LINE_ID are skipped so key
                        // columns are never overwritten here.
                        void StoreDecimals(object row) => differences.ForEach(f =>
                        {
                            if (!f.FieldName.Contains("LINE_ID"))
                            {
                                PropertyInfo property = row.GetType().GetProperty(f.FieldName);
                                if (property != null)
                                {
                                    if (property.PropertyType == typeof(decimal?)
                                        || property.PropertyType == typeof(decimal)
                                        )
                                    {
                                        if (property.PropertyType == typeof(decimal?) && string.IsNullOrWhiteSpace(f.NewValue))
                                        {
                                            property.SetValue(row, null);
                                        }
                                        else
                                        {
                                            var fieldValue = string.IsNullOrWhiteSpace(f.NewValue) ? "0" : f.NewValue;
                                            property.SetValue(row, Convert.ToDecimal(fieldValue));
                                        }
                                    }
                                }
                            }
                        });
                        StoreDecimals(shippingmodel);
                        tempCrud.Update(shippingmodel);
                        var tempOperateInfo = new OperateInfo()
                        {
                            UserId = shippingmodel.CREATED_BY,
                            Date = shippingmodel.CREATED_DATE.GetValueOrDefault(),
                        };

                        //运输要求

                        var trans = tempShippingTransport.GetByID(item.SHIPPING_ORDER_ID);
                        // A missing transport row is created from the DTO and inserted. On this
                        // insert path SetValueByWay is not called, unlike the update path.
                        if (trans == null)
                        {
                            trans = new shipping_transport();
                            //差异处理,
                            differences.AddRange(CommonMethod.CompareDiffFields(trans, item, fields));
                            item.MapData(trans, fields: "", isIgnoreNullDate: false, isIgnoreNullString: false, isDecimalNotNull: true);
                            StoreDecimals(trans);
                            tempShippingTransport.Insert(trans);
                        }
                        else
                        {
                            //差异处理,
                            differences.AddRange(CommonMethod.CompareDiffFields(trans, item, fields));
                            item.MapData(trans, fields: "", isIgnoreNullDate: false, isIgnoreNullString: false, isDecimalNotNull: true);
                            CommonMethod.SetValueByWay(fieldInfoList, differences, trans);
                            StoreDecimals(trans);
                            tempShippingTransport.Update(trans);
                        }
                        //贸易伙伴信息
                        var trade = tempShippingTradePartner.GetByID(item.SHIPPING_ORDER_ID);
                        // Trade-partner data follows the same insert-or-update pattern as the
                        // transport row.
                        if (trade == null)
                        {
                            trade = new shipping_trade_partner();
                            differences.AddRange(CommonMethod.CompareDiffFields(trade, item, fields));
                            item.MapData(trade, fields: "", isIgnoreNullDate: false, isIgnoreNullString: false, isDecimalNotNull: true);
                            StoreDecimals(trade);
                            tempShippingTradePartner.Insert(trade);
                        }
                        else
                        {
                            differences.AddRange(CommonMethod.CompareDiffFields(trade, item, fields));
                            item.MapData(trade, fields: "", isIgnoreNullDate: false, isIgnoreNullString: false, isDecimalNotNull: true);
                            CommonMethod.SetValueByWay(fieldInfoList, differences, trade);
                            StoreDecimals(trade);
                            tempShippingTradePartner.Update(trade);
                        }
                        var udf = tempCrud.GetByID<shipping_udf>(item.SHIPPING_ORDER_ID);
                        // UDF data follows the same insert-or-update pattern, through tempCrud.
                        if (udf == null)
                        {
                            udf = new shipping_udf();
                            differences.AddRange(CommonMethod.CompareDiffFields(udf, item, fields));
                            item.MapData(udf, fields: "", isIgnoreNullDate: false, isIgnoreNullString: false, isDecimalNotNull: true);
                            StoreDecimals(udf);
                            tempCrud.Insert(udf);
                        }
                        else
                        {
                            differences.AddRange(CommonMethod.CompareDiffFields(udf, item, fields));
                            item.MapData(udf, fields: "", isIgnoreNullDate: false, isIgnoreNullString: false, isDecimalNotNull: true);
                            CommonMethod.SetValueByWay(fieldInfoList, differences, udf);
                            StoreDecimals(udf);
                            tempCrud.Update(udf);
                        }
                        // The log lists only fields the caller asked to edit, each once, using its
                        // first recorded difference, which comes from the order row. For fieldList
                        // ["REMARK"] changed from "a" to "b", the text is the REMARK label
                        // followed by "[a->b];".
                        if (differences.Any())
                        {
                            var strbuilder = new System.Text.StringBuilder();
                            List<string> fieldNames = new List<string>();
                            foreach (var difference in differences)
                            {
                                if (fieldList.Contains(difference.FieldName))
                                {
                                    // 字段[旧值->新值]
                                    if (!fieldNames.Contains(difference.FieldName))
                                    {
                                        strbuilder.Append($"{C.R(difference.FieldName)}[{difference.OldValue}->{difference.NewValue}];");
                                        fieldNames.Add(difference.FieldName);
                                    }
                                }
                            }
                            // The operation log is written through tempUnitOfWork, so it is
                            // committed together with this order's row changes on the next line.
                            tempOutboundCommonMethod.ShippingOrderOperationNew(item.SHIPPING_ORDER_ID, string.Empty, "Outbound_000112", $"{{1}}:{strbuilder}", "Outbound_000999", _unity, tempUnitOfWork, null, null, "SHIPPING_ORDER", null);
                        }
                        // Commits once per order, so each order's updates and log entry succeed or
                        // fail together.
                        tempUnitOfWork.Commit();
                    }
                }
                if (errorList.Any())
                {
                    // Each error entry is a two-item list of the DTO and its message. Only the
                    // messages are joined with commas into the thrown text.
                    throw new BusinessException(string.Join(",", errorList.Select(s => (s as List<object>).LastOrDefault().ToString()).ToArray()));
                }
            }
        }
        /// <summary>
        /// Allows an IS_CANCEL change in a batch edit only under a REPLACE rule and only to "N".
        /// Without a rule for IS_CANCEL, or when the DTO leaves IS_CANCEL empty, nothing is
        /// checked.
        /// </summary>
        private void CheckBatchEditIsCancel(ShippingOrderEditDTO item, shipping_order shippingmodel, List<BatchEditRuleDetailQueryDTO> fieldInfoList)
        {
            // fieldInfoList defaults to null in the caller: no rule list is no IS_CANCEL rule.
            var ruleDetailCancelModel = fieldInfoList?.FirstOrDefault(n => n.FIELD_ID == "IS_CANCEL");
            if (ruleDetailCancelModel == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(item.IS_CANCEL))
            {
                return;
            }
            // Any rule other than REPLACE for IS_CANCEL is rejected, with the rule id and field
            // name in the message.
            if (ruleDetailCancelModel.SET_VALUE_WAY != "REPLACE")
            {
                throw new BusinessException(string.Format(C.R("Outbound_001117"), ruleDetailCancelModel.RULE_ID, C.R(ruleDetailCancelModel.FIELD_ID), ruleDetailCancelModel.FIELD_ID));
            }

            // Under a REPLACE rule, any non-empty value other than "N" is rejected.
            if (item.IS_CANCEL != "N")
            {
                throw new BusinessException(string.Format(C.R("Outbound_001118"), ruleDetailCancelModel.RULE_ID, C.R(ruleDetailCancelModel.FIELD_ID), ruleDetailCancelModel.FIELD_ID));
            }
        }
    }
}
