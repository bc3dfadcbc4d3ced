/*
 * Holds a Disabled flag and a nullable Type, so Type can be true, false or unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class UserAuthorityOption
    {
        public bool Disabled { get; set; }
        public bool? Type { get; set; }
    }
}
