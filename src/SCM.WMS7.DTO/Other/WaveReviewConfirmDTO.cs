/*
 * Carries a list of pick ids to confirm; null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WaveReviewConfirmDTO
    {
        public List<string> PickIds { get; set; }
    }
}
