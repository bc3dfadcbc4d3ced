/*
 * Carries one outbound handover setting that starts switched on.
 */
namespace FENLARIA.WMS7.Service.Outbound
{
    public class HandoverOptions
    {
        public HandoverOptions()
        {
            // Defaults to true, so callers must set it to false to allow deletion.
            IsForbidDeleteDetailHandover = true;
        }

        /// <summary>
        /// 配置 交接清单不允许删除明细
        /// </summary>
        public bool IsForbidDeleteDetailHandover { get; set; }
    }
}
