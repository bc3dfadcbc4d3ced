/*
 * Holds message templates for validation errors, each taking one format argument, {0}, which is
 * the field's display name.
 */
namespace SCM.WMS7.Service
{
    public class ErrMsgTemplate
    {
        /// <summary>
        /// 存在性校验模板{0}:字段中文名
        /// </summary>
        public const string NotExist = "[{0}],不能为空!";

        /// <summary>
        /// 状态校验模板{0}:字段中文名
        /// </summary>
        public const string NotOpenStatusOperationIsNotAllowed = "[{0}],非开放状态不允许进行操作";

        /// <summary>
        /// 存在性校验模板{0}:字段中文名
        /// </summary>
        public const string NotExistOrRemoved = "[{0}],数据不存在或已删除";
    }
}
