using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DbContextFactory
{
    /// <summary>
    /// Public库连接切换工厂
    /// </summary>
    public interface IPublicSwitchDbContextFactory
    {
        /// <summary>
        /// 切换链接
        /// </summary>
        /// <param name="whModel"></param>
        void Switch(wh_config whModel);
    }
}
