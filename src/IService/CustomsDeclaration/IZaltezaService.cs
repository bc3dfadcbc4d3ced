/*
 * Declares a single operation that updates transport information from an UpdateTransportInfoDTO
 * and returns nothing.
 */
using SCM.WMS7.DTO.Api.Zalteza;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IZaltezaService
    {
        /// <summary>
        /// 更新运输信息
        /// </summary>
        /// <param name="transportInfoDTO"></param>
        void UpdateTransportInfo(UpdateTransportInfoDTO transportInfoDTO);
    }
}
