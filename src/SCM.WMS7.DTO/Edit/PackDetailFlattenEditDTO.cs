/*
 * Holds a pack's dimensions flattened into ten numbered slots per measure, keyed by PACK_ID:
 * LENGTH1 to LENGTH10, WIDTH1 to WIDTH10 and HEIGHT1 to HEIGHT10. Every slot is a nullable
 * decimal, so an unused slot stays null rather than 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PackDetailFlattenEditDTO
    {
        public string PACK_ID { get; set; }
        /// <summary>
        /// Slots line up across measures by their number, so LENGTH2, WIDTH2 and HEIGHT2 share
        /// index 2. There is no slot 11, so at most ten sets fit.
        /// </summary>
        public decimal? LENGTH1 { get; set; }
        public decimal? LENGTH2 { get; set; }
        public decimal? LENGTH3 { get; set; }
        public decimal? LENGTH4 { get; set; }
        public decimal? LENGTH5 { get; set; }
        public decimal? LENGTH6 { get; set; }
        public decimal? LENGTH7 { get; set; }
        public decimal? LENGTH8 { get; set; }
        public decimal? LENGTH9 { get; set; }
        public decimal? LENGTH10 { get; set; }
        public decimal? WIDTH1 { get; set; }
        public decimal? WIDTH2 { get; set; }
        public decimal? WIDTH3 { get; set; }
        public decimal? WIDTH4 { get; set; }
        public decimal? WIDTH5 { get; set; }
        public decimal? WIDTH6 { get; set; }
        public decimal? WIDTH7 { get; set; }
        public decimal? WIDTH8 { get; set; }
        public decimal? WIDTH9 { get; set; }
        public decimal? WIDTH10 { get; set; }
        public decimal? HEIGHT1 { get; set; }
        public decimal? HEIGHT2 { get; set; }
        public decimal? HEIGHT3 { get; set; }
        public decimal? HEIGHT4 { get; set; }
        public decimal? HEIGHT5 { get; set; }
        public decimal? HEIGHT6 { get; set; }
        public decimal? HEIGHT7 { get; set; }
        public decimal? HEIGHT8 { get; set; }
        public decimal? HEIGHT9 { get; set; }
        public decimal? HEIGHT10 { get; set; }
    }
}
