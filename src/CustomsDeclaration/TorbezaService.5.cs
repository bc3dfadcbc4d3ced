/*
 * Checks that a shipping detail line's lot attributes agree with an inventory record, and rolls
 * shipping equipment rows up into one row per equipment number. The check uses reflection: it
 * takes the attribute names from LotAttributeApiDTO's properties, excluding PACK_ID, and compares
 * only names found on both v_shipping_detail_list and vinventory. Each mismatched attribute is
 * reported by the label from the SKU's lot template when one exists, otherwise by C.R of the
 * property name, and all of them go into one BusinessException.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TorbezaService : BaseService, ITorbezaService
    {
        private void CheckInvMatchOrderDetail(v_shipping_detail_list data, vinventory invData)
        {
            // The SKU is looked up by owner and SKU id only to reach its lot template; with no SKU
            // or no template, lotDatas stays empty and every label falls back to C.R.
            var sData = _repo.Get<sku>(q => q.OWNER_ID == data.OWNER_ID && q.SKU_ID == data.SKU_ID, true);
            List<lot_template_detail> lotDatas = new List<lot_template_detail>();
            if (sData != null && !string.IsNullOrEmpty(sData.LOT_TEMPLATE_ID))
            {
                lotDatas = _repo.GetByQuery<lot_template_detail>(q => q.LOT_TEMPLATE_ID == sData.LOT_TEMPLATE_ID, true, true);
            }
            var checkPropNames = typeof(LotAttributeApiDTO).GetProperties().Where(w => w.Name != "PACK_ID").Select(s => s.Name).ToList();
            var omodelp = typeof(v_shipping_detail_list).GetProperties().Where(w => checkPropNames.Contains(w.Name)).ToList();
            var invmodelp = typeof(vinventory).GetProperties().Where(w => checkPropNames.Contains(w.Name)).ToList();
            List<string> errorMasg = new List<string>();
            foreach (var item in checkPropNames)
            {
                var swmodelp = omodelp.FirstOrDefault(f => f.Name == item);
                if (swmodelp != null)
                {
                    var gwmodelp = invmodelp.FirstOrDefault(f => f.Name == item);
                    if (gwmodelp != null)
                    {
                        // Attributes left blank on the order line are skipped, so an order that
                        // leaves an attribute unset accepts any inventory value for it.
                        if (swmodelp.GetValue(data) != null && !swmodelp.GetValue(data).ToString().CheckIsNull())
                        {
                            // A missing inventory value against a set order value counts as a
                            // mismatch; testing it here also keeps the ToString in the next branch
                            // from running on null.
                            if (!swmodelp.GetValue(data).ToString().CheckIsNull() && gwmodelp.GetValue(invData) == null)
                            {
                                var itemdetail = lotDatas != null ? lotDatas.FirstOrDefault(f => f?.LOT_ATTR_FIELD == item) : null;
                                if (itemdetail != null && !string.IsNullOrEmpty(itemdetail.LOT_ATTR_LABEL))
                                {
                                    errorMasg.Add(itemdetail.LOT_ATTR_LABEL);
                                }
                                else
                                {
                                    errorMasg.Add(C.R(item));
                                }
                            }
                            else if (swmodelp.GetValue(data).ToString() != gwmodelp.GetValue(invData).ToString())
                            {
                                // The comparison above is on ToString text, so two values of the
                                // same kind that format differently are also reported here.
                                var itemdetail = lotDatas != null ? lotDatas.FirstOrDefault(f => f?.LOT_ATTR_FIELD == item) : null;
                                if (itemdetail != null && !string.IsNullOrEmpty(itemdetail.LOT_ATTR_LABEL))
                                {
                                    errorMasg.Add(itemdetail.LOT_ATTR_LABEL);
                                }
                                else
                                {
                                    errorMasg.Add(C.R(item));
                                }
                            }
                        }
                    }
                }
            }
            if (errorMasg.Any())
            {
                // Every mismatched label is collected before throwing, so one exception names them
                // all, joined by commas.
                throw new BusinessException("托盘库存与订单信息，【" + string.Join(",", errorMasg.ToArray()) + "】不匹配");
            }
        }

        public List<VShippingEquipmentDetailQueryDTO> GetShippingEquipmentGroupByEquipmentNo(SearchParameters queryparameters)
        {
            List<VShippingEquipmentDetailQueryDTO> listresult = new List<VShippingEquipmentDetailQueryDTO>();
            // Rows are grouped by EQUIPMENT_NO; each group becomes one result row.
            var resule = GetShippingEquipmentList(queryparameters, true).GroupBy(g => g.EQUIPMENT_NO);
            foreach (var item in resule)
            {
                VShippingEquipmentDetailQueryDTO ndata = new VShippingEquipmentDetailQueryDTO();
                var data = item.First();
                // The group's first row is passed to Extend, and the quantity, order-id and UDF18
                // fields set below then hold group-wide values.
                ndata.Extend(data);
                ndata.ORDER_QTY = item.Sum(s => s.ORDER_QTY);
                ndata.ALLOCATED_QTY = item.Sum(s => s.ALLOCATED_QTY);
                ndata.PICKED_QTY = item.Sum(s => s.PICKED_QTY);
                ndata.SHIPPED_QTY = item.Sum(s => s.SHIPPED_QTY);
                // Order ids are de-duplicated, so rows for orders A, A and B yield "A,B".
                ndata.SHIPPING_ORDER_ID = string.Join(",", item.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray());
                // UDF18 is text summed as decimals: "1.5" and "2" give 3.5, a null counts as 0,
                // and non-numeric text makes Convert.ToDecimal throw.
                ndata.SHIPPING_EQUIPMENT_UDF18 = item.Sum(s => Convert.ToDecimal(s.SHIPPING_EQUIPMENT_UDF18)).ToString();
                listresult.Add(ndata);
            }
            return listresult;
        }
    }
}
