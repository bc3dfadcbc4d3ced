/*
 * Holds a Disabled flag, a nullable IsLimitTaskNum and a license Type; Type is not nullable, so an
 * unset one reads as the enum's zero value.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class UserLisenseOption
    {
        public bool Disabled { get; set; }
        public bool? IsLimitTaskNum { get; set; }
        public global::SCM.WMS7.DTO.Enum.UserLisenseType Type { get; set; }
    }
}
