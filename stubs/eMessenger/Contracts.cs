// Stand-in for the eMessenger package, which no registry serves: the contract markers that tie a
// request or event type to its topic.
namespace eMessenger.Contracts;

public interface IAskContract<TContract, TRequest, TResponse>
    where TContract : IAskContract<TContract, TRequest, TResponse>
{
    static abstract string Topic { get; }
}

public interface ISendContract<TContract, TEvent>
    where TContract : ISendContract<TContract, TEvent>
{
    static abstract string Topic { get; }
}

public interface IAskRequest<TContract, TRequest, TResponse>
    where TContract : IAskContract<TContract, TRequest, TResponse>;

public interface ISendRequest<TContract, TEvent>
    where TContract : ISendContract<TContract, TEvent>;
