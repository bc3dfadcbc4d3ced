/*
 * Pairs a list of pick ids with one quantity that is not nullable.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.CFB
{
    public class CFBCasePickDTO
    {
        public List<string> PICK_IDS { get; set; }
        public decimal QTY { get; set; }
    }
}
