/*
 * Builds the data for exporting disassembly orders. GenerateMappingData first has
 * GenerateOraPrimaryData collect the distinct DISASSEMBLY_ID values of the export rows by
 * reflection, then branches on the field. The DISASSEMBLY_ID field yields stub disassembly_order
 * objects in DefaultDatas. Fields of the order table or its four detail tables yield the rows
 * carrying those IDs in Datas. Both dictionaries are keyed by table type.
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
    /// 拆解单导出映射
    /// </summary>
    public class DisassemblyOrderOraData<T> : OraDataMapping<T>
    {
        /// <summary>
        /// Distinct disassembly order IDs from the export rows. Every query and stub list below
        /// reads it, so it must be filled before they run.
        /// </summary>
        private string[] disassemblyOrderIDS = null;
        private bool isGenerateOraPrimaryData = false;
        public DisassemblyOrderOraData(CrudRepositoryBase repo, Type t) : base(repo, t) { }

        /// <summary>
        /// 初始页主键
        /// </summary>
        protected override string[] InitPrimaryKeys()
        {
            return new string[] { "DISASSEMBLY_ID" };
        }

        protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
        {
            //导出数据
            if (!isGenerateOraPrimaryData)
            {
                GenerateOraPrimaryData();
            }

            // Key field: each ID becomes a disassembly_order with only DISASSEMBLY_ID set, so [D1,
            // D2] gives two stubs. This holds for whichever table owns the field.
            if ((new string[] { "DISASSEMBLY_ID" }).Contains(fieldInfo.Field.Name))
            {
                if (DefaultDatas == null) DefaultDatas = new Dictionary<Type, IList>();
                DefaultDatas.Add(fieldInfo.Table, disassemblyOrderIDS.Select(n => new SCM.WMS7.Model.Models.disassembly_order() { DISASSEMBLY_ID = n }).ToList());
                return;
            }
            // Datas is created lazily. Adding a table type that is already present throws from
            // Dictionary.Add.
            if (Datas == null) Datas = new Dictionary<Type, IList>();
            IList list = null;
            // Every supported table is filtered on its own DISASSEMBLY_ID column with the same ID
            // list. An unlisted table throws BusinessException and nothing is stored.
            if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.disassembly_order))
                list = Repo.GetByQuery<disassembly_order>(n => disassemblyOrderIDS.Contains(n.DISASSEMBLY_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.disassembly_bom_detail))
                list = Repo.GetByQuery<disassembly_bom_detail>(n => disassemblyOrderIDS.Contains(n.DISASSEMBLY_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.disassembly_pick_detail))
                list = Repo.GetByQuery<disassembly_pick_detail>(n => disassemblyOrderIDS.Contains(n.DISASSEMBLY_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.disassembly_detail))
                list = Repo.GetByQuery<disassembly_detail>(n => disassemblyOrderIDS.Contains(n.DISASSEMBLY_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.disassembly_putaway_detail))
                list = Repo.GetByQuery<disassembly_putaway_detail>(n => disassemblyOrderIDS.Contains(n.DISASSEMBLY_ID), true, false);
            else
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000064"));
            Datas.Add(fieldInfo.Table, list);
        }
        /// <summary>
        /// 通过导出数据,生成关联数据
        /// </summary>
        private void GenerateOraPrimaryData()
        {
            // The row type must expose DISASSEMBLY_ID. Otherwise an ArgumentException ends the
            // export before any data is built.
            PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "DISASSEMBLY_ID");
            if (orderIdProp == null)
                throw new ArgumentException(C.R("Common_000071"));
            // Example: keys D1, D2, D1 give [D1, D2]. Convert.ToString lets non-string key values
            // match the string columns.
            disassemblyOrderIDS = this.OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n))).Distinct().ToArray();
        }
    }
}
