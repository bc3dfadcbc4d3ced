/*
 * Converts status values into status text with the warehouse configuration of the current login
 * user. It uses the default warehouse, or else the first one, and delegates the conversion to
 * IBaseInfoService. With no warehouses, the input comes back unconverted. NonDynamicMethod keeps
 * the method out of Panda's generated dynamic API, although the class is marked DynamicWebApi.
 */
using SCM.Contract.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Modules.ConvertValue
{
    using Panda.DynamicWebApi.Attributes;
    using Panda.DynamicWebApi;
    using SCM.RoleManage.DTO;
    using SCM.WebApi.Core;
    using SCM.WebApi.Core.CommonModels;
    using Quantum.FrameWorkCore.UserSession;
    using System.Linq;

    [ClassDisplayAttribute(IsDisplay = false)]
    [DynamicWebApi]
    public class ConvertValueSvc : IDynamicWebApi
    {
        private readonly IBaseInfoService _baseInfoService;
        public ConvertValueSvc(IBaseInfoService baseInfoService)
        {
            _baseInfoService = baseInfoService;
        }

        #region WebAPI
        /// <summary>
        /// 转换状态值为状态描述
        /// </summary>
        /// <param name="properties"></param>
        /// <returns></returns>
        [NonDynamicMethodAttribute]
        public List<ConvertValueItem> GetConvertValueStatusText(List<ConvertValueItem> properties)
        {
            var loginWhList = UserContext.GetLoginUser().GetListWmsWareHouses();
            if (loginWhList != null && loginWhList.Count > 0)
            {

                //可以通过默认仓库找到对应配置
                var whInfo = loginWhList.FirstOrDefault(x => x.IS_DEFAULT == "Y");
                // No warehouse has IS_DEFAULT "Y", so the first in the list is used.
                if (whInfo == null)
                {
                    whInfo = loginWhList.FirstOrDefault();
                }
                //代码内写死，前端级联调用传进来的配置是同一个，所以封装转换类转换
                return _baseInfoService.GetConvertValueStatusText(properties, whInfo.GetConvertWhModel());
            }
            // The null-or-empty warehouse case returns the same list object with its values
            // unconverted.
            return properties;
        }
        #endregion
    }
}
