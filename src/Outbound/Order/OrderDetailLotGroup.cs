/*
 * Splits shipping order detail rows into lot-attribute groups. Group buckets the rows by SKU_ID
 * and passes each SKU's rows, with one shared result dictionary, to CalcGroupLotKey.
 * CalcGroupLotKey maps each row to a LotAttributeDTO and takes the union of the forced fields and
 * every field filled on any of that SKU's rows. It then files each row under a key generated from
 * its lot over that union. If a field is filled on some rows of a SKU and empty on others, the
 * call throws unless the field is in forceEmptyMatchingFields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.DTO.Const;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Outbound.Order
{
    public class OrderDetailLotGroup : IOrderDetailGroup
    {
        public List<GroupLotVOrderDetailList> Group(List<v_shipping_detail_list> vdetails, List<string> forceEmptyMatchingFields)
        {
            // Grouping by SKU first means the field union and the mixed empty/non-empty check are
            // decided per SKU, not across the whole list.
            var skuGroup = vdetails.GroupBy(n=>n.SKU_ID);
            var groupList = new Dictionary<string, Tuple<LotAttributeDTO, List<v_shipping_detail_list>>>();

            foreach (var skuOrder in skuGroup)
            {
                var skuId = skuOrder.Key;
                var skuOrderDetails = skuOrder.ToList();
                CalcGroupLotKey(groupList, skuId, skuOrderDetails, forceEmptyMatchingFields);
            }

            return Sort(groupList.Select(n => new GroupLotVOrderDetailList
            {
                Key = n.Key,
                Lot = n.Value.Item1,
                Items = n.Value.Item2
            })).ToList();
        }

        /// <summary>
        /// Hook over the finished groups; by default they come back in the order given.
        /// </summary>
        protected virtual IEnumerable<GroupLotVOrderDetailList> Sort(IEnumerable<GroupLotVOrderDetailList> data)
        {
            return data;
        }

        /// <summary>
        /// 构建批次属性组
        /// </summary>
        /// <param name="groupList"></param>
        /// <param name="skuId"></param>
        /// <param name="skuOrderDetails"></param>
        /// <param name="forceEmptyMatchingFields"></param>
        protected virtual List<string> CalcGroupLotKey(Dictionary<string, Tuple<LotAttributeDTO, List<v_shipping_detail_list>>> groupList, string skuId,
            List<v_shipping_detail_list> skuOrderDetails, List<string> forceEmptyMatchingFields)
        {
            // Seeded with the forced fields, so they take part in every key of this SKU even when
            // no row fills them.
            var allValueFields = new List<string>(forceEmptyMatchingFields);
            var emptyValueFields = new List<string>();

            var lotValues = new List<dynamic>();
            foreach (var orderDetail in skuOrderDetails)
            {
                var lotAttributeValue = new LotAttributeValue
                {
                    Lot =WmsAutoMapper.Mapper.Map<v_shipping_detail_list,LotAttributeDTO>(orderDetail),
                };

                //FBA批次属性默认SKU属性
                if (string.IsNullOrEmpty(lotAttributeValue.Lot.SKU_PROPERTY))
                {
                    // This is set before GetValueFields runs, so a row with an empty SKU_PROPERTY
                    // still counts it as a filled field and uses the default value in its key.
                    lotAttributeValue.Lot.SKU_PROPERTY = SystemDefaultValue.LotDefaultSkuProperty;
                }
                //订单批次属性有值字段
                lotAttributeValue.ValueFields = CommonMethod.GetValueFields(lotAttributeValue.Lot);
                //收集所有批次属性有值字段
                foreach (var valueField in lotAttributeValue.ValueFields)
                {
                    if (!allValueFields.Contains(valueField))
                    {
                        allValueFields.Add(valueField);
                    }
                }

                // Each row is kept with its lot because keys can only be built once the union over
                // all rows is known, in the second loop.
                lotValues.Add(new
                {
                    OrderDetail = orderDetail,
                    LotValue = lotAttributeValue,
                });
            }

            foreach (var lotValue in lotValues)
            {
                LotAttributeValue lotAttributeValue = lotValue.LotValue;
                // The row's own filled fields are saved before ValueFields is replaced by the
                // shared union list, so all rows of the SKU are keyed over the same fields.
                var diffValueFields = lotAttributeValue.ValueFields;
                //计算每个订单批次属性有值字段，属性组批次属性有值字段差异                
                lotAttributeValue.ValueFields = allValueFields;
                // The first loop put every field a row fills into the union, so a count difference
                // means the row lacks some union fields. Example: rows filling X,Y and X alone
                // give the union X,Y, and the second row adds Y to emptyValueFields.
                if (lotAttributeValue.ValueFields.Count != diffValueFields.Count)
                {
                    foreach (var field in lotAttributeValue.ValueFields.Except(diffValueFields).ToArray())
                    {
                        if (!emptyValueFields.Contains(field))
                        {
                            emptyValueFields.Add(field);
                        }
                    }
                }
                var lotKey = CommonMethod.GenerateUniqueKey(lotAttributeValue.Lot, lotAttributeValue.ValueFields.ToArray());
                if (!groupList.ContainsKey(lotKey))
                {
                    groupList.Add(lotKey, new Tuple<LotAttributeDTO, List<v_shipping_detail_list>>(lotAttributeValue.Lot, new List<v_shipping_detail_list>()));
                }

                groupList[lotKey].Item2.Add(lotValue.OrderDetail);
            }

            // emptyValueFields can include forced fields here; the check removes them before
            // deciding whether to throw.
            CheckForcedMatching(skuId, emptyValueFields, forceEmptyMatchingFields);

            return emptyValueFields;
        }

        private void CheckForcedMatching(string skuId, List<string> emptyValueFields, List<string> forceEmptyMatchingFields)
        {
            if (emptyValueFields.Count > 0)
            {
                // Example: empty fields X and Y with X forced leaves Y, so the call throws naming
                // Y for this SKU; the caller's list is left unchanged.
                emptyValueFields = emptyValueFields.Except(forceEmptyMatchingFields).ToList();

                if (emptyValueFields.Count > 0)
                {
                    throw new BusinessException(
                        C.R(
                            $"货品[{skuId}]:{emptyValueFields.Select(n => C.R(n)).ToArray().Plain()}没有设置强制匹配,不支持空值和非空值同时出现"));
                }
            }
        }

        protected class LotAttributeValue
        {
            public LotAttributeDTO Lot { get; set; }
            public List<string> ValueFields { get; set; }
        }
    }
}
