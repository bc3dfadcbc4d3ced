/*
 * Sets, on each order DTO, a list of the handlabel_order_detail rows sharing its HANDLABEL_ID,
 * mapped into DtoType instances. Ids are read through a cached HANDLABEL_ID property, the rows are
 * queried in batches and grouped by id, and an order receives a list only if rows exist for it.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class HandLabelOrderDetailExtension : DTOExtensionAbstract<handlabel_order_detail>
    {
        public HandLabelOrderDetailExtension(System.Type dtoType) : base(dtoType)
        {

        }
        public override void Extend<TOrderDTO>(CrudRepositoryBase repo, List<TOrderDTO> objs)
        {
            // Missing input, target property or HANDLABEL_ID property ends the call with the DTOs
            // unchanged.
            if (objs == null)
                return;
            var prop = typeof(TOrderDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);
            if (prop == null)
            {
                return;
            }
            Dictionary<string, TOrderDTO> orderMap = new Dictionary<string, TOrderDTO>();
            var firstProp = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfoFromCache(typeof(TOrderDTO), "HANDLABEL_ID");
            if (firstProp == null)
                return;
            var ids = new List<string>();
            foreach (var order in objs)
            {
                var isin = Convert.ToString(firstProp.GetValue(order));
                // Dictionary.Add throws when two orders share a HANDLABEL_ID.
                orderMap.Add(isin, order);
                ids.Add(isin);
            }
            // The ids and the value 1000 are passed with a function that builds a Contains filter
            // from a given batch of ids.
            var rdetails = repo.GetByQuery<handlabel_order_detail>(batchIds => n => batchIds.Contains(n.HANDLABEL_ID), ids, 1000, false);

            var details = rdetails.GroupBy(n => n.HANDLABEL_ID).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var item in orderMap)
            {
                string key = item.Key;
                if (details.ContainsKey(key))
                {
                    // The list is created from propType itself, so the property type must be a
                    // concrete list type; orders without rows keep their current value.
                    var list = Activator.CreateInstance(propType) as IList;
                    foreach (var detail in details[key])
                    {
                        list.Add(WmsAutoMapper.Mapper.Map<handlabel_order_detail, object>(detail, Activator.CreateInstance(DtoType)));
                    }
                    prop.SetValue(item.Value, list);
                }
            }
        }

    }
}
