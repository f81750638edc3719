namespace Draveza.AI.Data.Mongodb.Contracts
{
    /// <summary>
    /// Interface for entities that support automatic timestamp management
    /// </summary>
    public interface ITimestampedEntity
    {
        /// <summary>
        /// Creation timestamp (UTC)
        /// </summary>
        DateTime CreatedAt { get; set; }

        /// <summary>
        /// Last modification timestamp (UTC)
        /// </summary>
        DateTime UpdatedAt { get; set; }
    }
}
