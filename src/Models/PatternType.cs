namespace Draveza.AI.Data.Mongodb.Models
{
    /// <summary>
    /// Pattern type for search operations
    /// </summary>
    public enum PatternType
    {
        /// <summary>
        /// Auto-detects wildcard vs regex pattern
        /// </summary>
        Auto,
        /// <summary>
        /// Uses * as wildcard (e.g. "*client*")
        /// </summary>
        Wildcard,
        /// <summary>
        /// Uses standard regex syntax
        /// </summary>
        Regex
    }
}
