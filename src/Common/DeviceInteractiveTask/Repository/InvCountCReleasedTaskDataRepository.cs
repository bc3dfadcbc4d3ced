/*
 * Fixes the inventory count detail task-data source to detail type InvCountType.FST. All querying
 * is left to the base class.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    public class InvCountCReleasedTaskDataRepository : InvCountDetailBaseTaskDataRepository
    {
        public InvCountCReleasedTaskDataRepository(CrudRepositoryBase repo) : base(repo, InvCountType.FST)
        {
        }
    }
}
