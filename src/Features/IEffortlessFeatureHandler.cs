namespace CynoDex.Configuration.Features;

public interface IEffortlessFeatureHandler
{
    /// <summary>
    /// Användaren triggare med ex: !OFFLINE
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Runs the named command with the user's input; the reply may be null.
    /// </summary>
    Task<string?> Execute(string input);
}
