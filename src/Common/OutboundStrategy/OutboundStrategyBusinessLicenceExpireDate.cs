/*
 * Outbound strategy that blocks shipping when a qualification date of the owner or the customer
 * has passed. It scans every property whose name contains "_UDF" on the owner record and on the
 * customer record, and keeps the values that contain the expiry-date marker. The text after the
 * last colon of a kept value is treated as the date, and a date on or before today throws a
 * BusinessException naming the owner or the customer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.OutboundStrategy
{
    /// <summary>
    /// 出库策略:货主客户资质证件失效禁止发货
    /// </summary>
    public class OutboundStrategyBusinessLicenceExpireDate : OutboundStrategyValidation
    {
        public OutboundStrategyBusinessLicenceExpireDate(IWmsWorkContext unity, validation_ot_rule_detail rule, shipping_order_detail detail, List<shipping_pick_detail> picks) : base(unity, rule, detail, picks)
        {
            // Owner data comes from the cached owner service resolved from the work context; the
            // customer is read through the repository instead.
            this._ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        private CacheOwnerInfo _ownerInfo;
        private Dictionary<string, List<string>> checkInfo;

        public override SCM.WMS7.DTO.Enum.OutboundStrategy Strategy => SCM.WMS7.DTO.Enum.OutboundStrategy.OutboundStrategyBusinessLicenceExpireDate;

        public override void Check()
        {
            
            // The dictionary is rebuilt on every Check, so it holds only the owner and customer
            // entries of this call.
            checkInfo=new Dictionary<string, List<string>>();
            //获取货主的udf检查信息存到Dict里
            BuildCheckInfo(_ownerInfo.GetOwner(Sku.OWNER_ID));
            //获取客户的udf检查信息存到Dict里
            BuildCheckInfo(_repo.GetByID<customer>(Parter?.CUSTOMER_ID));
            DateTime date;
            string typeName=string.Empty;
            //根据Dict取出所有存在 失效日期 的检查项
            List<string> allInfoList=new List<string>();
            foreach (KeyValuePair<string, List<string>> itm in checkInfo)
            {
                 // The dictionary key is the entity type name, so the owner entry is labelled with
                 // the owner id and any other entry with the customer id.
                 typeName=itm.Key==typeof(owner).Name?"货主"+Sku.OWNER_ID:"客户"+Parter?.CUSTOMER_ID;
                 foreach(var itmInfo in itm.Value)
                 {
                     // Each kept value is read as "label:date": the first segment becomes the
                     // label in the error message and the last segment is parsed as the date.
                     allInfoList=itmInfo.Split(":").ToList();
                     DateTime.TryParse(allInfoList.Last(), out date);
                     // The comparison is by day, so a date equal to today already counts as
                     // expired.
                     if (DateTime.Now.Date>=date)
                     {
                         throw new BusinessException($"{typeName}{allInfoList.First()}日期已失效,禁止出库！");
                     }
                 }
                
            }
        }

        private void BuildCheckInfo<T>(T obj)
        {
            // A missing owner or customer adds no entry, so that party is not checked at all.
            if (obj == null) return ;
            //构建检查项字段(判断是否包含固定检查项的udf字段)
            string checkKeyField = "_UDF";
            string checkDateKey = "失效日期";//不含UDF的固定检查项;
            List<string> infoList = new List<string>();
            // Property names are matched by substring, and only values containing the expiry
            // marker are kept; when nothing matches, the entry is an empty list.
            foreach (PropertyInfo item in typeof(T).GetProperties().Where(n => n.Name.Contains(checkKeyField)))
            {
                var udfInfo = item.GetValue(obj);
                if (udfInfo != null && !string.IsNullOrEmpty(udfInfo.ToString()) && udfInfo.ToString().IndexOf(checkDateKey)>=0)
                {
                    infoList.Add(udfInfo.ToString());
                }
            }
            // Entries are keyed by type name, and Dictionary.Add throws if the same type is added
            // twice within one Check.
            checkInfo.Add(typeof(T).Name, infoList);
        }
    }
}
