/*
 * Generates receipt serial detail edit DTOs. Separately, it builds SerialDetail entries from a
 * list of receipt_detail_history rows.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess
{
    /// <summary>
    /// 生成收货序列号
    /// </summary>
    public interface IGenerateReceiptSerialDetailProcess
    {
        List<ReceiptSerialDetailEditDTO> GetProcessData();

        List<SerialDetail> GenerateSerialDetails(List<receipt_detail_history> rdhs);
    }
}
