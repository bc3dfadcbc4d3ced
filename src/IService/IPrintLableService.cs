/*
 * Defines one call that takes a print label query DTO and returns a filled print label DTO;
 * callers depend only on this contract.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface IPrintLableService
    {
        /// <summary>
        /// 根据打印PDFQuery填充打印面单DTO
        /// </summary>
        /// <param name="printLableDTO">打印PDFQuery</param>
        /// <returns>打印面单DTO</returns>
        PrintLableDTO GetPrintLableDTO(PrintLableQueryDTO printLableDTO);
    }
}
