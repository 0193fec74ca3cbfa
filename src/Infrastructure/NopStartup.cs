using MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.ManoMano.Logger;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Plugin.Misc.JalmeZa.Core.Services;
using Nop.Services.Events;

namespace MelveVo.Plugin.Marketplace.ManoMano.Infrastructure;

/// <summary>
/// Represents the object for the configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpClient<ManoManoHttpClient>();
        services.TryAddScoped<TestDataPlugin>();
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<ManoManoAccountService>();
        services.AddScoped<ManoManoOfferService>();
        services.AddScoped<ManoManoOrderService>();
        services.AddScoped<ManoManoLogService>();
        services.AddScoped<ManoManoOfferBuilder>();
        services.AddScoped<ManoManoManager>();
        services.AddScoped<ManoManoModelFactory>();
        services.AddScoped<IConsumer<OrderCancelledEvent>, EventConsumer>();
        services.AddScoped<IConsumer<ShipmentSentEvent>, EventConsumer>();
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
