/*
 * Validates LPN putaway requests and pairs each matching putaway task with its target location.
 * Init runs CheckDatas immediately. CheckDatas throws a BusinessException when the list is empty,
 * when an entry lacks LPN_POSITION, LPN_ID or LOC, or when the position validation or location
 * checks fail. GetProcessData loads the putaway_task_detail rows by the requests' GUIDs. It
 * confirms that each request has a task carrying the same LPN_ID and maps each task to its
 * request's LPN_POSITION.LOC.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logger;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayTaskProcess;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Putaway
{
    public class GenerateLpnPutawayTaskProcess : IGeneratePutawayTaskProcessExtra
    {
        CrudRepositoryBase _repo;
        LocProcessor _locProcessor;
        LpnPositionValidation _lpnPositionValidation;
        List<LpnPutawayDTO> _datas;

        public GenerateLpnPutawayTaskProcess(CrudRepositoryBase repo, LocProcessor locProcessor, LpnPositionValidation lpnPositionValidation)
        {
            _repo = repo;
            _locProcessor = locProcessor;
            _lpnPositionValidation = lpnPositionValidation;
        }

        public void Init(List<LpnPutawayDTO> datas)
        {
            _datas = datas;
            CheckDatas();
        }

        private void CheckDatas()
        {
            // The null test on LPN_POSITION runs before the LOC test, so the later
            // x.LPN_POSITION.LOC access never meets a null position.
            if (_datas.IsEmpty() || _datas.Any(x => x.LPN_POSITION == null))
            {
                throw new BusinessException(C.R("上架数据不能为空"));
            }
            if (_datas.Any(x => string.IsNullOrEmpty(x.LPN_ID)))
            {
                throw new BusinessException(C.R("上架数据LPN不能为空"));
            }
            if (_datas.Any(x => string.IsNullOrEmpty(x.LPN_POSITION.LOC)))
            {
                throw new BusinessException(C.R("上架数据LPN对应的上架货位不能为空"));
            }

            _lpnPositionValidation.CheckLpnPutawayPosition(_datas);

            // Each group holds the requests for one location, and CheckLocPositionIsExists
            // receives only that location's positions. The availability check is run with the full
            // list of distinct locations.
            foreach (var loc in _datas.GroupBy(x => x.LPN_POSITION.LOC))
            {
                var locs = _datas.Select(x => x.LPN_POSITION.LOC).Distinct().ToList();
                _locProcessor.Init(locs, true);
                _locProcessor.CheckLocIsAvailable();
                _locProcessor.CheckLocPositionIsExists(loc.Key, loc.Select(x => x.LPN_POSITION).ToList());
            }
        }

        public Dictionary<putaway_task_detail, string> GetProcessData()
        {
            var guids = _datas.Select(x => x.GUID).ToList();
            // Tasks are fetched by the requests' GUIDs, so every returned task has a matching
            // request.
            List<putaway_task_detail> tasks = _repo.GetByIDs<putaway_task_detail>(x => x.GUID, guids);

            CheckTasks(tasks);

            // Each task is keyed to the location of the first request with the same GUID.
            return tasks.ToDictionary(x => x, y => _datas.FirstOrDefault(x => x.GUID == y.GUID).LPN_POSITION.LOC);
        }

        private void CheckTasks(List<putaway_task_detail> tasks)
        {
            foreach (var item in _datas)
            {
                // A request fails if no task has its GUID, or if that task's LPN_ID differs from
                // the request's LPN_ID. The first failure throws.
                var task = tasks.FirstOrDefault(x => x.GUID == item.GUID);
                if (task == null)
                {
                    throw new BusinessException(C.R("GUID【" + item.GUID + "】未匹配到上架任务"));
                }

                if (task.LPN_ID != item.LPN_ID)
                {
                    throw new BusinessException(C.R("GUID【" + item.GUID + "】对应的上架任务LPN与请求数据不一致"));
                }
            }
        }
    }
}
