/*
 * Declares a single replenishment run keyed by a replenishment template id.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Inv
{
    public interface IOrderReplenishment
    {
        void Execute(string replenishmentTemplateId);
    }
}
