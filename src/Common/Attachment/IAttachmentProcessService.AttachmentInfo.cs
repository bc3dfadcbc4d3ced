using SCM.Configration.DTO.Edit;
using SCM.WMS7.DTO.Api.Attachment;

namespace SCM.WMS7.Service.Common.Attachment
{
    /// <summary>
    /// FillDefaultValue returns a DTO. Use the returned instance rather than assuming the argument
    /// was changed. paramKey is a params array, so any number of keys, including none, may be
    /// passed.
    /// </summary>
    public interface IAttachmentProcessService
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="moduleInfo"></param>
        void Init(ModuleInfo moduleInfo);

        /// <summary>
        /// 生成附件信息
        /// </summary>
        /// <param name="moduleInfo"></param>
        /// <returns></returns>
        AttachmentInfoEditDTO GenerateAttachMentInfo(ModuleInfo moduleInfo);

        /// <summary>
        /// 补充附件信息的默认值
        /// </summary>
        /// <param name="attachmentInfo"></param>
        /// <returns></returns>
        AttachmentInfoEditDTO FillDefaultValue(AttachmentInfoEditDTO attachmentInfo);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 按照参数key获取模块数据
        /// OrderId:OrderId
        /// </summary>
        /// <param name="module"></param>
        /// <param name="paramKey"></param>
        /// <returns></returns>
        string GetModuleDataByParamKey(string module, params object[] paramKey);
#endif
    }
}
