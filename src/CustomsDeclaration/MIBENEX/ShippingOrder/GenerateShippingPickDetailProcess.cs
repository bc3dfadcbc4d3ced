/*
 * Turns pick IDs and quantities supplied by the caller into a map from each stored pick detail to
 * the quantity to pick. SetData must run before GetProcessData, which loads the details by ID and
 * checks each quantity against that detail's ALLOCATED_QTY.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.MIBENEX;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder
{
    public class GenerateShippingPickDetailProcess : IGenerateShippingPickDetailProcess
    {
        private CrudRepositoryBase _repo;


        public GenerateShippingPickDetailProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }
        public List<PickAndShipDTO> _datas;

        public void SetData(List<PickAndShipDTO> datas)
        {
            _datas = datas;
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            List<string> ids = (from x in _datas
                                select x.PickId).ToList();
            // IDs with no stored detail produce no entry and raise no error; only the details that
            // were loaded are checked.
            List<shipping_pick_detail> pickDetails = _repo.GetByIDs((shipping_pick_detail x) => x.PICK_ID, ids, false);
            Dictionary<shipping_pick_detail, decimal> dicDatas = new Dictionary<shipping_pick_detail, decimal>();
            foreach (shipping_pick_detail pickDetail in pickDetails)
            {
                // If the input repeats a PickId, only the first entry's quantity is used.
                PickAndShipDTO data = _datas.FirstOrDefault((PickAndShipDTO x) => x.PickId == pickDetail.PICK_ID);
                if (data == null)
                {
                    throw new BusinessException("分配明细" + pickDetail.PICK_ID + "不存在或已删除");
                }
                // A null ALLOCATED_QTY makes this comparison false, so the quantity is accepted.
                if (data.PickQty > pickDetail.ALLOCATED_QTY)
                {
                    throw new BusinessException("拣货量大于剩余未拣货量");
                }
                dicDatas.Add(pickDetail, data.PickQty);
            }
            return dicDatas;
        }
    }
}
