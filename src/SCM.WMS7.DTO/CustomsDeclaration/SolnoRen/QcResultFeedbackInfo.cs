/*
 * QC feedback for one QC id and external receipt, with a list of QcDetailResultDTO entries, one
 * per line.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class QcResultFeedbackInfo
    {
        public List<QcDetailResultDTO> Details { get; set; }
        public string ExternalReceiptId { get; set; }
        public string QcId { get; set; }
    }
}
