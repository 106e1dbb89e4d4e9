/*
 * Hosted service that answers messenger requests about this application's configuration units,
 * status and feature handlers. StartAsync registers six request handlers, each on the shared topic
 * and on a topic scoped to this application's locator, and gathers all registrations into one
 * token that StopAsync disposes. The handlers look up units and features in the shared
 * EffortlessConfigurationRegistry. The schema and read handlers answer a missing unit with null,
 * while the write and feature-trigger handlers turn missing entries and exceptions into failure
 * responses. A successful write is followed by a changed event, and a Shutdown status event is
 * sent when the host signals that it is stopping.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using CynoDex.Configuration.Api;
using CynoDex.Configuration.Configurations;
using CynoDex.Configuration.Msg;
using CynoDex.Configuration.Schema;
using eMessenger;
using eMessenger.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CynoDex.Configuration.Client;

internal sealed partial class MessengerListenerService : IHostedService
{
    private readonly ILogger<MessengerListenerService> _logger;
    private readonly IMessenger _messenger;
    private readonly MessagingContext _messagingContext;
    private readonly EffortlessConfigurationRegistry _registry;

    /// <summary>
    /// Starts as the null token and accumulates every answer registration through +=, so StopAsync
    /// can dispose the accumulated token in one call.
    /// </summary>
    private IRegistrationToken _registrationTokens = NullRegistrationToken.Instance;

    public MessengerListenerService(
        EffortlessConfigurationRegistry registry,
        IMessenger messenger,
        MessagingContext messagingContext,
        IHostApplicationLifetime applicationLifetime,
        ILogger<MessengerListenerService> logger)
    {
        _registry = registry;
        _messenger = messenger;
        _messagingContext = messagingContext;
        _logger = logger;

        // Registered in the constructor, so the Shutdown status for the registry's application is
        // sent once the host raises ApplicationStopping.
        applicationLifetime.ApplicationStopping.Register(() =>
        {
            _logger.LogDebug("Application is stopping, sending status stopped event");
            _messenger.Send(
                key: AppStatusChangedContract.Topic,
                value: new AppStatusChangedContract.Event(_registry.Application, ConfigurationAppStatus.Shutdown));
        });
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // There are two topic mappings: the identity keeps the shared topic, and CreateScope joins
        // the topic with this application's uid. For example, list requests are answered on
        // ConfigurationListContract.Topic and on Topic.Join(ConfigurationListContract.Topic, uid),
        // giving twelve registrations in all.
        foreach (var topicScopeFn in new Func<string, string>[]
                 {
                     x => x,
                     _registry.Application.Locator.CreateScope
                 })
        {
            _registrationTokens += await _messenger.AnswerAsync<ConfigurationListContract.Request,
                ConfigurationListContract.Response>(
                key: topicScopeFn(ConfigurationListContract.Topic),
                action: HandleConfigurationListRequest);

            _registrationTokens += await _messenger.AnswerAsync<ConfigurationSchemaContract.Request,
                ConfigurationSchemaContract.Response>(
                key: topicScopeFn(ConfigurationSchemaContract.Topic),
                action: HandleConfigurationSchemaRequest);

            _registrationTokens += await _messenger.AnswerAsync<ConfigurationReadContract.Request,
                ConfigurationReadContract.Response>(
                key: topicScopeFn(ConfigurationReadContract.Topic),
                action: HandleConfigurationReadRequest);

            _registrationTokens += await _messenger.AnswerAsync<ConfigurationWriteContract.Request,
                ConfigurationWriteContract.Response>(
                key: topicScopeFn(ConfigurationWriteContract.Topic),
                action: HandleConfigurationWriteRequest);

            _registrationTokens += await _messenger.AnswerAsync<AppStatusListContract.Request,
                AppStatusListContract.Response>(
                key: topicScopeFn(AppStatusListContract.Topic),
                action: HandleAppStatusListRequest);

            _registrationTokens += await _messenger.AnswerAsync<AppFeatureTriggerContract.Request,
                AppFeatureTriggerContract.Response>(
                key: topicScopeFn(AppFeatureTriggerContract.Topic),
                action: HandleAppFeatureTriggerRequest);
        }
    }

    /// <summary>
    /// Disposes the token built in StartAsync; if no registration was made it is still the null
    /// token.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _registrationTokens.DisposeAsync();
    }

    // ConfigurationListContract
    private async ValueTask<ConfigurationListContract.Response> HandleConfigurationListRequest(
        ConfigurationListContract.Request request)
    {
        // Stays null when GetUnits is false, so the response then carries no unit list at all
        // rather than an empty one.
        ImmutableArray<ConfigurationUnitDescriptor>? units = null;

        if (request.GetUnits)
        {
            if (request.Filter != null)
            {
                _logger.LogDebug("Received configuration request for {Filter}", request.Filter);
                // A filter only narrows by unit locator; a known locator yields a one-element
                // array holding that unit's descriptor.
                if (request.Filter.UnitLocator is { } unitLocator)
                {
                    if (_registry.LocalConfigurationUnits.TryGetValue(unitLocator,
                            out var configurationUnit))
                    {
                        units = new[] { configurationUnit.Descriptor }.ToImmutableArray();
                    }
                }

                // A filter without a locator, or with an unknown one, ends up as an empty array,
                // not the full list.
                units ??= ImmutableArray<ConfigurationUnitDescriptor>.Empty;
            }
            else
            {
                // Without a filter, the descriptor of every local unit is returned.
                units = _registry.LocalConfigurationUnits
                    .Values
                    .Select(x => x.Descriptor)
                    .ToImmutableArray();
            }
        }

        ConfigurationAppStatus? status = null;
        // The status report is built only on request, leaving Status null otherwise.
        if (request.GetStatus)
        {
            status = await _registry.CreateStatusReport();
        }

        _logger.LogDebug("Received broadcast configuration list request");

        return new ConfigurationListContract.Response(
            Application: _registry.Application,
            Units: units,
            Status: status);
    }

    // ConfigurationSchemaContract
    private ValueTask<ConfigurationSchemaContract.Response> HandleConfigurationSchemaRequest(
        ConfigurationSchemaContract.Request request)
    {
        _logger.LogDebug("Received configuration schema request");

        // Like a read, an unknown locator returns a null schema instead of raising an error.
        _registry.LocalConfigurationUnits.TryGetValue(request.Locator, out var configurationUnit);
        return ValueTask.FromResult(new ConfigurationSchemaContract.Response(configurationUnit?.Source.Schema!));
    }

    // ConfigurationReadContract
    private async ValueTask<ConfigurationReadContract.Response> HandleConfigurationReadRequest(
        ConfigurationReadContract.Request request)
    {
        _logger.LogDebug("Received configuration read request");

        // An unknown locator gives a response with null JSON instead of an error.
        if (!_registry.LocalConfigurationUnits.TryGetValue(request.Locator, out var configurationUnit))
        {
            return new ConfigurationReadContract.Response(null);
        }

        var json = await configurationUnit.Source.ReadSettingsToJson();
        return new ConfigurationReadContract.Response(json);
    }

    // ConfigurationWriteContract
    private async ValueTask<ConfigurationWriteContract.Response> HandleConfigurationWriteRequest(
        ConfigurationWriteContract.Request request)
    {
        _logger.LogDebug("Received configuration write request {@Change}", request);

        // A missing unit reports an invalid result and returns before the changed event below.
        if (!_registry.LocalConfigurationUnits.TryGetValue(request.Locator, out var configurationUnit))
        {
            return new ConfigurationWriteContract.Response(
                new ValidationResult(false, "Config not found"));
        }

        ValidationResult result;

        // Any exception from the source, including the one thrown for an unrecognised
        // ModifyResult, is caught below and becomes an invalid result carrying its message, so a
        // response is still returned.
        try
        {
            // Patch takes precedence: Set is applied only when Patch is null.
            if (request.Patch != null)
            {
                var modifyResult = await configurationUnit.Source.ModifySettings(request.Patch);

                switch (modifyResult)
                {
                    case ModifyResult.Ok:
                        result = ValidationResult.Valid;
                        break;
                    case ModifyResult.Error error:
                        result = new ValidationResult(false, error.Message);
                        break;
                    default:
                        throw new IndexOutOfRangeException("ModifyResult");
                }
            }
            else if (request.Set != null)
            {
                result = await configurationUnit.Source.WriteSettingsFromJson(request.Set);
            }
            else
            {
                // With neither Patch nor Set the result is still valid, so the changed event below
                // is sent even though nothing was written.
                _logger.LogWarning("Nothing to set");
                result = new ValidationResult(true, "Nothing to set");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while writing configuration");
            result = new ValidationResult(false, ex.Message);
        }

        // The Written event goes out only for valid results, after the source call has completed.
        if (result.IsValid)
        {
            await _messenger.SendAsync(new ConfigurationChangedContract.Event(configurationUnit.Descriptor,
                    ConfigurationUnitEvent.Written));
        }

        return new ConfigurationWriteContract.Response(result);
    }

    // AppStatusListContract
    private async ValueTask<AppStatusListContract.Response> HandleAppStatusListRequest(
        AppStatusListContract.Request request)
    {
        // Pairs the application descriptor with a status report that is built anew on every
        // request.
        return new AppStatusListContract.Response(_registry.Application, await _registry.CreateStatusReport());
    }


    // AppFeatureTriggerContract
    private async ValueTask<AppFeatureTriggerContract.Response> HandleAppFeatureTriggerRequest(
        AppFeatureTriggerContract.Request request)
    {
        // An unknown feature name is answered with FeatureNotFoundResult without calling any
        // handler.
        if (!_registry.FeatureHandlers.TryGetValue(request.Feature, out var handler))
        {
            return AppFeatureTriggerContract.FeatureNotFoundResult(request.Feature);
        }

        // The handler's return value becomes the Ok message, and an exception becomes an Error
        // response carrying the exception message, so failures are answered instead of escaping
        // this method.
        try
        {
            var result = await handler.Execute(request.Parameter);

            return new AppFeatureTriggerContract.Response(
                Result: AppFeatureTriggerContract.ResponseResult.Ok,
                Message: result);
        }
        catch (Exception ex)
        {
            return new AppFeatureTriggerContract.Response(
                AppFeatureTriggerContract.ResponseResult.Error,
                ex.Message);
        }
    }
}
