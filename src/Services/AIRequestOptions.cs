using GrasshopperAI.Dev;

namespace GrasshopperAI.Services
{
    /// <summary>
    /// AI generation request options
    /// </summary>
    public class AIRequestOptions
    {
        /// <summary>
        /// Create from UnifiedPlanariaAttributes
        /// </summary>
        public static AIRequestOptions FromAttributes(UnifiedPlanariaAttributes attributes)
        {
            // A null attributes object, or a null ThinkingMode, both fall back to "medium",
            // matching the property's default value.
            return new AIRequestOptions
            {
                ThinkingMode = attributes?.ThinkingMode ?? "medium"
            };
        }
        
        /// <summary>
        /// Default options
        /// </summary>
        public static AIRequestOptions Default => new AIRequestOptions();
        
        /// <summary>
        /// Thinking mode
        /// </summary>
        public string ThinkingMode { get; set; } = "medium";
    }
}
