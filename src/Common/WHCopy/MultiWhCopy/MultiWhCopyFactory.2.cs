/*
 * Creates an ICopy implementation by table name through CommonMethod.MakeInstance, forwarding objs
 * unchanged.
 */
namespace SCM.WMS7.Service.Common.WHCopy.MultiWhCopy
{
    /// <summary>
    /// 各模块的Copy实现工厂（分布式处理多WH之间的数据复制）
    /// </summary>
    public class MultiWhCopyFactory
    {
        #region 多WH，新复制方式

        /// <summary>
        /// 创建实例
        /// <param name="tblName">主档表名</param>
        /// </summary>
        public static ICopy CreateInstance(string tblName, params object[] objs)
        {
            // A null or empty name returns null without attempting creation, so callers must check
            // for null.
            if (string.IsNullOrEmpty(tblName))
            {
                return null;
            }

            var copyImplObj = CommonMethod.MakeInstance<ICopy>(null, tblName, "Copy", objs);
            // A null from MakeInstance is also passed back as null.
            if (copyImplObj == null)
            {
                return null;
            }

            return copyImplObj;
        }
        #endregion

    }
}
