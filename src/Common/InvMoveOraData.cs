/*
 * Builds the data for exporting inventory move orders. GenerateOraPrimaryData reads the distinct
 * MOVE_ID values from the export rows through reflection, and GenerateMappingData uses them per
 * field. The MOVE_ID field gets stub inv_move objects in DefaultDatas. Fields of inv_move or its
 * three detail tables get the rows with those move IDs in Datas, keyed by table type.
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
    /// 库内移动单导出映射
    /// </summary>
    public class InvMoveOraData<T> : OraDataMapping<T>
    {
        /// <summary>
        /// Distinct move IDs collected from the export rows. They are the only filter for every
        /// query in GenerateMappingData.
        /// </summary>
        private string[] invMoveIDS = null;
        private bool isGenerateOraPrimaryData = false;
        public InvMoveOraData(CrudRepositoryBase repo, Type t) : base(repo, t) { }

        /// <summary>
        /// 初始页主键
        /// </summary>
        protected override string[] InitPrimaryKeys()
        {
            return new string[] { "MOVE_ID" };
        }

        protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
        {
            //导出数据
            if (!isGenerateOraPrimaryData)
            {
                GenerateOraPrimaryData();
            }

            // Key field: one inv_move per ID holding only MOVE_ID, so [M1, M2] gives two stubs.
            if ((new string[] { "MOVE_ID" }).Contains(fieldInfo.Field.Name))
            {
                if (DefaultDatas == null) DefaultDatas = new Dictionary<Type, IList>();
                DefaultDatas.Add(fieldInfo.Table, invMoveIDS.Select(n => new SCM.WMS7.Model.Models.inv_move() { MOVE_ID = n }).ToList());
                return;
            }
            if (Datas == null) Datas = new Dictionary<Type, IList>();
            IList list = null;
            // Four tables are supported, each matched on MOVE_ID. Any other table throws
            // BusinessException before Datas changes.
            if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.inv_move))
                list = Repo.GetByQuery<inv_move>(n => invMoveIDS.Contains(n.MOVE_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.inv_move_detail))
                list = Repo.GetByQuery<inv_move_detail>(n => invMoveIDS.Contains(n.MOVE_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.inv_move_pick_detail))
                list = Repo.GetByQuery<inv_move_pick_detail>(n => invMoveIDS.Contains(n.MOVE_ID), true, false);
            else if (fieldInfo.Table == typeof(SCM.WMS7.Model.Models.inv_move_serial_detail))
                list = Repo.GetByQuery<inv_move_serial_detail>(n => invMoveIDS.Contains(n.MOVE_ID), true, false);
            else
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000064"));
            // Keyed by table type. The same table arriving twice makes Dictionary.Add throw.
            Datas.Add(fieldInfo.Table, list);
        }
        /// <summary>
        /// 通过导出数据,生成关联数据
        /// </summary>
        private void GenerateOraPrimaryData()
        {
            // Rows whose type lacks MOVE_ID cannot be linked to move orders, so an
            // ArgumentException stops the export.
            PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "MOVE_ID");
            if (orderIdProp == null)
                throw new ArgumentException(C.R("Common_000073"));
            // Example: rows with M1, M1, M2 give [M1, M2].
            invMoveIDS = this.OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n))).Distinct().ToArray();
        }
    }
}
