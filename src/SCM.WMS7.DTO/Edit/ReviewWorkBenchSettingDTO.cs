/*
 * Pairs a USER_ID with that user's SettingPageConfig for the work bench.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReviewWorkBenchSettingDTO
    {
        public ReviewWorkBenchSettingPageConfig SettingPageConfig { get; set; }
        public string USER_ID { get; set; }
    }
}
