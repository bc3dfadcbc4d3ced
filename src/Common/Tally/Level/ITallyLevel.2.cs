/*
 * Init takes a tally request, and the parameterless Tallying returns a list of ints.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api.Request;

namespace SCM.WMS7.Service.Common.Tally.Level
{
    /// <summary>
    /// 理货层次标准接口
    /// </summary>
    public interface ITallyLevel
    {
        void Init(TallyRequestDTO request);

        /// <summary>
        /// 理货
        /// </summary>
        List<int> Tallying();
    }
}
