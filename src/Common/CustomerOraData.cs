/*
 * Builds the data for exporting customers from a set of export rows. GenerateOraPrimaryData finds
 * the customer IDs in one of two ways: directly from a CUSTOMER_ID property on the rows, or, when
 * the rows lack that property, through SHIPPING_ORDER_ID and the shipping_trade_partner table.
 * GenerateMappingData then uses those IDs. The CUSTOMER_ID field gets stub customer objects in
 * DefaultDatas, and any other field of the customer table gets the matching customer rows in
 * Datas. Any other table is rejected with a BusinessException.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.LanguageHelper;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;


namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 客户导出映射
    /// </summary>
    public class CustomerOraData<T> : OraDataMapping<T>
    {
        /// <summary>
        /// Customer IDs from whichever lookup path applied. The array can be empty when no trade
        /// partner rows match.
        /// </summary>
        private string[] customerIds = null;
        private bool isGenerateOraPrimaryData = false;
        public CustomerOraData(CrudRepositoryBase repo, Type t) : base(repo, t) { }

        /// <summary>
        /// 初始页主键
        /// </summary>
        protected override string[] InitPrimaryKeys()
        {
            return new string[] { "CUSTOMER_ID" };
        }

        protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
        {
            //导出数据
            if (!isGenerateOraPrimaryData)
            {
                GenerateOraPrimaryData();
            }

            // Key field: whatever the table, each ID becomes a customer object holding only
            // CUSTOMER_ID. Adding the same table twice makes Dictionary.Add throw.
            if ((new string[] { "CUSTOMER_ID" }).Contains(fieldInfo.Field.Name))
            {
                if (DefaultDatas == null) DefaultDatas = new Dictionary<Type, IList>();
                if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.customer))
                    DefaultDatas.Add(fieldInfo.Table, customerIds.Select(n => new SCM.WMS7.Model.Models.customer() { CUSTOMER_ID = n }).ToList());
                else
                    DefaultDatas.Add(fieldInfo.Table, customerIds.Select(n => new SCM.WMS7.Model.Models.customer() { CUSTOMER_ID = n }).ToList());
                return;
            }

            if (Datas == null) Datas = new Dictionary<Type, IList>();
            IList list = null;
            // Only the customer table is supported. With an empty ID array the query still runs
            // and simply matches no rows.
            if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.customer))
                list = Repo.GetByQuery<SCM.WMS7.Model.Models.customer>(n => customerIds.Contains(n.CUSTOMER_ID), true, false);
            else
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000064"));
            Datas.Add(fieldInfo.Table, list);
        }
        /// <summary>
        /// 通过导出数据,生成关联数据
        /// </summary>
        private void GenerateOraPrimaryData ()
        {
            // Tries the direct key first. Only when it is absent does the shipping order path
            // below apply.
            PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "CUSTOMER_ID");

           
            // Fallback for rows that carry no CUSTOMER_ID: each customer is found through its
            // shipping order's trade partner record.
            if (orderIdProp == null)
            {
                orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "SHIPPING_ORDER_ID");
                if (orderIdProp != null)
                {
                    // Distinct shipping order IDs, so rows with S1, S1, S2 give [S1, S2].
                    var shids = this.OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n))).Distinct().ToArray();

                    // Reads the partner rows for those orders. Each partner row supplies one
                    // CUSTOMER_ID.
                    var lt = this.Repo.GetByQuery<shipping_trade_partner>(n => shids.Contains(n.SHIPPING_ORDER_ID), true);
                    if (lt != null && lt.Count > 0)
                    {
                        // One ID per partner row, with no Distinct applied, so two orders for the
                        // same customer put that ID in twice.
                        customerIds = lt.Select(s => s.CUSTOMER_ID).ToArray();
                        return;
                    }
                    // No partner rows: the array is set empty rather than left null, so the later
                    // Contains filters match nothing instead of failing.
                    customerIds = new string[0];
                    return;
                }
            }
            // Reached when the rows carry CUSTOMER_ID, or carry neither key property.
            if (orderIdProp == null)
                throw new ArgumentException(C.R("Common_000068"));
            // Direct path: the distinct CUSTOMER_ID values of the rows, read through the cached
            // property.
            customerIds = this.OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n))).Distinct().ToArray();
        }
    }
}
