using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar;

// Validation Rule class with the Overridden Validate() method.
// will return a ValidationResult. We also need to set the error message property.
//Setting the IsValid property of the Validate method object to false, makes the Binding invalid

public class RequiredValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        var validationResult = new ValidationResult(true, null);
        object valueToValidate = value;

        // Null is mapped to an empty string so ToString below cannot throw; null therefore fails.
        if (value == null)
        {
            valueToValidate = string.Empty;
        }

        // Only empty text is rejected: "" fails, "a" passes.
        if (valueToValidate.ToString().Length < 1)
        {
            validationResult = new ValidationResult(false, "Please enter a value");
        }
        return validationResult;
    }
}
