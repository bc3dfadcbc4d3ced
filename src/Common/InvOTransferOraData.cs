/*
 * Supplies the lookup data used to map outbound-transfer rows, keyed by OTRANSFER_ID. On its first
 * call, GenerateMappingData collects the distinct OTRANSFER_ID values from OraData by reflection
 * and caches them in OtransferIDS. For the OTRANSFER_ID field itself it adds inv_otransfer stubs
 * holding only the ID to DefaultDatas. For any other field it queries inv_otransfer,
 * inv_otransfer_detail or inv_otransfer_opick_detail by those IDs and stores the rows in Datas
 * under the table's type.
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
    /// 出库调拨相关Oracle的数据封装类
    /// </summary>
    public class InvOTransferOraData<T> : OraDataMapping<T>
    {
        /// <summary>
        /// The cached distinct transfer IDs; they are null until GenerateOraPrimaryData runs, and
        /// every query and stub below depends on them.
        /// </summary>
        private string[] OtransferIDS;
        private bool isGenerateOraPrimaryData;

        #region 构造函数
        public InvOTransferOraData(CrudRepositoryBase repo, Type t)
            : base(repo, t)
        {
        }
        #endregion

        #region 方法

        protected override string[] InitPrimaryKeys()
        {
            return new String[] { "OTRANSFER_ID" };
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
            if (new String[] { "OTRANSFER_ID" }.Contains(fieldInfo.Field.Name))
            {
                if (DefaultDatas == null)
                {
                    DefaultDatas = new Dictionary<Type, IList>();
                }
                // One stub is built per distinct ID, so three rows that share two IDs produce two
                // stubs; a repeated table type makes Dictionary.Add throw.
                DefaultDatas.Add(fieldInfo.Table, OtransferIDS.Select(n => new inv_otransfer() { OTRANSFER_ID = n }).ToList());
                return;
            }

            if (Datas == null)
            {
                Datas = new Dictionary<Type, IList>();
            }

            IList fillData = null;
            if (fieldInfo.Table == typeof(inv_otransfer))
            {
                // All three queries filter on the same cached ID set, so the header, detail and
                // pick-detail rows always come from the same set of transfers.
                fillData = Repo.GetByQuery<inv_otransfer>(n => OtransferIDS.Contains(n.OTRANSFER_ID));
            }
            else if (fieldInfo.Table == typeof(inv_otransfer_detail))
            {
                fillData = Repo.GetByQuery<inv_otransfer_detail>(n => OtransferIDS.Contains(n.OTRANSFER_ID));
            }
            else if (fieldInfo.Table == typeof(inv_otransfer_opick_detail))
            {
                fillData = Repo.GetByQuery<inv_otransfer_opick_detail>(n => OtransferIDS.Contains(n.OTRANSFER_ID));
            }
            else
            {
                // Any table other than the three above is rejected with a business error, so a
                // newly related table needs its own branch here.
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
            PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "OTRANSFER_ID");
            if (orderIdProp == null)
            {
                throw new ArgumentException(C.R("Common_000075"));
            }

            // Example: OTRANSFER_ID values T1, T2, T1 give [T1, T2]. Setting the flag afterwards
            // keeps this reflection pass to once per instance.
            OtransferIDS = OraData.Select(n => Convert.ToString(orderIdProp.GetValue(n)))
                .Distinct()
                .ToArray();
            isGenerateOraPrimaryData = true;
        }
        #endregion
    }
}
