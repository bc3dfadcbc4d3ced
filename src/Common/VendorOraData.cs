/*
 * Builds the data for exporting vendors. GenerateOraPrimaryData takes vendor IDs either directly
 * from a VENDOR_ID property on the export rows or, when that property is absent, from the
 * receipt_trade_partner rows of the rows' RECEIPT_ID values. GenerateMappingData then fills
 * DefaultDatas with stub vendor objects for the VENDOR_ID field, and fills Datas with matching
 * vendor rows for other vendor-table fields. Any other table raises a BusinessException.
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
    /// 供应商导出映射
    /// </summary>
    public class VendorOraData<T> : OraDataMapping<T>
    {
        /// <summary>
        /// Holds vendor IDs despite its name. It may be empty when no receipt partner rows match.
        /// </summary>
        private string[] customerIds = null;
        private bool isGenerateOraPrimaryData = false;
        public VendorOraData(CrudRepositoryBase repo, Type t) : base(repo, t) { }

        /// <summary>
        /// 初始页主键
        /// </summary>
        protected override string[] InitPrimaryKeys()
        {
            return new string[] { "VENDOR_ID" };
        }

        protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
        {
            //导出数据
            if (!isGenerateOraPrimaryData)
            {
                GenerateOraPrimaryData();
            }

            // Key field: whatever the table, each ID becomes a vendor object holding only
            // VENDOR_ID.
            if ((new string[] { "VENDOR_ID" }).Contains(fieldInfo.Field.Name))
            {
                if (DefaultDatas == null) DefaultDatas = new Dictionary<Type, IList>();
                if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.vendor))
                    DefaultDatas.Add(fieldInfo.Table, customerIds.Select(n => new SCM.WMS7.Model.Models.vendor() { VENDOR_ID = n }).ToList());
                else
                    DefaultDatas.Add(fieldInfo.Table, customerIds.Select(n => new SCM.WMS7.Model.Models.vendor() { VENDOR_ID = n }).ToList());
                return;
            }
            if (Datas == null) Datas = new Dictionary<Type, IList>();
            IList list = null;
            // Only the vendor table is supported. An empty ID list returns no rows rather than an
            // error.
            if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.vendor))
                list = Repo.GetByQuery<SCM.WMS7.Model.Models.vendor>(n => customerIds.Contains(n.VENDOR_ID), true, false);
            else
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000064"));
            Datas.Add(fieldInfo.Table, list);
        }
        /// <summary>
        /// 通过导出数据,生成关联数据
        /// </summary>
        private void GenerateOraPrimaryData ()
        {
            PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "VENDOR_ID");
            // Fallback for rows such as receipts that carry no VENDOR_ID: each vendor is found
            // through the receipt's trade partner record.
            if (orderIdProp == null)
            {
                orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "RECEIPT_ID");
                if (orderIdProp != null)
                {
                    // Distinct receipt IDs, so rows with R1, R1, R2 give [R1, R2].
                    var shids = this.OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n))).Distinct().ToArray();

                    var lt = this.Repo.GetByQuery<receipt_trade_partner>(n => shids.Contains(n.RECEIPT_ID), true);
                    if (lt != null && lt.Count > 0)
                    {
                        // One vendor ID per partner row, without Distinct, so a vendor on two
                        // receipts appears twice.
                        customerIds = lt.Select(s => s.VENDOR_ID).ToArray();
                        return;
                    }
                    // No partner rows: the array is set empty rather than left null, so later
                    // Contains filters match nothing.
                    customerIds = new string[0];
                    return;
                }
            }
            // Reached when the rows carry VENDOR_ID, or carry neither key property.
            if (orderIdProp == null)
                throw new ArgumentException(C.R("Common_000069"));
            // Direct path: the distinct VENDOR_ID values of the rows.
            customerIds = this.OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n))).Distinct().ToArray();
        }
    }
}
