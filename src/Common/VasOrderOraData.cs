/*
 * Builds the data for exporting value-added service orders. GenerateOraPrimaryData reads the
 * distinct VAS_ORDER_ID values of the export rows by reflection. GenerateMappingData turns them
 * into either stub vas_order objects for the key field, stored in DefaultDatas, or, for other
 * fields, the rows of vas_order or one of its four detail tables that carry those IDs, stored in
 * Datas. Each dictionary is keyed by table type.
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
    /// 增值工单导出映射
    /// </summary>
    public class VasOrderOraData<T> : OraDataMapping<T>
    {
        /// <summary>
        /// Distinct service order IDs from the export rows. It must be filled before any branch
        /// below reads it.
        /// </summary>
        private string[] vasOrderIDS = null;
        private bool isGenerateOraPrimaryData = false;
        public VasOrderOraData(CrudRepositoryBase repo, Type t) : base(repo, t) { }

        protected override string[] InitPrimaryKeys()
        {
            return new string[] { "VAS_ORDER_ID" };
        }

        protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
        {
            //导出数据
            if (!isGenerateOraPrimaryData)
            {
                GenerateOraPrimaryData();
            }

            // Key field: each ID becomes a vas_order with only VAS_ORDER_ID set, so [V1, V2] gives
            // two stubs.
            if ((new string[] { "VAS_ORDER_ID" }).Contains(fieldInfo.Field.Name))
            {
                if (DefaultDatas == null) DefaultDatas = new Dictionary<Type, IList>();

                DefaultDatas.Add(fieldInfo.Table, vasOrderIDS.Select(n => new SCM.WMS7.Model.Models.vas_order() { VAS_ORDER_ID = n }).ToList());
                return;
            }
            if (Datas == null) Datas = new Dictionary<Type, IList>();
            IList list = null;
            // All five tables are matched on VAS_ORDER_ID with the same list. An unlisted table
            // throws BusinessException and nothing is stored.
            if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.vas_order))
                list = Repo.GetByQuery<vas_order>(n => vasOrderIDS.Contains(n.VAS_ORDER_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.vas_order_detail))
                list = Repo.GetByQuery<vas_order_detail>(n => vasOrderIDS.Contains(n.VAS_ORDER_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.vas_pick_detail))
                list = Repo.GetByQuery<vas_pick_detail>(n => vasOrderIDS.Contains(n.VAS_ORDER_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.vas_finish_detail))
                list = Repo.GetByQuery<vas_finish_detail>(n => vasOrderIDS.Contains(n.VAS_ORDER_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.vas_putaway_detail))
                list = Repo.GetByQuery<vas_putaway_detail>(n => vasOrderIDS.Contains(n.VAS_ORDER_ID), true, false);
            else
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000064"));
            // Stored per table type. A repeat of the same table throws from Dictionary.Add.
            Datas.Add(fieldInfo.Table, list);
        }
        /// <summary>
        /// 通过导出数据,生成关联数据
        /// </summary>
        private void GenerateOraPrimaryData()
        {
            // A row type without VAS_ORDER_ID gets an ArgumentException, since no order can be
            // linked.
            PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "VAS_ORDER_ID");
            if (orderIdProp == null)
                throw new ArgumentException(C.R("Common_000072"));
            // Example: rows with V1, V1, V2 give [V1, V2].
            vasOrderIDS = this.OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n))).Distinct().ToArray();
        }
    }
}
