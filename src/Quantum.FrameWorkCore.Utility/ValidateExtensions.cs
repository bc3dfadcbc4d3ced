// Stand-in for the maker's framework (Quantum.FrameWorkCore.Utility), which can't be had: validating a DTO
// before it is saved (item.ToValidate(...)). It lives in src/ because its result is the project's own
// SCM.WMS7.DTO.Other.ValidatorResult, which the separately built stubs cannot see.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using SCM.WMS7.DTO.Other;

namespace Quantum.FrameWorkCore.Utility
{
    public static class ValidateExtensions
    {
        /// <summary>
        /// Validates the model's data annotations: every attribute of every property when isCheckDetailAll,
        /// else the [Required] ones only. With decimalDigits, a decimal value with more decimal places than
        /// that fails too. A null model is valid.
        /// </summary>
        public static ValidatorResult ToValidate(this object model, bool isCheckDetailAll = false, int? decimalDigits = null)
        {
            var result = new ValidatorResult();
            if (model != null)
            {
                var errors = new List<ValidationResult>();
                global::System.ComponentModel.DataAnnotations.Validator.TryValidateObject(model, new ValidationContext(model), errors, isCheckDetailAll);
                foreach (var error in errors)
                {
                    var members = error.MemberNames.Any() ? error.MemberNames : new[] { string.Empty };
                    result.Validators.AddRange(members.Select(m => new FieldValidator { Field = m, ErrorMessage = error.ErrorMessage }));
                }
                if (decimalDigits.HasValue)
                {
                    foreach (var p in model.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0
                                 && (p.PropertyType == typeof(decimal) || p.PropertyType == typeof(decimal?))))
                    {
                        var value = (decimal?)p.GetValue(model);
                        if (value.HasValue && decimal.Round(value.Value, decimalDigits.Value) != value.Value)
                        {
                            result.Validators.Add(new FieldValidator { Field = p.Name, ErrorMessage = "decimal places > " + decimalDigits.Value });
                        }
                    }
                }
            }
            result.IsValid = result.Validators.Count == 0;
            return result;
        }
    }
}
