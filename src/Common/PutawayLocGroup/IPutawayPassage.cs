using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    /// <summary>
    /// 当上架库区集里面库区来自于通道号时，从，IPutawayLocGroup读入数据，通过这个数据获得需要的通道号就可以，不需要，去相关明细数据获取
    /// </summary>
    public interface IPutawayPassage
    {
        /// <summary>
        /// 通过条件查找，最后一次通道号
        /// </summary>
        void SetCondition(QueryModel condition);

        /// <summary>
        /// 根据条件获得数据
        /// </summary>
        decimal? GetLastPassage();
    }
} 
