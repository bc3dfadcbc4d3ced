/*
 * Declares one operation that applies an UpdateTransportInfoDTO.
 */
using SCM.WMS7.DTO.Api.Zalteza;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IZaltezaService
    {

        void UpdateTransportInfo(UpdateTransportInfoDTO transportInfoDTO);

    }
}
