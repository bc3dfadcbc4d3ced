/*
 * Holds two objects of the same QcInputDetailHistoryDTO type, named SAVE_DATA and SEARCH_DATA;
 * both start null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class QCConfirmDTO
    {
        public global::SCM.WMS7.DTO.Edit.QcInputDetailHistoryDTO SAVE_DATA { get; set; }
        public global::SCM.WMS7.DTO.Edit.QcInputDetailHistoryDTO SEARCH_DATA { get; set; }
    }
}
