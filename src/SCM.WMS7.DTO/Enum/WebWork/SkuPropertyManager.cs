/*
 * Declares an empty SKU property manager class with no members.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class SkuPropertyManager
    {
    }
}
