/*
 * Pairs a model type name with the logged-in user info object.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DBill
{
    public class UdfDisplayForQueryListByUser
    {
        public string modelTypeName { get; set; }
        public Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user { get; set; }
    }
}
