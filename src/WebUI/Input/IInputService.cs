using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.UDF;
using System.Reflection;

namespace SCM.WMS7.Service.WebUI.Input
{
    /// <summary>
    /// Builds an edit-form input from the DTO edit attribute and the UDF display settings.
    /// </summary>
    public interface IInputService
    {
        /// <summary>
        /// 注册来源字段
        /// </summary>
        /// <param name="propertyInfo"></param>
        void RegisterSource(PropertyInfo propertyInfo);

        /// <summary>
        /// 改变类型
        /// </summary>
        void ChangeType();



        /// <summary>
        /// 构造初始化
        /// </summary>
        /// <param name="dTOEditAttribute">DTO编辑属性</param>
        /// <param name="udfDisplayFor">UDF控件属性</param>
        void Init(DTOEditAttribute dTOEditAttribute, UdfDisplayForEdit udfDisplayFor);
    }
}
