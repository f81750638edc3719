/*
 * Base class for stored entities: each new instance gets a fresh ObjectId string as Id and both
 * timestamps set to the current UTC time.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Draveza.AI.Data.Mongodb.Contracts;

namespace Draveza.AI.Data.Mongodb.Models;

/// <summary>
/// Inherited lets every derived type skip stored elements it has no member for.
/// </summary>
[BsonIgnoreExtraElements(Inherited = true)]
public abstract class BaseEntity : ITimestampedEntity
{
    [BsonId]
    [BsonRepresentation(BsonType.ObjectId)]
    public string Id { get; set; } = ObjectId.GenerateNewId().ToString();

    [BsonElement("createdAt")]
    [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [BsonElement("updatedAt")]
    [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
