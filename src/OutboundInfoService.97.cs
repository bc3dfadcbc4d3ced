using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService
    {
        /// <summary>
        /// 根据实际交接的包裹明细更新运单号: the waybill number handed over is written on the wave pick task detail with
        /// that GUID and committed at once, as the carrier flow commits each waybill it gets.
        /// </summary>
        public void UpdatePickTaskDetailBiiNo(string guid, string wayBillNo)
        {
            var detail = _repo.GetByID<wave_pick_task_detail>(guid);
            detail.WAYBILL_NO = wayBillNo;
            _repo.Update(detail);
            _unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
        }
    }
}
