/*
 * Bundles one QcEmergencyUseEditDTO with a list of OrderIdInfo, both referenced by
 * global-qualified type names.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Command.CCInventory
{
    public class QcEmergencyUseInfo
    {
        public global::SCM.WMS7.DTO.CustomsDeclaration.SYDATEC.QcEmergencyUseEditDTO Info { get; set; }
        public List<global::SCM.WMS7.DTO.Api.OrderIdInfo> OrderIdInfos { get; set; }
    }
}
