// Stand-in for nopCommerce (the host): Nop.Core basics (entity base, helpers, version, exception, work context,
// settings marker, event publisher contract, startup contract and the engine context).
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;

namespace Nop.Core
{
    /// <summary>Base class for entities</summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public static class NopVersion
    {
        public const string CURRENT_VERSION = "4.90";
    }

    public static class CommonHelper
    {
        /// <summary>Cuts the string to the maximum length; the postfix (if any) is counted in the length</summary>
        public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
                return str;

            var pLen = postfix?.Length ?? 0;
            var result = str[..Math.Max(0, maxLength - pLen)];
            if (!string.IsNullOrEmpty(postfix))
                result += postfix;

            return result.Length > maxLength ? result[..maxLength] : result;
        }

        /// <summary>Generates a random code of digits</summary>
        public static string GenerateRandomDigitCode(int length)
        {
            return string.Concat(Enumerable.Range(0, Math.Max(0, length)).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));
        }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    /// <summary>Work context: the customer the current request works for</summary>
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marker of a settings class</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Events
{
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>Configures the services and the middleware of a module on startup</summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    /// <summary>Engine over the host's service provider</summary>
    public class NopEngine
    {
        /// <summary>The service provider; the host sets it once it has built it</summary>
        public IServiceProvider ServiceProvider { get; set; }
        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));
        public object Resolve(Type type)
        {
            var provider = ServiceProvider ?? throw new InvalidOperationException("The engine has no service provider: set EngineContext.Current.ServiceProvider first.");
            //scoped services resolve from the current request scope when there is one
            var httpContext = provider.GetService<Microsoft.AspNetCore.Http.IHttpContextAccessor>()?.HttpContext;
            return (httpContext?.RequestServices ?? provider).GetRequiredService(type);
        }
    }

    /// <summary>Access to the singleton engine</summary>
    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }
}
