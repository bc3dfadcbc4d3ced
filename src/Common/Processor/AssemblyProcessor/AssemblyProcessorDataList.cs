/*
 * Input shapes for the assembly step: each work line pairs the component picks, each with the
 * quantity to consume, with the product line to create. That line's optional pack, lot and
 * inventory position replace the defaults, and its AssembledQty becomes the new line's quantity.
 */
namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    using System.Collections.Generic;

    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;

    /// <summary>
    /// 作业明细
    /// </summary>
    public class AssemblyDetailList
    {
        public Dictionary<assembly_pick_detail, decimal> Picks
        {
            get;
            set;
        }

        public AssemblyDetailInList Detail
        {
            get;
            set;
        }
    }

    /// <summary>
    /// 作业明细信息
    /// </summary>
    public class AssemblyDetailInList
    {
        public PackDetailKey PackDetailKey
        {
            get;
            set;
        }

        public LotAttributeEditDTO Lot
        {
            get;
            set;
        }

        public InvKeyDTO Inv
        {
            get;
            set;
        }

        public decimal AssembledQty
        {
            get;
            set;
        }
    }
}
