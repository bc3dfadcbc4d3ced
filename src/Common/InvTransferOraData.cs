/*
 * Supplies the lookup data used to map stock-transfer rows, keyed by TRANSFER_ID. The first call
 * to GenerateMappingData collects the distinct TRANSFER_ID values from OraData through a cached
 * PropertyInfo and keeps them in transferIDS. When the field being mapped is TRANSFER_ID, it
 * records inv_transfer stubs carrying only that ID in DefaultDatas. Otherwise it loads
 * inv_transfer, inv_transfer_detail or inv_transfer_pick_detail rows matching those IDs into
 * Datas, keyed by the table's type.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using System.Reflection;
using SCM.WMS7.Model.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 调拨相关Oracle的数据封装类
    /// </summary>
    public class InvTransferOraData<T> : OraDataMapping<T>
    {
        /// <summary>
        /// The distinct transfer IDs taken from OraData; they stay null until the first
        /// GenerateMappingData call fills them.
        /// </summary>
        private string[] transferIDS;
        private bool isGenerateOraPrimaryData;

        #region 构造函数
        public InvTransferOraData(CrudRepositoryBase repo, Type t)
            : base(repo, t)
        {
        }
        #endregion

        #region 方法

        protected override string[] InitPrimaryKeys()
        {
            return new String[] { "TRANSFER_ID" };
        }

        /// <summary>
        /// 根据字段信息生成映射数据
        /// </summary>
        /// <param name="fieldInfo"></param>
        protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
        {
            //只生成一次
            if (!isGenerateOraPrimaryData)
            {
                GenerateOraPrimaryData();
            }

            //添加系统默认数据
            if (new String[] { "TRANSFER_ID" }.Contains(fieldInfo.Field.Name))
            {
                if (DefaultDatas == null)
                {
                    DefaultDatas = new Dictionary<Type, IList>();
                }
                // The stubs set only TRANSFER_ID; adding the same table type twice makes
                // Dictionary.Add throw.
                DefaultDatas.Add(fieldInfo.Table, transferIDS.Select(n => new inv_transfer() { TRANSFER_ID = n }).ToList());
                return;
            }

            if (Datas == null)
            {
                Datas = new Dictionary<Type, IList>();
            }

            IList fillData = null;
            if (fieldInfo.Table == typeof(inv_transfer))
            {
                // Each branch filters on the cached ID set, so header, detail and pick-detail rows
                // all belong to the same transfers.
                fillData = Repo.GetByQuery<inv_transfer>(n => transferIDS.Contains(n.TRANSFER_ID));
            }
            else if (fieldInfo.Table == typeof(inv_transfer_detail))
            {
                fillData = Repo.GetByQuery<inv_transfer_detail>(n => transferIDS.Contains(n.TRANSFER_ID));
            }
            else if (fieldInfo.Table == typeof(inv_transfer_pick_detail))
            {
                fillData = Repo.GetByQuery<inv_transfer_pick_detail>(n => transferIDS.Contains(n.TRANSFER_ID));
            }
            else
            {
                // A table outside the three handled types stops the mapping with a business error
                // instead of leaving Datas without that table.
                throw new BusinessException(C.R("Common_000064"));
            }

            Datas.Add(fieldInfo.Table, fillData);
        }
        #endregion

        #region 私有方法

        /// <summary>
        /// 生成OraData的主键信息
        /// </summary>
        private void GenerateOraPrimaryData()
        {
            // Both the type check and the lookup use this.Type rather than T, so the property must
            // exist on the runtime type that was passed to the constructor.
            PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "TRANSFER_ID");
            if (orderIdProp == null)
            {
                throw new ArgumentException(C.R("Common_000074"));
            }

            // Example: TRANSFER_ID values X, Y, Y give [X, Y]; Distinct keeps the first-seen
            // order.
            transferIDS = OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n)))
                .Distinct()
                .ToArray();
            isGenerateOraPrimaryData = true;
        }
        #endregion
    }
}
