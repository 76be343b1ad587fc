namespace Selvaria.Logging.Models
{
    /// <summary>
    /// Log filter class.
    /// </summary>
    public class LogFilter
    {
        /// <summary>
        /// Filter string, can be per class, category.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        
        /// <summary>
        /// Log level, use Microsoft.Extension.Log.LogLevel as value.
        /// </summary>
        public string Level { get; set; } = string.Empty;
    }
}
