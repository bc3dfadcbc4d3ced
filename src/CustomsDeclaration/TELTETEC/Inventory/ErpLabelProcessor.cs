/*
 * Stores, reads and removes tt_erp_label records keyed by LPN_ID. Create fills one new entity per
 * ErpLabelDTO through Extend and inserts them as a batch through the unit-of-work wrapper.
 * GetByIDs queries them by pallet id through the repository. Delete passes each given entity to
 * the wrapper's Delete.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.DTO.General;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.TT.TELTETEC;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory
{
    public class ErpLabelProcessor
    {
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private CrudRepositoryBase _repo;
        public ErpLabelProcessor(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo)
        {
            _unitOfWorkWrap = unitOfWorkWrap;
            _repo = repo;
        }

        public void Create(List<ErpLabelDTO> data)
        {
            var ttErpLabels = new List<tt_erp_label>();
            foreach (var item in data)
            {
                var ttErpLabel = new tt_erp_label();
                ttErpLabel.Extend(item);
                ttErpLabels.Add(ttErpLabel);
            }
            // The labels are inserted together in a single call, after all of them are built.
            _unitOfWorkWrap.Insert(ttErpLabels);
        }

        public List<tt_erp_label> GetByIDs(List<string> lpnIds)
        {
            return _repo.GetByIDs<tt_erp_label>(x => x.LPN_ID, lpnIds);
        }

        public void Delete(List<tt_erp_label> datas)
        {
            foreach (var data in datas)
            {
                _unitOfWorkWrap.Delete(data);
            }
        }
    }
}
