using System;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Query.Owner
{
    /// <summary>Keeps the receipt history rows a receiving produced (run as its additional process).</summary>
    public class ReceivingLpnResultProcess : global::SCM.WMS7.Service.Common.Processor.IDataProcessor<receipt_detail_history>
    {
        public List<receipt_detail_history> Data { get; private set; } = new List<receipt_detail_history>();

        public void Exceute(List<receipt_detail_history> data)
        {
            if (data != null)
            {
                Data.AddRange(data);
            }
        }
    }
}
