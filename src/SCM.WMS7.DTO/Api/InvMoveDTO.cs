/*
 * Describes one inventory move order. It has header fields such as ORDER_ID, ORDER_TYPE,
 * START_DATE and the move type, mode and reason codes, ten MoveUdf text slots, and the lines to
 * move. Lines can arrive in two shapes: DETAILS holds InvMoveDetailDTO and invmovedetailList holds
 * the slimmer InvMoveDetailsDTO, and both are null until assigned.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class InvMoveDTO
    {
        public string ATTR1 { get; set; }
        public string ATTR2 { get; set; }
        public string CUSTOMER { get; set; }
        public string DELIVERY_TERM { get; set; }
        public List<InvMoveDetailDTO> DETAILS { get; set; }
        /// <summary>
        /// IsGenrateTask is a string, not a bool, so its on and off values are whatever text the
        /// caller uses.
        /// </summary>
        public string IsGenrateTask { get; set; }
        public DateTime? LAST_MOD_DATE { get; set; }
        public string MOD_ID { get; set; }
        public string MoveUdf1 { get; set; }
        public string MoveUdf10 { get; set; }
        public string MoveUdf2 { get; set; }
        public string MoveUdf3 { get; set; }
        public string MoveUdf4 { get; set; }
        public string MoveUdf5 { get; set; }
        public string MoveUdf6 { get; set; }
        public string MoveUdf7 { get; set; }
        public string MoveUdf8 { get; set; }
        public string MoveUdf9 { get; set; }
        public string ORDER_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        public DateTime? START_DATE { get; set; }
        public string externalMoveId { get; set; }
        public string externalMoveId2 { get; set; }
        /// <summary>
        /// Kept apart from DETAILS; nothing in this type keeps the two lists in step.
        /// </summary>
        public List<InvMoveDetailsDTO> invmovedetailList { get; set; }
        public string moveModeSc { get; set; }
        public string moveReasonDescr { get; set; }
        public string moveReasonSc { get; set; }
        public string moveTypeSc { get; set; }
        public string ownerid { get; set; }
        public string serviceType { get; set; }
    }
}
