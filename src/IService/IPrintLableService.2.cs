using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 打印标签公共服务
    /// </summary>
    public interface IPrintLableService
    {
        /// <summary>
        /// 获取打印标签公共数据
        /// </summary>
        /// <returns></returns>
        PrintLableDTO GetPrintLableDTO(PrintLableQueryDTO printLableDTO);

    }
}
