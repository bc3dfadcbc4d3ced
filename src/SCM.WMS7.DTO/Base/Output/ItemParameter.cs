/*
 * Describes one item for a client: its codes and numbers, names and description, brand, units,
 * dimensions and price. Every field except PRICE is a string.
 */
namespace SCM.WMS7.DTO.Base.Output
{
    public class ItemParameter
    {
        public string BRAND { get; set; }
        public string CIQ_CODE { get; set; }
        public string CLIENT_CD { get; set; }
        /// <summary>
        /// GW, NW, LENGTH, WIDTH and HEIGHT are strings, so any arithmetic on them needs parsing
        /// first; only PRICE is numeric, and it is nullable.
        /// </summary>
        public string GW { get; set; }
        public string HEIGHT { get; set; }
        public string HS_CODE { get; set; }
        public string ITEM_CODE { get; set; }
        public string ITEM_DESC { get; set; }
        public string ITEM_NAME { get; set; }
        public string ITEM_NAME_EN { get; set; }
        public string ITEM_NO { get; set; }
        public string ITEM_UP { get; set; }
        public string LENGTH { get; set; }
        public string NW { get; set; }
        public decimal? PRICE { get; set; }
        public string PRICE_CIQ { get; set; }
        public string UNIT { get; set; }
        public string UNIT_CIQ { get; set; }
        public string UNIT_OR { get; set; }
        public string WIDTH { get; set; }
    }
}
