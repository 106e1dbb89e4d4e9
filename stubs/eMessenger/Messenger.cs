// Stand-in for the eMessenger package, which no registry serves: an in-process bus that the
// messengers of several hosts share. Every message crosses it as JSON, as it would cross a wire.
using System.Runtime.CompilerServices;
using System.Text.Json;
using eMessenger.Contracts;
using eMessenger.Network;

namespace eMessenger;

public sealed class MessagingContext
{
    public PeerUid OwnId { get; } = new(Guid.NewGuid());
}

public interface IMessenger
{
    Task<IRegistrationToken> AnswerAsync<TRequest, TResponse>(string key, Func<TRequest, ValueTask<TResponse>> action);

    Task<IRegistrationToken> ListenAsync<TEvent>(string key, Action<TEvent> action);

    AwaitableResponse<TResponse> AskAsync<TContract, TRequest, TResponse>(IAskRequest<TContract, TRequest, TResponse> request)
        where TContract : IAskContract<TContract, TRequest, TResponse>;

    AwaitableResponse<TResponse> AskAsync<TContract, TRequest, TResponse>(string key, IAskRequest<TContract, TRequest, TResponse> request)
        where TContract : IAskContract<TContract, TRequest, TResponse>;

    Task SendAsync<TContract, TEvent>(ISendRequest<TContract, TEvent> value)
        where TContract : ISendContract<TContract, TEvent>;

    void Send<TEvent>(string key, TEvent value);
}

/// <summary>
/// The topics of one process: an ask reaches every answerer on its exact topic, a send every
/// listener.
/// </summary>
public sealed class MessageBus
{
    private readonly List<Subscription> _subscriptions = [];

    internal IRegistrationToken Add(Subscription subscription)
    {
        lock (_subscriptions) _subscriptions.Add(subscription);
        return new RegistrationToken(() => { lock (_subscriptions) _subscriptions.Remove(subscription); });
    }

    internal Subscription[] Find(string topic, bool answers)
    {
        lock (_subscriptions) return [.. _subscriptions.Where(x => x.Topic == topic && x.Answers == answers)];
    }

    internal sealed class Subscription(string topic, bool answers, Func<string, Task<string>> handle)
    {
        public string Topic { get; } = topic;
        public bool Answers { get; } = answers;
        public Func<string, Task<string>> Handle { get; } = handle;
    }
}

public sealed class Messenger(MessageBus bus) : IMessenger
{
    public Task<IRegistrationToken> AnswerAsync<TRequest, TResponse>(string key, Func<TRequest, ValueTask<TResponse>> action)
        => Task.FromResult(bus.Add(new(key, true,
            async json => JsonSerializer.Serialize(await action(JsonSerializer.Deserialize<TRequest>(json)!)))));

    public Task<IRegistrationToken> ListenAsync<TEvent>(string key, Action<TEvent> action)
        => Task.FromResult(bus.Add(new(key, false, json =>
        {
            action(JsonSerializer.Deserialize<TEvent>(json)!);
            return Task.FromResult(json);
        })));

    public AwaitableResponse<TResponse> AskAsync<TContract, TRequest, TResponse>(IAskRequest<TContract, TRequest, TResponse> request)
        where TContract : IAskContract<TContract, TRequest, TResponse>
        => AskAsync(TContract.Topic, request);

    public AwaitableResponse<TResponse> AskAsync<TContract, TRequest, TResponse>(string key, IAskRequest<TContract, TRequest, TResponse> request)
        where TContract : IAskContract<TContract, TRequest, TResponse>
    {
        var json = JsonSerializer.Serialize((TRequest)request);
        return new(Task.WhenAll(bus.Find(key, answers: true)
            .Select(async x => JsonSerializer.Deserialize<TResponse>(await x.Handle(json))!)));
    }

    public Task SendAsync<TContract, TEvent>(ISendRequest<TContract, TEvent> value)
        where TContract : ISendContract<TContract, TEvent>
    {
        Send(TContract.Topic, (TEvent)value);
        return Task.CompletedTask;
    }

    public void Send<TEvent>(string key, TEvent value)
    {
        var json = JsonSerializer.Serialize(value);
        foreach (var listener in bus.Find(key, answers: false))
        {
            listener.Handle(json);
        }
    }
}

/// <summary>
/// Awaiting it gives every reply; <c>await foreach</c> walks them.
/// </summary>
public sealed class AwaitableResponse<T>(Task<T[]> replies)
{
    public TaskAwaiter<T[]> GetAwaiter() => replies.GetAwaiter();

    public async Task<T?> FirstOrDefaultResponse() => (await replies).FirstOrDefault();

    public async IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
    {
        foreach (var reply in await replies)
        {
            yield return reply;
        }
    }
}

/// <summary>
/// Disposing a token removes its registrations; + combines two tokens into one.
/// </summary>
public interface IRegistrationToken : IDisposable, IAsyncDisposable
{
    static IRegistrationToken operator +(IRegistrationToken first, IRegistrationToken second)
        => new RegistrationToken(() =>
        {
            first.Dispose();
            second.Dispose();
        });
}

public static class NullRegistrationToken
{
    public static IRegistrationToken Instance { get; } = new RegistrationToken(() => { });
}

internal sealed class RegistrationToken(Action remove) : IRegistrationToken
{
    public void Dispose() => remove();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
