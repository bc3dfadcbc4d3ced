/*
 * Refuses a receipt line when stock with a positive quantity for the same owner and pallet ID
 * already sits in another location that is not excluded.
 */
using System;
using System.Linq;
using Quantum.FrameWorkCore.DotNetCommon.Extensions;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using ReceivingStrategyEnum = SCM.WMS7.DTO.Enum.ReceivingStrategy;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyPalletUniqueLoc : ReceivingStrategyValidation
    {
        public ReceivingStrategyPalletUniqueLoc(IWmsWorkContext unity) : base(unity)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }

        private CrudRepositoryBase _repo;

        public override ReceivingStrategyEnum Strategy
        {
            get
            {
                return ReceivingStrategyEnum.PalletUniqueLoc;
            }
        }

        public override void Check()
        {
            if (Rule != null)
            {
                // Lines marked "N/A" carry no real pallet, so they are not checked.
                foreach (var lpn in Data.Where(w => w.LPN_ID != "N/A"))
                {
                    // The excluded locations are rebuilt for each line because each line may have
                    // a different owner.
                    BuildExcludeLocs(lpn.OWNER_ID);
                    var sameLocLpns = _repo.GetByQuery<SCM.WMS7.Model.Models.vinventory>(q => q.OWNER_ID == lpn.OWNER_ID && q.LPN_ID == lpn.LPN_ID && !excludeLocs.Contains(q.LOC) && q.LOC != lpn.LOC).ToList();
                    if(sameLocLpns != null && sameLocLpns.Count > 0)
                    {
                        // Rows with zero quantity elsewhere do not block the line; only a positive
                        // total does.
                        if(sameLocLpns.Sum(s => s.INV_QTY) > 0)
                        {
                            // The message names only the first other location that was found.
                            throw new BusinessException(string.Format(C.R("ReceivingStrategy_000005"), lpn.LPN_ID, sameLocLpns[0].LOC));
                        }
                    }
                }
            }
        }
    }
}
