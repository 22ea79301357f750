// Stand-in for the VALRELIO runtime platform: validation of metadata objects by the rules on their
// properties (System.ComponentModel.DataAnnotations), with the engine at hand for references.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using VALRELIO.Runtime.Metadata.Engine;
using Result = VALRELIO.Runtime.Validation.ValidationResult;

namespace VALRELIO.Runtime.Metadata.Validation
{
    /// <summary>The value, where given, is the full name of an object of the same engine.</summary>
    public class MetadataReferenceAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext context)
        {
            var engine = (IMetadataEngine)context.Items["Engine"];
            if (value == null || engine.GetFullNames().Contains((string)value)) { return ValidationResult.Success; }
            return new ValidationResult("The metadata object '" + value + "' that " + context.MemberName + " refers to does not exist.");
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Validation.ValidatorUtils
{
    public static class MetadataValidationUtils
    {
        /// <summary>One result for each rule that a property of the object breaks.</summary>
        public static List<Result> ValidateFromAttributes(object metadata, IMetadataEngine engine)
        {
            var results = new List<Result>();
            var items = new Dictionary<object, object> { { "Engine", engine } };
            foreach (PropertyInfo property in metadata.GetType().GetProperties())
            {
                foreach (ValidationAttribute rule in property.GetCustomAttributes(typeof(ValidationAttribute), true))
                {
                    var context = new ValidationContext(metadata, null, items) { MemberName = property.Name, DisplayName = property.Name };
                    var failure = rule.GetValidationResult(property.GetValue(metadata, null), context);
                    if (failure != null)
                    {
                        results.Add(new Result(rule.GetType().Name.Replace("Attribute", ""), new VALRELIO.Runtime.Validation.ValidationUri(property.Name), failure.ErrorMessage));
                    }
                }
            }
            return results;
        }
    }
}

namespace VALRELIO.Runtime.Validation
{
    public class ValidationResult
    {
        public ValidationResult(string type, ValidationUri uri, string message)
        {
            Type = type;
            ValidationUri = uri;
            Message = message;
        }

        /// <summary>The rule that was broken.</summary>
        public string Type { get; private set; }
        public ValidationUri ValidationUri { get; private set; }
        public string Message { get; private set; }
    }

    public class ValidationUri
    {
        public ValidationUri(string key)
        {
            Key = key;
        }

        /// <summary>The path of the node that failed.</summary>
        public string Key { get; private set; }
    }
}
