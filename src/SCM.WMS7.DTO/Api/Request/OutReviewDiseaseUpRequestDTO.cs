/*
 * Carries an outbound review request: the disease types, the identified order, per-item disease
 * info records, a scan id and a target location.
 */
using SCM.WMS7.DTO.CustomsDeclaration.QUARETOR;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class OutReviewDiseaseUpRequestDTO
    {
        public List<string> DiseaseTypes { get; set; }
        public global::SCM.WMS7.DTO.Api.Request.OutReviewOrderIdInfo OrderIdInfo { get; set; }
        public List<OutReviewDiseaseUpInfo> OutReviewDiseaseUpInfos { get; set; }
        public string ScanId { get; set; }
        public string ToLoc { get; set; }
    }
}
