/*
 * Finds the zones a customer's open orders are being picked to, in three steps. It takes that
 * customer's open pick lines and reduces them to distinct pick-label ids. It looks those labels
 * up, reads each label's LABEL_UDF4 as a zone id, and returns the matching zone rows. PickInfo is
 * a plain data holder for one pick line.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.AppService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Event;
using SCM.WMS7.DTO.Masterdata;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Pda;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Wcs;
using SCM.WMS7.DTO.Web;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class CFBService : AppServiceBase
    {

        /// <summary>
        /// 获取配货区
        /// </summary>
        /// <param name="customerId">订单带出的客户</param>
        /// <returns></returns>
        public List<zone> GetCustomerDistributionZones(string customerId)
        {
            // Only lines of New or PartPicked orders whose TO_LPN_ID starts with "PICK" are kept.
            // Each row becomes a label id through GetPickLabel, then duplicates and empty ids are
            // dropped.
            var labelList = repo.GetByQuery<v_shipping_pick_list>(n => n.CUSTOMER_ID == customerId 
            && new List<int>() { OrderStatus.New, OrderStatus.PartPicked }.Contains(n.ORDER_STATUS_SC)
            && n.TO_LPN_ID.StartsWith("PICK")
            && (!string.IsNullOrEmpty(n.TO_LPN_ID) || !string.IsNullOrEmpty(n.PICK_UDF2)), true).Select(n=>GetPickLabel(n)).Distinct().Where(a => !string.IsNullOrEmpty(a)).ToList();

            // A dynamic query lets the label lookup use an In filter on LABEL_ID against the whole
            // list at once.
            var condition = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
            condition.Items.Add(new ConditionItem
            {
                Field = nameof(label.LABEL_ID),
                Method = QueryMethod.In,
                Value = labelList
            });
            // LABEL_UDF4 holds the zone id here, so two labels in one zone give one entry.
            var zoneids = QuerySearchLabels(condition).Select(a => a.LABEL_UDF4).Distinct().ToList();
            return repo.GetByQuery<zone>(a => zoneids.Contains(a.ZONE_ID));
        }

        /// <summary>
        /// Carries the order, location, SKU, owner and picked quantity of one pick, and exposes
        /// IsCompleted for IsDataCompleted.
        /// </summary>
        public class PickInfo : IsDataCompleted
        {
            public string SHIPPING_ORDER_ID { get; set; }
            public string PICK_LOC { get; set; }
            public string SKU_ID { get; set; }
            public string OWNER_ID { get; set; }
            public string SKU_NAME { get; set; }
            public decimal? PICKED_QTY { get; set; }
            public bool IsCompleted { get; set; }
        }

    }

}
