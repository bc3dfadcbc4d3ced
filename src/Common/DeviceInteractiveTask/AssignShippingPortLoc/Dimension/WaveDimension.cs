/*
 * Makes the wave of the task's shipping order the grouping key. The wave id is read lazily from
 * the shipping_order row keyed by the first order id, then cached. The SQL fragments join
 * WAVE_DETAIL to the task details by order id. They filter on, and select, WAVE_ID, so tasks whose
 * orders are in one wave share or count against the same location.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Dimension
{
    /// <summary>
    /// 波次维度
    /// </summary>
    public class WaveDimension : DimensionBase
    {
        /// <summary>
        /// 波次缓存
        /// </summary>
        private string waveId;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="unity"></param>
        public WaveDimension(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {

        }

        /// <summary>
        /// 波次
        /// </summary>
        private string WaveId
        {
            get
            {
                // A null wave id is not cached, so an order outside any wave is looked up again on
                // each access.
                if(waveId == null)
                {
                    waveId = repo.GetByID<shipping_order>(ShippingOrderId)?.WAVE_ID;
                }

                return waveId;
            }
        }

        /// <summary>
        /// 维度标识
        /// </summary>
        protected override string Dimension => ExitAssignDimension.Wave.OrdinalCode();

        /// <summary>
        /// ID
        /// </summary>
        public override string Id => WaveId;

        /// <summary>
        /// 内联
        /// </summary>
        /// <returns></returns>
        protected override string BuildInnerJoin()
        {
            // Task details are linked to wave membership through the detail ORDER_ID.
            return $" INNER JOIN WAVE_DETAIL wd ON ditd.ORDER_ID = wd.{nameof(wave_detail.SHIPPING_ORDER_ID)}";
        }

        /// <summary>
        /// SQL条件
        /// </summary>
        /// <returns></returns>
        protected override string BuildSqlWhere()
        {
            return $" AND wd.{nameof(wave_detail.WAVE_ID)}=@Id";
        }

        protected override string BuildSelect()
        {
            // The wave id is returned as Id, so the count step counts distinct waves per location.
            return $", wd.{nameof(wave_detail.WAVE_ID)} AS Id";
        }
    }
}
