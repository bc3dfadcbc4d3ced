/*
 * Holds a single string, RELAY_SELECTION_ID, which stays null until a caller sets it.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class RelaySelectionRuleEditDTO
    {
        public string RELAY_SELECTION_ID { get; set; }
    }
}
