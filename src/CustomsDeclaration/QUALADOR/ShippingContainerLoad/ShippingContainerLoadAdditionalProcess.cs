/*
 * Fills extra fields on load order detail rows during container loading. Exceute collects the
 * rows' pick ids and loads the shipping pick details with those ids, keeping the pick id and the
 * first three pick UDFs. It writes each row's LOD_UDF5 from the matching PICK_UDF1 and keeps the
 * first pick detail's values as a UDFSettingDTO in udf. Init only stores the load order and
 * container ids.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR.ShippingContainerLoad
{
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.CustomsDeclaration.QUALADOR.Common;
    using SCM.WMS7.Service.Common.Extra;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.Processor;
    using SCM.WMS7.Service.Outbound;

    /// <summary>
    /// 【出库】<转箱装箱>附加处理
    /// </summary>
    public class ShippingContainerLoadAdditionalProcess : IDataProcessor<load_order_detail>
    {
        private string loadOrderId;
        private CrudRepositoryBase repo;
        private string shippingContainerId;
        private IWmsWorkContext wmsWorkContext;
        private ShippingContainerService containerService;
        private CacheShippingContainerRelatedData shippingContainerRelatedData;

        /// <summary>
        /// udf
        /// </summary>
        private UDFSettingDTO udf = null;

        public ShippingContainerLoadAdditionalProcess(CrudRepositoryBase repo, ShippingContainerService containerService, CacheShippingContainerRelatedData shippingContainerRelatedData, IWmsWorkContext wmsWorkContext)
        {
            this.repo = repo;
            this.wmsWorkContext = wmsWorkContext;
            this.containerService = containerService;
            this.shippingContainerRelatedData = shippingContainerRelatedData;
        }

        /// <summary>
        /// 初始化文本数据
        /// </summary>
        /// <param name="loadOrderId">装车单id</param>
        /// <param name="shippingContainerId">转装箱单id</param>
        public void Init(string loadOrderId, string shippingContainerId)
        {
            this.loadOrderId = loadOrderId;
            this.shippingContainerId = shippingContainerId;
        }

        /// <summary>
        /// 附加数据处理
        /// </summary>
        public void Exceute(List<load_order_detail> containerData)
        {
            var pickIds = containerData.Select(s => s.PICK_ID).ToList();

            //udf1到load_order_detail的udf5
            var pickDetails = this.repo.GetByQuery<shipping_pick_detail>(w => pickIds.Contains(w.PICK_ID))?.Select(s=>new { s.PICK_ID, s.PICK_UDF1, s.PICK_UDF2, s.PICK_UDF3}).ToList();

            // Each row takes PICK_UDF1 from the first pick detail with the same pick id. A row
            // with no match gets null, and later pick details with a duplicate pick id are
            // ignored.
            containerData.ForEach(f => { f.LOD_UDF5 = pickDetails.FirstOrDefault(f1 => f.PICK_ID == f1.PICK_ID)?.PICK_UDF1; });
            // Only the first pick detail returned is converted, so udf stays null when the query
            // yields no rows.
            this.udf = pickDetails.FirstOrDefault()?.MapTo<UDFSettingDTO>();
        }
    }
}
