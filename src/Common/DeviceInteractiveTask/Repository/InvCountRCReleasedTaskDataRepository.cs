/*
 * Fixes the inventory count detail task-data source to detail type InvCountType.REC. All querying
 * is left to the base class.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    public class InvCountRCReleasedTaskDataRepository : InvCountDetailBaseTaskDataRepository
    {
        public InvCountRCReleasedTaskDataRepository(CrudRepositoryBase repo) : base(repo, InvCountType.REC)
        {
        }
    }
}
