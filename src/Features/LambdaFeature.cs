/*
 * Adapts a delegate into a feature handler with a given name, and Execute forwards the input to
 * the delegate.
 */
using CynoDex.Configuration.Client;

namespace CynoDex.Configuration.Features;
internal class LambdaFeature : IEffortlessFeatureHandler
{
    private Func<string, Task<string>> lambda;

    public LambdaFeature(string name, Func<string, Task<string>> lambda)
    {

        this.lambda = lambda;
        Name = name;
    }

    public string Name { get; }
    /// <summary>
    /// A synchronous delegate is wrapped in a completed task, so both forms share one execution
    /// path.
    /// </summary>
    public LambdaFeature(string name, Func<string, string> lambda) : this(name, input => Task.FromResult(lambda(input))) {}
    public Task<string> Execute(string input) => lambda(input);
}
