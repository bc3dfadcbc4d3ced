/*
 * Declares one member that takes dynamic rows and three strings and returns dynamic rows, so row
 * shape is checked only at runtime.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ICustomizedImport
    {
        /// <summary>
        /// 根据导入方式定制
        /// </summary>
        /// <param name="importType"></param>
        /// <returns></returns>
        List<dynamic> ImportExcute(List<dynamic> listObject, string importType, string templateId, string id);

    }
}
