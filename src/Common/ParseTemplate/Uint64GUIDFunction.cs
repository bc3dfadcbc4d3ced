/*
 * Returns a new number on each call: the first 8 bytes of a new Guid read as an unsigned 64-bit
 * integer, in decimal.
 */
using System;

namespace SCM.WMS7.Service.Common.ParseTemplate
{
    public class Uint64GUIDFunction : ISystemFunction
    {
       
        public String GetData()
        {
            return BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0).ToString();
        }
    }
}
