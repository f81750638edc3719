// Stand-in for a MongoDB server, for this project's tests and example only: the query filters
// that the library and its callers send (equality, $in, regular expressions, comparisons,
// $ne, $and, $or), evaluated against stored documents.
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoStub;

public static class Filter
{
    public static bool Matches(BsonDocument doc, BsonDocument filter) => filter.All(e => e.Name switch
    {
        "$and" => e.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument)),
        "$or" => e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
        _ => FieldMatches(Lookup(doc, e.Name), e.Value)
    });

    /// <summary>
    /// Dotted paths here descend only through embedded documents, so a path through an array field
    /// gives null; MongoDB also looks inside array elements for such paths.
    /// </summary>
    private static BsonValue? Lookup(BsonDocument doc, string path)
    {
        BsonValue? value = doc;
        foreach (var part in path.Split('.'))
        {
            value = value is BsonDocument d && d.TryGetValue(part, out var v) ? v : null;
        }
        return value;
    }

    private static bool FieldMatches(BsonValue? value, BsonValue condition)
    {
        if (condition is not BsonDocument ops || ops.ElementCount == 0 || !ops.GetElement(0).Name.StartsWith('$'))
        {
            return Equal(value, condition);
        }

        // Operators outside this list, such as $exists, $nin or $not, throw BadValue here, though
        // MongoDB accepts them.
        return ops.All(op => op.Name switch
        {
            "$eq" => Equal(value, op.Value),
            "$ne" => !Equal(value, op.Value),
            "$in" => op.Value.AsBsonArray.Any(x => Equal(value, x)),
            "$gt" => Compare(value, op.Value) > 0,
            "$gte" => Compare(value, op.Value) >= 0,
            "$lt" => Compare(value, op.Value) < 0,
            "$lte" => Compare(value, op.Value) <= 0,
            "$regex" => RegexMatches(value, op.Value is BsonRegularExpression re ? re.Pattern : op.Value.AsString,
                op.Value is BsonRegularExpression r && r.Options != "" ? r.Options : ops.GetValue("$options", "").AsString),
            "$options" => true,
            _ => throw new StubException(2, "BadValue", $"unknown operator: {op.Name}")
        });
    }

    // A missing field equals null; an array field matches when one of its elements does.
    private static bool Equal(BsonValue? value, BsonValue expected)
    {
        if (expected is BsonRegularExpression re) return RegexMatches(value, re.Pattern, re.Options);
        if (value is BsonArray array && expected is not BsonArray && array.Any(e => Same(e, expected))) return true;
        return Same(value ?? BsonNull.Value, expected);
    }

    private static bool Same(BsonValue a, BsonValue b) =>
        a.IsNumeric && b.IsNumeric ? a.ToDouble() == b.ToDouble() : a.Equals(b);

    // Values of different kinds never compare, so a range on a number skips strings and missing fields.
    private static int? Compare(BsonValue? a, BsonValue b)
    {
        if (a == null) return null;
        if (a.IsNumeric && b.IsNumeric) return a.ToDouble().CompareTo(b.ToDouble());
        return a.BsonType == b.BsonType ? a.CompareTo(b) : null;
    }

    private static bool RegexMatches(BsonValue? value, string pattern, string options)
    {
        var regexOptions = RegexOptions.None;
        if (options.Contains('i')) regexOptions |= RegexOptions.IgnoreCase;
        if (options.Contains('m')) regexOptions |= RegexOptions.Multiline;
        if (options.Contains('s')) regexOptions |= RegexOptions.Singleline;
        if (options.Contains('x')) regexOptions |= RegexOptions.IgnorePatternWhitespace;
        Regex regex;
        try
        {
            regex = new Regex(pattern, regexOptions);
        }
        catch (ArgumentException ex)
        {
            throw new StubException(51091, "Location51091", $"Regular expression is invalid: {ex.Message}");
        }
        return value is BsonString s ? regex.IsMatch(s.Value)
            : value is BsonArray array && array.OfType<BsonString>().Any(e => regex.IsMatch(e.Value));
    }
}

public class StubException(int code, string codeName, string message) : Exception(message)
{
    public BsonDocument ToReply() => new() { { "ok", 0 }, { "errmsg", Message }, { "code", code }, { "codeName", codeName } };
}
