using SCM.WMS7.DTO.Proc;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    /// <summary>
    /// A.判断组件，没有则不进行数据匹配，避免查询数据库
    /// </summary>
    public interface IConstraintMatchData
    {
        /// <summary>
        /// 初始化规则并数据序列化
        /// </summary>
        /// <param name="dataRegister"></param>
        void Init(ITableDataProvide dataRegister);

        /// <summary>
        /// 是否匹配
        /// </summary>
        /// <param name="id"></param>
        /// <param name="dataRegister"></param>
        /// <returns></returns>
        bool IsMatch(string id, ITableDataProvide dataRegister);

        /// <summary>
        /// 是否匹配
        /// </summary>
        /// <param name="constraintId"></param>
        /// <returns></returns>
        bool IsMatch(string constraintId);

    }
    /// <summary>
    /// Both SetDataDefault overloads are generic per call. The second also takes a module name and
    /// key parameters. InitDataRegister takes the same ITableDataProvide type as
    /// IConstraintMatchData.Init.
    /// </summary>
    public interface IDataDefaultProcessor
    {
     
     
        /// <summary>
        /// 2.提供规则预先匹配
        /// </summary>
        /// <param name="setting"></param>
        void InitRule(List<DataDefaultConfigSetting> setting);

        /// <summary>
        /// 1.提供匹配规则预先匹配处理
        /// </summary>
        /// <param name="item"></param>
        void SetDataDefault<T>(T item);

        /// <summary>
        /// // 1.提供匹配规则预先匹配处理
        /// </summary>
        void SetDataDefault<T>(string module, object[] paramkey, T item);

        /// <summary>
        /// 3.提供默认数据写入器初始化
        /// </summary>
        void InitDataRegister(ITableDataProvide dataRegister);
    }
}
