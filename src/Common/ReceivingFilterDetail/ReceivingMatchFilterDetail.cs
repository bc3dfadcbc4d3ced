/*
 * A receiving filter whose IsValid is always true, so the manager stops at it.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ReceivingFilterDetail
{
    public partial class ReceivingMatchFilterDetail : IReceivingFilterDetail
    {
        public bool IsValid { get => true; }

        public ReceivingMatchFilterDetail()
        {
        }

    }
}
