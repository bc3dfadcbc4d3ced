/*
 * Declares Init with a list of receipt details, a parameterless PreLoad, and GetRule, which
 * returns the palletized_rule for one receipt detail.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.PalletizedRule
{
    public interface IGeneratePalletDataPreLoadProcessor
    {
        void Init(List<receipt_detail> details);
        void PreLoad();
        palletized_rule GetRule(receipt_detail detail);
    }
}
