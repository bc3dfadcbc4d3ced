/*
 * Enumerates PutawayLocGroupProvider items and also declares a parameterless Init.
 */
using System.Collections;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    /// <summary>
    /// 上架库区模式
    /// 不具有IPutawayLocGroup优先于IPutawayBack，IPutawayPassage等等接口
    /// 因为目前数据是锁当前库区获取的，
    /// </summary>
    public interface IPutawayLocGroup : IEnumerable<PutawayLocGroupProvider>
    {
        /// <summary>
        /// 初始化方法
        ///  目前来说：这个方法不能再父类中调用的，因为这个方法会查询数据库，如果多个线程在查询，会出现死锁
        /// </summary>
        void Init();

        /// <summary>
        /// Options arrive here separately, because Init takes no arguments.
        /// </summary>
        void SetPTOptions(PutawayOptions options);
    }
}
