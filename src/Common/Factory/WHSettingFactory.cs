/*
 * Builds a WHSetting subclass by reflection from a table name, handing the source and destination
 * warehouse query DTOs to its constructor.
 */
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.WHSetting;
using System;
using System.Linq.Expressions;
using DTOEnum = SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.Service.Common.Factory
{
    public class WHSettingFactory
    {
        public static Common.WHSetting.WHSetting CreateInstance(string tableName, WHConfigQueryDTO fromwh, WHConfigQueryDTO towh)
        {
            if (!string.IsNullOrEmpty(tableName))
            {
                // For an unqualified name, Type.GetType searches only the calling assembly and the
                // core library, so a matching class elsewhere yields null.
                Type t = Type.GetType(string.Format("SCM.WMS7.Service.Common.WHSetting.{0}WHSetting", Utility.Capture(tableName)));
                if (t != null)
                {
                    // The type needs a constructor taking two WHConfigQueryDTO arguments. The as
                    // cast gives null if the type is not a WHSetting.
                    return Activator.CreateInstance(t, new object[] { fromwh, towh }) as SCM.WMS7.Service.Common.WHSetting.WHSetting;
                }
            }
            return null;

        }
    }
}
