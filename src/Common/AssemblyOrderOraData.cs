/*
 * Builds the data for exporting assembly orders, taking one field description per call to
 * GenerateMappingData. Before any mapping, GenerateOraPrimaryData uses reflection to read the
 * distinct ASSEMBLY_ID values from the rows in OraData. Those IDs drive both outputs. For the
 * ASSEMBLY_ID field itself, DefaultDatas gets one stub order per ID. For any other field, Datas
 * gets the rows of that field's table whose ASSEMBLY_ID is in the list. Both dictionaries are
 * keyed by table type, so each table can be added only once.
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
    /// 组装单导出映射
    /// </summary>
    public class AssemblyOrderOraData<T> : OraDataMapping<T>
    {
        /// <summary>
        /// Distinct order IDs taken from the export rows. It is null until GenerateOraPrimaryData
        /// runs, and every query below reads it.
        /// </summary>
        private string[] assemblyOrderIDS = null;
        private bool isGenerateOraPrimaryData = false;
        public AssemblyOrderOraData(CrudRepositoryBase repo, Type t) : base(repo, t) { }

        /// <summary>
        /// 初始页主键
        /// </summary>
        protected override string[] InitPrimaryKeys()
        {
            return new string[] { "ASSEMBLY_ID" };
        }

        protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
        {
            //导出数据
            if (!isGenerateOraPrimaryData)
            {
                GenerateOraPrimaryData();
            }

            // Key field: no query runs. Each ID becomes an assembly_order holding only
            // ASSEMBLY_ID, so IDs [A1, A2] give two stubs. The objects are assembly_order whatever
            // table the field belongs to.
            if ((new string[] { "ASSEMBLY_ID" }).Contains(fieldInfo.Field.Name))
            {
                if (DefaultDatas == null) DefaultDatas = new Dictionary<Type, IList>();
                // Dictionary.Add throws ArgumentException if this table type was already added, so
                // each table may reach this branch only once.
                DefaultDatas.Add(fieldInfo.Table, assemblyOrderIDS.Select(n => new SCM.WMS7.Model.Models.assembly_order() { ASSEMBLY_ID = n }).ToList());
                return;
            }
            if (Datas == null) Datas = new Dictionary<Type, IList>();
            IList list = null;
            // Each of the five supported tables is filtered by the same ID list. Any other table
            // throws BusinessException before anything is added to Datas.
            if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.assembly_order))
                list = Repo.GetByQuery<assembly_order>(n => assemblyOrderIDS.Contains(n.ASSEMBLY_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.assembly_bom_detail))
                list = Repo.GetByQuery<assembly_bom_detail>(n => assemblyOrderIDS.Contains(n.ASSEMBLY_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.assembly_pick_detail))
                list = Repo.GetByQuery<assembly_pick_detail>(n => assemblyOrderIDS.Contains(n.ASSEMBLY_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.assembly_detail))
                list = Repo.GetByQuery<assembly_detail>(n => assemblyOrderIDS.Contains(n.ASSEMBLY_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.assembly_putaway_detail))
                list = Repo.GetByQuery<assembly_putaway_detail>(n => assemblyOrderIDS.Contains(n.ASSEMBLY_ID), true, false);
            else
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000064"));
            // Stored under the field's table type. A second call for the same table throws from
            // Dictionary.Add.
            Datas.Add(fieldInfo.Table, list);
        }
        /// <summary>
        /// 通过导出数据,生成关联数据
        /// </summary>
        private void GenerateOraPrimaryData()
        {
            // The key property is looked up on this.Type, the row type of the export. A type
            // without ASSEMBLY_ID stops the export with an ArgumentException.
            PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "ASSEMBLY_ID");
            if (orderIdProp == null)
                throw new ArgumentException(C.R("Common_000070"));
            // Example: rows with ASSEMBLY_ID A1, A1, A2 give [A1, A2]. Convert.ToString turns each
            // key value into text so it can be compared with the ID columns.
            assemblyOrderIDS = this.OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n))).Distinct().ToArray();
        }
    }
}
