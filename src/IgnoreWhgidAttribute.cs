/*
 * Declares two attributes. One has no members. The other, ModuleAttribute, can be put only on
 * classes and holds a module name and a DTO type name.
 */
using System;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 无需验证WHEGID的特性标签，用在Action上以便更新非本仓库数据。
    /// </summary>
    public class IgnoreWhgidAttribute : Attribute
    {

    }
    /// <summary>
    /// 用于动态API的特性标签
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleAttribute : Attribute
    {
        readonly string name;

        /// <summary>
        /// 模块名称
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// DTO数据类型
        /// </summary>
        public string DTOType { get; private set; }


        /// <summary>
        /// 接口特性标签参数
        /// </summary>
        /// <param name="name">模块名称，不能出现“WebApi”、各种动词等关键字</param>
        /// <param name="dtoType">DTO类型名称，默认同模块名称</param>
        public ModuleAttribute(string name, string dtoType = null)
        {
            this.name = name;
            this.DTOType = dtoType;
            // A null or empty dtoType falls back to the module name: new ModuleAttribute("Sku")
            // gives a DTOType of "Sku".
            if (string.IsNullOrEmpty(dtoType))
            {
                this.DTOType = name;
            }
        }

    }
}
