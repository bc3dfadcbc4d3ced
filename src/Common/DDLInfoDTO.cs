using System;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 来一份(DEVELOP I/L/N -开发编程者) (DDL Info-获取）
    /// ddl信息.
    /// </summary>
    public class DDLInfoDTO
    {
        /// <summary>
        /// 获取或设置值 (Gets or sets the value of the table).
        /// .
        /// </summary>
        /// <value>
        /// The table.
        /// </value>
        public Type Table { get; set; }
        /// <summary>
        /// 获取或设置值 (Gets or sets the value of the field).
        /// .
        /// </summary>
        /// <value>
        /// The field.
        /// </value>
        public PropertyInfo Field { get; set; }
    }
}
