using System;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 序列号拆分转换所执行的方法
    /// </summary>
    public class ExecSerialDetachingFunc
    {
        /// <summary>
        /// 转换的源单位
        /// </summary>
        public string FROM { get; set; }

        /// <summary>
        /// 转换为指定单位
        /// </summary>
        public string TO { get; set; }

        /// <summary>
        /// 拆分转换的方法
        /// </summary>
        public Action<bool> ExecFunction { get; set; }

        /// <summary>
        /// 是否反向转换（大小不一致时，转换过程偏离原数值，需进行反向转换）
        /// </summary>
        public bool Reverse { get; set; }
    }
}
