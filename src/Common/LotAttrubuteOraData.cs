/*
 * Builds lot attribute data for an export. GenerateOraPrimaryData checks whether the row type has
 * a LOT property. If it does, the distinct lot values become the filter for a lot_attribute query.
 * If it does not, usedOrgData is set, and GenerateMappingData instead maps every export row to a
 * new lot_attribute through WmsAutoMapper. In both modes the result list is stored in Datas under
 * the field's table.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.LanguageHelper;
using Quantum.FrameWorkCore.Reflection;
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
    /// 批属性导出映射
    /// </summary>
    public class LotAttrubuteOraData<T> : OraDataMapping<T>
    {
        private string[] lotIds = null;
        private bool isGenerateOraPrimaryData = false;
        /// <summary>
        /// Set once the row type has no LOT property. Nothing in this class clears it afterward.
        /// </summary>
        private bool usedOrgData = false;
        public LotAttrubuteOraData(CrudRepositoryBase repo, Type t) : base(repo, t) { }

        /// <summary>
        /// 初始页主键
        /// </summary>
        protected override string[] InitPrimaryKeys()
        {
            return new string[] { "LOT" };
        }

        protected override void GenerateMappingData(DDLInfoDTO fieldInfo)
        {
            //导出数据
            if (!isGenerateOraPrimaryData)
            {
                GenerateOraPrimaryData();
            }
            IList list = null;
            // Mapping mode skips the LOT_ID stub branch, so even that field gets full mapped rows
            // in Datas.
            if (usedOrgData)
            {
                list = new List<lot_attribute>();
                foreach (var dt in this.OraData)
                {
                    // Each row fills a fresh lot_attribute, so the list holds exactly one entry
                    // per row in OraData, duplicates included.
                    list.Add(WmsAutoMapper.Mapper.Map<T, lot_attribute>(dt, new lot_attribute()));
                }
            }
            else
            {
                // The check is on LOT_ID, not the LOT key returned by InitPrimaryKeys. A match
                // gets stub lot_attribute objects with only LOT set.
                if ("LOT_ID" == fieldInfo.Field.Name)
                {
                    if (DefaultDatas == null) DefaultDatas = new Dictionary<Type, IList>();
                    DefaultDatas.Add(fieldInfo.Table, lotIds.Select(n => new lot_attribute() { LOT = n }).ToList());
                    return;
                }

     

                // Every other field reads lot_attribute whatever its table. For example, lots [L1,
                // L2] return the attribute rows of those two lots.
                list = Repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT), true, false);
            }
            if (Datas == null) Datas = new Dictionary<Type, IList>();
            // Dictionary.Add throws if this table type is already present.
            Datas.Add(fieldInfo.Table, list);
        }
        /// <summary>
        /// 通过导出数据,生成关联数据
        /// </summary>
        private void GenerateOraPrimaryData ()
        {
            PropertyInfo lotIdProp = ReflectionTool.GetPropertyInfoFromCache(this.Type, "LOT");

            if (lotIdProp == null)
            {
                usedOrgData = true;
                return;
            }
            // Example: rows with LOT L1, L2, L1 give [L1, L2].
            lotIds = this.OraData.Select(n => Convert.ToString(lotIdProp.GetValue(n))).Distinct().ToArray();
        }
    }
}
