/*
 * Supports outbound pick review and distribution. LabelReview marks pick details as reviewed, and
 * marks their label too once LabelIsReviewComplete accepts it. GetCustomerDistributionZones
 * collects the labels of a customer's open picks and turns them into the zones those labels came
 * from. In both paths a pick's label is PICK_UDF2 when set, otherwise TO_LPN_ID. Changes to loaded
 * entities are saved by a single unitOfWork.Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

using Quantum.FrameWorkCore.Log.Logging;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Code;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.LPN;
using System.Linq.Dynamic.Core;
using SCM.WMS7.Service.product;
using SCM.WMS7.Service.Setting;

using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using SCM.Contract.Cloud.EntityModel;
using SCM.WMS7.Model.Common;
using Quantum.Framework;
using SCM.WMS7.Service.Abstractions;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Model.Models.app_model;
using SCM.WMS7.DTO.Api.Cloud;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    ///  订单行业特定业务
    /// </summary>
    public partial class CFBService : AppServiceBase
    {
        public void LabelReview(List<string> pickIds)
        {
            List<shipping_pick_detail> picks = repo.GetByQuery<shipping_pick_detail>(a => pickIds.Contains(a.PICK_ID), true, false);
            // Labels are matched on both TO_LPN_ID and PICK_UDF2, so whichever field becomes a
            // group's key below can find its label.
            var labels = repo.GetQueryableByQuery<label>(a => picks.Select(a => a.TO_LPN_ID).Distinct().ToList().Contains(a.LABEL_ID)
               || picks.Select(a => a.PICK_UDF2).Distinct().ToList().Contains(a.LABEL_ID)
            ).ToList();
            // This check comes after the label query, so an empty pickIds list still runs that
            // query before the exception is thrown.
            if (!picks.Any())
            {
                throw new BusinessException("未找到待复核的明细信息");
            }
            var key = UserContext.GetLoginUser();
            // For example, a pick with PICK_UDF2 "L1" and TO_LPN_ID "P9" groups under "L1", while
            // a pick with an empty PICK_UDF2 and TO_LPN_ID "P9" groups under "P9".
            var pickInfos = picks.GroupBy(n => new
            {
                LABEL = string.IsNullOrEmpty(n.PICK_UDF2) ? n.TO_LPN_ID : n.PICK_UDF2,
            }).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var item in pickInfos)
            {
                label label = labels.FirstOrDefault(a => a.LABEL_ID == item.Key.LABEL);
                item.Value.ForEach(a =>
                {
                    a.PICK_UDF5 = "复核";
                });
                // A group whose label row was not loaded still has its picks marked, but no label
                // is updated.
                if (label != null && LabelIsReviewComplete(item.Key.LABEL, item.Value.Select(a => a.PICK_ID).ToList()))
                {
                    label.LABEL_UDF2 = "复核";
                }
            }
            // Pick and label updates are saved together in one commit.
            unitOfWork.Commit();
        }
        private string GetPickLabel(v_shipping_pick_list pick)
        {
            if (!string.IsNullOrEmpty(pick.PICK_UDF2))
            {
                return pick.PICK_UDF2;
            }
            else
            {
                return pick.TO_LPN_ID;
            }
        }
        public List<zone> GetCustomerDistributionZones(string customerId)
        {
            // Only New or PartPicked orders count, and only picks on a "PICK" pallet or with a
            // PICK_UDF2 set. Empty labels are dropped after mapping.
            List<string> labels = repo.GetByQuery<v_shipping_pick_list>(n => n.CUSTOMER_ID == customerId
               && new List<int>() { OrderStatus.New, OrderStatus.PartPicked }.Contains(n.ORDER_STATUS_SC) && (n.TO_LPN_ID.StartsWith("PICK") || !string.IsNullOrEmpty(n.PICK_UDF2))    //只配置PICK托盘和拣货复核异常的记录
               && (!string.IsNullOrEmpty(n.TO_LPN_ID) || !string.IsNullOrEmpty(n.PICK_UDF2)), true, false).Select(n => GetPickLabel(n)).Distinct().Where(a => !string.IsNullOrEmpty(a)).ToList();
            //获取来源区域
            var queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem() { Field = "LABEL_ID", Method = QueryMethod.In, Value = labels });
            // LABEL_UDF4 of each matched label is taken as its source zone id, and duplicates are
            // removed.
            var zoneids = QuerySearchLabels(queryModel).Select(a => a.LABEL_UDF4).Distinct().ToList();
            return repo.GetByQuery<zone>(a => zoneids.Contains(a.ZONE_ID), true, false);
        }

        /// <summary>
             /// 拣货下架信息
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
