/*
 * Fills a customer-details property on each DTO in place. It finds the DTO property whose type is
 * the configured dtoType and reads every DTO's CUSTOMER_ID as a string. It then loads all matching
 * customer rows in one repository query and assigns each DTO a new dtoType instance mapped from
 * its row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 客户扩展
    /// </summary>
    public class CustomerExtension : DTOExtensionAbstract<customer>
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dtoType"></param>
        public CustomerExtension(Type dtoType)
            : base(dtoType)
        {

        }

        /// <summary>
        /// 扩展实现
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="objs"></param>
        public override void Extend<TCustomerDTO>(CrudRepositoryBase repo, List<TCustomerDTO> objs)
        {
            if (objs == null)
            {
                return;
            }

            // Only the first public property whose declared type is exactly dtoType is filled; if
            // there is none, the list is left untouched.
            var property = typeof(TCustomerDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (property == default(PropertyInfo))
            {
                return;
            }

            var customerIdProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TCustomerDTO), "CUSTOMER_ID");

            var temp = new List<Tuple<string, TCustomerDTO>>();
            foreach (var one in objs)
            {
                // Each id is paired with its DTO, so the single query result can be matched back
                // to every DTO afterwards.
                temp.Add(new Tuple<string, TCustomerDTO>(Convert.ToString(customerIdProperty.GetValue(one)), one));
            }

            // Distinct keeps the query's Contains list short when several DTOs share one customer.
            var customerIds = temp.Select(n => n.Item1).Distinct().ToArray();

            var list = repo.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID));

            foreach (var one in temp)
            {
                var customerId = one.Item1;
                var detailInfo = list.FirstOrDefault(n => n.CUSTOMER_ID == customerId);

                // A DTO whose customer id has no row keeps its current property value.
                if (detailInfo != null)
                {
                    property.SetValue(one.Item2, WmsAutoMapper.Mapper.Map<customer, object>(detailInfo, Activator.CreateInstance(dtoType)));
                }
            }
        }
    }
}
