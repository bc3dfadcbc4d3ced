namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    /// <summary>
    /// One pallet moved whole: from LOC to TO_LOC, with the quantity it carries.
    /// </summary>
    public class WholeLpnMoveDTO
    {
        public string LOC { get; set; }

        public string TO_LOC { get; set; }

        public string LPN_ID { get; set; }

        public decimal MOVE_QTY { get; set; }
    }
}
