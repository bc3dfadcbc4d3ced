/*
 * Represents the case where no grouping applies. Dimension and Id are null, so the inherited
 * GetShippingPortLoc returns null without querying. GetAssignCount is overridden to return null
 * rather than a dictionary, so callers receive null instead of counts.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Dimension
{
    /// <summary>
    /// 空维度
    /// </summary>
    public class NoneDimension : DimensionBase
    {
        /// <summary>
        /// 维度标识
        /// </summary>
        protected override string Dimension => null;

        /// <summary>
        /// ID
        /// </summary>
        public override string Id => null;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="unity"></param>
        public NoneDimension(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {

        }

        /// <summary>
        /// 内联
        /// </summary>
        /// <returns></returns>
        protected override string BuildInnerJoin()
        {
            // The SQL fragments are null. This is harmless because no query is built for this
            // dimension.
            return null;
        }

        /// <summary>
        /// SQL条件
        /// </summary>
        /// <returns></returns>
        protected override string BuildSqlWhere()
        {
            return null;
        }

        protected override string BuildSelect()
        {
            return null;
        }

        public override Dictionary<string, int> GetAssignCount(List<string> portLocs)
        {
            // Returns null, not an empty dictionary, so no count lookup is possible for this
            // dimension.
            return null;
        }
    }
}
