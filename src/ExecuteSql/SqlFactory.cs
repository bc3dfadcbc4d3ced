/*
 * Picks the database-specific implementation of a SQL interface. It reads the warehouse's database
 * type and resolves T by that name in upper case, so "mysql" becomes "MYSQL".
 */
using System;
using SCM.WMS7.Service.IService;
using SCM.Contract.Common;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.ExecuteSql
{
    /// <summary>
    /// 根据WMS数据库类型创建对应的SQL实现类实例
    /// </summary>
    public class SqlFactory
    {
        public static T CreateInstance<T>(IWmsWorkContext unity) where T : class
        {
            string dataBase = null;
            WHConfigQueryDTO wH = CommonMethod.GetWh(unity);
            if (wH != null && !string.IsNullOrEmpty(wH.WH_DATABASE_TYPE))
            {
                dataBase = wH.WH_DATABASE_TYPE;
            }
            else
            {
                // Reached when GetWh gives no warehouse or an empty type. If this also yields no
                // value, ToUpper below throws.
                dataBase = CommonHelper.GetWarehouseFromSession().WH_DATABASE_TYPE;
            }
            return unity.Resolve<T>(dataBase.ToUpper());
        }
    }
}
