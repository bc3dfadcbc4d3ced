/*
 * Copies values from a load order DTO onto a load_order entity: Init supplies the DTO, and Exceute
 * overwrites the entity's LOAD_UDF7, driver name and driver phone with the DTO's values, including
 * null ones.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR.LoadOrder
{
    using System.Collections.Generic;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.Processor;

    /// <summary>
    /// 【出库】装车发运任务附加处理
    /// </summary>
    public class LoadOrderShipAdditionalProcess : ICommandProcessor<load_order>
    {
        private LoadOrderQueryDTO loadOrder;
        private List<decimal> lineIds;
        private CacheLoadOrderRelatedData cacheRelatedData;

        /// <summary>
        /// 构造函数
        /// </summary>
        public LoadOrderShipAdditionalProcess(CacheLoadOrderRelatedData relatedData)
        {
            this.cacheRelatedData = relatedData;
            // Starts with an empty DTO so Exceute has an object to read even when Init was not
            // called; in that case it writes that DTO's default values onto the entity.
            this.loadOrder = new LoadOrderQueryDTO();
            this.lineIds = new List<decimal>();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="loadOrder">装车单dto</param>
        public void Init(LoadOrderQueryDTO loadOrder)
        {
            this.loadOrder = loadOrder;
        }

        /// <summary>
        /// 数据处理
        /// </summary>
        /// <param name="data">单据信息</param>
        public void Exceute(load_order data)
        {
            //把MES系统的发车号UDF7存储到装车单主档的UDF7
            data.LOAD_UDF7 = this.loadOrder.LOAD_UDF7;
            data.DRIVER_NAME = loadOrder.DRIVER_NAME;
            data.DRIVER_TEL = loadOrder.DRIVER_TEL;
        }
    }
}
