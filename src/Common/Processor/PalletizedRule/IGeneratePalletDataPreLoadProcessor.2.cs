/*
 * Prepares palletizing: set up with receipt details, it preloads data, then returns the
 * palletized_rule for each detail.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.PalletizedRule
{
    /// <summary>
    /// 码托数据准备
    /// </summary>
    public interface IGeneratePalletDataPreLoadProcessor
    {
        void Init(List<receipt_detail> details);

        void PreLoad();

        palletized_rule GetRule(receipt_detail detail);
    }
}
