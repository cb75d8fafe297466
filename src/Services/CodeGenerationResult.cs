using System.Collections.Generic;

namespace GrasshopperAI.Services
{
    /// <summary>
    /// Result object containing generated code and complete metadata
    /// </summary>
    public class CodeGenerationResult
    {
        public string Code { get; set; }
        public string Label { get; set; }
        public string Summary { get; set; }
        public List<string> Tags { get; set; }
        public List<string> InputParameters { get; set; }
        public List<string> OutputParameters { get; set; }
        public Dictionary<string, string> ParameterAccess { get; set; }
        public Dictionary<string, string> ParameterTypes { get; set; }
        public Dictionary<string, string> ParameterDescriptions { get; set; }
        public Dictionary<string, object> ParameterDefaultValues { get; set; }
        
        // Additional info for server registration
        public string ComponentId { get; set; }
        public string CreatorId { get; set; }
        public string ParentComponentId { get; set; }

        public CodeGenerationResult()
        {
            InputParameters = new List<string>();
            OutputParameters = new List<string>();
            ParameterAccess = new Dictionary<string, string>();
            ParameterTypes = new Dictionary<string, string>();
            ParameterDescriptions = new Dictionary<string, string>();
            ParameterDefaultValues = new Dictionary<string, object>();
            Tags = new List<string>();
        }
    }

    /// <summary>
    /// Usage information for a specific period (4h or weekly)
    /// </summary>
    public class UsagePeriod
    {
        /// <summary>
        /// Usage percentage (0-100)
        /// </summary>
        public double Percentage { get; set; }
        
        /// <summary>
        /// Seconds until quota resets
        /// </summary>
        public int ResetsIn { get; set; }
        
        /// <summary>
        /// Get formatted reset time string
        /// </summary>
        public string GetResetTimeString()
        {
            // Zero or a negative value means the reset is due, so no duration is shown.
            if (ResetsIn <= 0) return "now";
            
            var time = System.TimeSpan.FromSeconds(ResetsIn);
            
            // Only the two largest units are shown. For example, 90061 seconds gives "1d 1h", 3700
            // gives "1h 1m", 125 gives "2m", and 45 gives "45s".
            if (time.TotalDays >= 1)
                return $"{(int)time.TotalDays}d {time.Hours}h";
            if (time.TotalHours >= 1)
                return $"{(int)time.TotalHours}h {time.Minutes}m";
            if (time.TotalMinutes >= 1)
                return $"{(int)time.TotalMinutes}m";
            
            return $"{ResetsIn}s";
        }
    }

    /// <summary>
    /// Comprehensive usage information for user's plan
    /// (4-hour + weekly limits)
    /// </summary>
    public class UsageInfo
    {
        /// <summary>
        /// Whether the request is allowed
        /// </summary>
        public bool Allowed { get; set; }
        
        /// <summary>
        /// 4-hour rate limit status
        /// </summary>
        public UsagePeriod FourHours { get; set; }
        
        /// <summary>
        /// Weekly usage status
        /// </summary>
        public UsagePeriod Weekly { get; set; }
        
        /// <summary>
        /// Reason for restriction (if not allowed)
        /// </summary>
        public string Reason { get; set; }
        
        /// <summary>
        /// Usage percentage
        /// </summary>
        public double Percentage { get; set; }
        
        /// <summary>
        /// Used credits
        /// </summary>
        public int Used { get; set; }
        
        /// <summary>
        /// Total limit
        /// </summary>
        public int Limit { get; set; }
        
        /// <summary>
        /// Remaining credits
        /// </summary>
        public int Remaining { get; set; }
        
        /// <summary>
        /// Seconds until reset
        /// </summary>
        public int ResetsIn { get; set; }
    }

    /// <summary>
    /// Available plan upgrade option
    /// </summary>
    public class UpgradeOption
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Credits { get; set; }
        public int Price { get; set; }
    }
}
