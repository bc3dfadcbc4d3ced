using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.PalletizedRule
{
    /// <summary>
    /// 生成码托数据
    /// </summary>
    public interface IGeneratePalletDataProcessor
    {
        /// <summary>
        /// 码托前的数据，需大于0
        /// </summary>
        /// <param name="detailQtys"></param>
        void Init(Dictionary<receipt_detail, decimal> detailQtys);
        /// <summary>
        /// 码托前的数据，需大于0 每条收货明细都会生成新的码托
        /// </summary>
        /// <param name="details"></param>
        void Init(List<receipt_detail> details);

        /// <summary>
        /// Returns the LPN rows built from whichever Init overload was used. Quantities must be
        /// above zero.
        /// </summary>
        List<ReceiptDetailLpnEditDTO> Generate();
    }
}
