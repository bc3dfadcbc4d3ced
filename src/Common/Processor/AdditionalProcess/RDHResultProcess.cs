/*
 * Keeps the receipt detail history list passed to Exceute so callers can read it back through
 * Data.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    public class RDHResultProcess :  IDataProcessor<receipt_detail_history>
    {
        public List<receipt_detail_history> Data { get; private set; }

        public void Exceute(List<receipt_detail_history> data)
        {
            Data = data;
        }

    }
}
