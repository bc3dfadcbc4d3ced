/*
 * Always returns a new DefaultCopyConfig over the given repository; callers still call Init with a
 * module id.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7.IService.Copy;

namespace SCM.WMS7.Service.Copy.CopyConfig
{
    /// <summary>
    /// 默认的 复制配置
    /// </summary>
    public class CreateCopyConfigFactory
    {
        public static ICopyConfig CreateInstance(CrudRepositoryBase repo)
        {
            return new DefaultCopyConfig(repo);
        }
    }
}
