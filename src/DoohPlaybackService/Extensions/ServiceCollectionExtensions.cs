/*
 * Registers the service's components with the dependency injection container. AddServices adds the
 * core business, communication and utility services and binds Config to configuration. It then
 * chains the reporting, ad serving and Torrivia registrations and the DoohService hosted service.
 * AddAdServing chooses between a mock and a real API client at registration time, while
 * AddPlaytimesDb separately registers the SQLite-backed PlaytimesDbContext.
 */
using DoohPlaybackService.BusinessLogic.AdServing;
using DoohPlaybackService.BusinessLogic.Torrivia;
using DoohPlaybackService.BusinessLogic;
using DoohPlaybackService.Communication.Mqtt;
using DoohPlaybackService.Communication.Rest.Player;
using DoohPlaybackService.Communication.Rest.Server;
using DoohPlaybackService.Interfaces.BusinessLogic.AdServing;
using DoohPlaybackService.Interfaces.BusinessLogic.Torrivia;
using DoohPlaybackService.Interfaces.BusinessLogic;
using DoohPlaybackService.Interfaces.Communication.Mqtt;
using DoohPlaybackService.Interfaces.Services;
using DoohPlaybackService.Interfaces.Utilities;
using DoohPlaybackService.Mocks;
using MQTTnet;
using DoohPlaybackService.Communication.Rest.AdServing;
using DoohPlaybackService.Interfaces.Communication.Rest;
using DoohPlaybackService.Models;
using DoohPlaybackService.Services;
using DoohPlaybackService.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using MqttClientWrapper = DoohPlaybackService.Communication.Mqtt.MqttClientWrapper;

namespace DoohPlaybackService.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Most services here are singletons shared for the host's lifetime;
    /// NextTargetPlaybackCalculator is transient, so each resolution gets a new instance.
    /// </summary>
    public static IServiceCollection AddServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IImpressionLiveTagsService, ImpressionLiveTagsService>();
        services.AddSingleton<IPlaybackPerformanceService, PlaybackPerformanceService>();
        services.AddTransient<INextTargetPlaybackCalculator, NextTargetPlaybackCalculator>();
        services.AddSingleton<IFillUpService, FillUpService>();
        services.AddSingleton<IAirTimeService, AirTimeService>();
        services.AddSingleton<IJsonService, JsonService>();
        services.AddSingleton<ITools, Tools>();
        services.AddSingleton<IPlaybackValidation, PlaybackValidation>();
        services.AddSingleton<IMqttTopics, MqttTopics>();
        services.AddSingleton<IMqttClientWrapper, MqttClientWrapper>();
        services.AddSingleton<MqttClientFactory>();
        services.AddSingleton<IPlayerClientCache, PlayerClientCache>();
        services.AddSingleton<IPlayerClient, PlayerClient>();

        services.AddSingleton<IReportingServerClient, ReportingServerClient>();

        services.AddSingleton<IUdcService, UdcService>();

        services.AddSingleton<IDecisionEngine, DecisionEngine>();
        services.AddSingleton<ISpotCalculator, SpotCalculator>();
        services.AddSingleton<IProcessService, ProcessService>();
        // Hosted services start in registration order, so this one starts before
        // PlaytimesReportingBackgroundService and DoohService, which are added later in the chain.
        services.AddHostedService<DuplicateInstanceDetectionService>();

        // Order matters: AddAdServing runs after Configure, so the provider it builds can already
        // resolve IOptionsMonitor<Config>.
        return services
            .Configure<Config>(configuration) // Config will be bound to the global configuration instance. Every time the global configuration changes, the config will get updated with the latest values. It's also made available for injection as IOptionsMonitor<Config>.
            .AddReporting()
            .AddAdServing()
            .AddTorrivia()
            .AddHostedService<DoohService>();
    }

    public static IServiceCollection AddPlaytimesDb(this IServiceCollection services, IConfiguration configuration)
    {
        // Config is read once here rather than through options, so the connection string is fixed
        // at registration; if binding yields nothing, Get returns null and registration throws.
        var config = configuration.Get<Config>() ?? throw new InvalidOperationException($"Unable to load configuration of type {nameof(Config)}");

        // Each scope gets its own SQLite context; migration history is kept in the table named by
        // PlaytimesDbContext.MigrationTable, with no schema.
        services.AddDbContext<PlaytimesDbContext>(x => x.UseSqlite(config.DoohPlaybackService.ConnectionString, o => o.MigrationsHistoryTable(PlaytimesDbContext.MigrationTable, null)), ServiceLifetime.Scoped);

        return services;
    }

    private static IServiceCollection AddReporting(this IServiceCollection services)
    {
        // Scoped rather than singleton, so each DI scope gets its own instance.
        services.AddScoped<IPlaytimesReportingService, PlaytimesReportingService>();
        services.AddHostedService<PlaytimesReportingBackgroundService>();

        return services;
    }

    private static IServiceCollection AddAdServing(this IServiceCollection services)
    {
        // Builds a separate provider from the registrations made so far just to read the mock
        // flag; it and its scope are disposed, and any singletons it creates are not shared with
        // the host's provider.
        using var serviceProvider = services.BuildServiceProvider();
        using (var scope = serviceProvider.CreateScope())
        {
            // CurrentValue reflects configuration at registration time; changing MockAdServingApi
            // later does not swap the already registered client.
            var config = scope.ServiceProvider.GetService<IOptionsMonitor<Config>>()?.CurrentValue;
            // Only an explicit true selects the mock; a missing Mock section or a false flag falls
            // through to the real client.
            if (config?.Mock?.MockAdServingApi == true)
            {
                services.AddSingleton<IAdServingApiClient, MockAdServingApiClient>();
            }
            else
            {
                services.AddSingleton<IAdServingApiClient, AdServingApiClient>();
            }
        }

        // These are registered whichever client was chosen.
        services.AddSingleton<IAdServingSpotService, AdServingSpotService>();
        services.AddSingleton<IAdServingReportingService, AdServingReportingService>();
        services.AddSingleton<IAdServingSpotQueue, AdServingSpotQueue>();

        return services;
    }
    
    private static IServiceCollection AddTorrivia(this IServiceCollection services)
    {
        services.AddSingleton<ITorriviaHandler, TorriviaHandler>();

        return services;
    }
}
