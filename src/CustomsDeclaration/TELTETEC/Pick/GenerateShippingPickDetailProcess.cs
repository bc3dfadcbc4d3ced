/*
 * Loads and checks the shipping pick detail rows named by a batch of LPN pick requests. The public
 * Init stores the requests and passes their distinct PICK_IDs to the private Init overload.
 * GetProcessData queries the rows whose PICK_ID is in that list, checks every request against
 * them, and returns each row mapped to its ALLOCATED_QTY.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Pick
{
    public class GenerateShippingPickDetailProcess : IGenerateShippingPickDetailProcess
    {
        CrudRepositoryBase _repo;

        List<string> _pickIds;
        List<LpnPickDTO> _datas;

        public GenerateShippingPickDetailProcess(CrudRepositoryBase repo)
        {
            _repo = repo;
        }

        private void Init(List<string> pickIds)
        {
            _pickIds = pickIds;
        }

        public void Init(List<LpnPickDTO> datas)
        {
            _datas = datas;
            // Distinct keeps each PICK_ID once in the query list when several requests name the
            // same pick.
            Init(datas.Select(x => x.PICK_ID).Distinct().ToList());
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            var tasks = _repo.GetByQuery<shipping_pick_detail>(x => _pickIds.Contains(x.PICK_ID), true);

            // Checks run before the dictionary is built, so a failing request throws and nothing
            // is returned.
            CheckTasks(tasks);

            return tasks.ToDictionary(x => x, y => y.ALLOCATED_QTY.Value);
        }

        private void CheckTasks(List<shipping_pick_detail> tasks)
        {
            foreach (var item in _datas)
            {
                // Each request must find a row with its PICK_ID, and that row's LPN_ID must equal
                // the request's LPN_ID. The first request that fails either test throws.
                var task = tasks.FirstOrDefault(x => x.PICK_ID == item.PICK_ID);
                if (task == null)
                {
                    throw new BusinessException(C.R("GUID【" + item.PICK_ID + "】未匹配到拣货任务"));
                }

                if (task.LPN_ID != item.LPN_ID)
                {
                    throw new BusinessException(C.R("GUID【" + item.PICK_ID + "】对应的拣货任务LPN与请求数据不一致"));
                }
            }
        }
    }
}
