/*
 * Fills, for each DTO in a list, a list-typed property with the abnormal_work_order_detail rows
 * that share its ABNORMAL_WORK_ORDER_ID. The ids are gathered first, one repository query reads
 * every matching row, and each row is then mapped into a new instance of DtoType.
 */
using Dapper.EntityEx.Data.EntityExtender;
using Dapper.EntityEx.Data.EntityProvider;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Attributes;
using SCM.WMS7.DTO.ConvertValue;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class AbnormalWorkOrderDetailExtension : DTOExtensionAbstract<abnormal_work_order_detail>
    {
        public AbnormalWorkOrderDetailExtension(Type dtoType) : base(dtoType)
        {
        }

        public override void Extend<TDTO>(CrudRepositoryBase repo, List<TDTO> objs)
        {
            // The target property is the one whose type equals propType, the type passed to the
            // constructor; First throws when TDTO has no such property.
            var prop = typeof(TDTO).GetProperties().Where(n => n.PropertyType == propType).First();
            List<string> ids = new List<string>();
            if (objs != null)
            {
                foreach (var f in objs)
                {
                    var orderId = Convert.ToString(f.GetPropertyValue("ABNORMAL_WORK_ORDER_ID"));
                    // Null or empty ids are left out of the query.
                    if (!string.IsNullOrEmpty(orderId))
                    {
                        ids.Add(orderId);
                    }
                }
            }
            var details = repo.GetByQuery<abnormal_work_order_detail>(n => ids.Contains(n.ABNORMAL_WORK_ORDER_ID));
            if (details != null)
            {
                foreach(var f in objs)
                {
                    var orderId = Convert.ToString(f.GetPropertyValue("ABNORMAL_WORK_ORDER_ID"));
                    // A new List of DtoType is built for each DTO, so no two DTOs share a list,
                    // and a DTO without matching rows gets an empty list.
                    var list = Activator.CreateInstance(typeof(List<>).MakeGenericType(new Type[] { this.DtoType })) as System.Collections.IList; 
                    foreach (var detail in details.Where(n=>n.ABNORMAL_WORK_ORDER_ID==orderId))
                    {
                        list.Add(WmsAutoMapper.Mapper.Map<abnormal_work_order_detail, object>(detail, Activator.CreateInstance(DtoType)));
                    }
                    if (list != null)
                        prop.SetValue(f, list);
                }
            }
        }
    }
}
