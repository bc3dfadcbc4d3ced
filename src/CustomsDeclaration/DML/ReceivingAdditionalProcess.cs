/*
 * Copies a receiving UDF setting onto each receipt detail history row through Extend, using the
 * "RDH_" prefix. Init must supply the setting before Exceute, and a null setting or an empty list
 * makes Exceute do nothing.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Basic;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.DML
{
    /// <summary>
    /// 收货附加流程
    /// </summary>
    public class ReceivingAdditionalProcess : IDataProcessor<receipt_detail_history>
    {
        private List<string> userIds;
        private CacheReceiptRelatedData relatedData;
        private UDFSettingDTO receiveUdf;
        public ReceivingAdditionalProcess(CacheReceiptRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        public void Init(UDFSettingDTO receiveUdf)
        {
            this.receiveUdf = receiveUdf;
        }

        public void Exceute(List<receipt_detail_history> data)
        {
            UpdateUdf(data);
        }

        public void UpdateUdf(List<receipt_detail_history> data)
        {
            // The setting is checked first, so the list is only touched by Any, which rejects
            // null, when a setting is present.
            if (this.receiveUdf == null || !data.Any())
            {
                return;
            }
            foreach (var item in data)
            {
                item.Extend(this.receiveUdf, "RDH_");
            }
        }
    }
}
