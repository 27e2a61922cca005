namespace QuanoRen.UI
{
    // What a field's validation found: whether it passed and the message to show when not.
    public class InputValidationResult
    {
        public bool success;
        public string message = "";
    }
}
