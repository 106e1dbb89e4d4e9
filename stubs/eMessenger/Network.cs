// Stand-in for the eMessenger package, which no registry serves: peer ids and topic names.
namespace eMessenger.Network;

/// <summary>
/// Its string form is 32 hex digits, so it can stand as a URI host and parses back.
/// </summary>
public readonly record struct PeerUid(Guid Value)
{
    public static PeerUid Parse(string value) => new(Guid.ParseExact(value, "N"));

    public override string ToString() => Value.ToString("N");
}

public static class Topic
{
    public static string Join(string topic, string scope) => topic + "/" + scope;
}
