/*
 * Pairs an error flag with a message, stored as given, and nothing ties the flag to the message's
 * content.
 */
namespace GrasshopperAI.Generation
{
    public class CompilationErrorResult
    {
        public bool HasErrors { get; set; }
        public string ErrorMessage { get; set; }

        public CompilationErrorResult(bool hasErrors, string errorMessage)
        {
            HasErrors = hasErrors;
            ErrorMessage = errorMessage;
        }
    }
}
