/*
 * Holds one SAP stock row. GetSapInvData fills each property, as text, from the reply element of
 * the same name, and the comparison parses CLABS and CSPEM as decimals.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.RALBENO
{
    public class SapInv
    {
        public string WERKS { get; set; }
        public string LGORT { get; set; }
        public string MATNR { get; set; }
        public string LABST { get; set; }
        public string CHARG { get; set; }
        public string CLABS { get; set; }
        /// <summary>
        /// 阻塞
        /// </summary>
        public string CSPEM { get; set; }
        public string WMS_NUMBER { get; set; }
        public string MBLNR { get; set; }
        public string RESULT { get; set; }
        public string MESSAGE { get; set; }
    }
}
