/*
 * Holds a pass/fail flag and an optional message, empty by default, that report a validation
 * outcome.
 */
namespace QuanoRen.UIToolkit
{
    public class TextFieldValidationResult
    {
        public bool Success;
        public string Message;

        public TextFieldValidationResult(bool success, string message = "")
        {
            Success = success;
            Message = message;
        }
    }
}
