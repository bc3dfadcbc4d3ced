/*
 * Carries a PLATFORM_ID and its IS_ACTIVE flag, both as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PlatformEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string PLATFORM_ID { get; set; }
    }
}
