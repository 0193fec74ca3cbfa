// Stand-in for nopCommerce (the host): web framework pieces (view component base, widget zones, base models,
// model binding attributes, validators, admin models) and the work context.
using System.ComponentModel;
using System.Net.Mail;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;

namespace Nop.Web.Framework
{
    /// <summary>Work context: a guest customer created once</summary>
    public class WebWorkContext : IWorkContext
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly SemaphoreSlim _lock = new(1, 1);
        private Customer _currentCustomer;

        public WebWorkContext(IRepository<Customer> customerRepository) => _customerRepository = customerRepository;

        /// <summary>
        /// Unlike nopCommerce, whose work context finds each request's customer from the signed-in
        /// user or the guest cookie, this stub inserts one customer on the first call. It returns
        /// that same customer to every later caller, and the semaphore keeps concurrent first calls
        /// from inserting two.
        /// </summary>
        public async Task<Customer> GetCurrentCustomerAsync()
        {
            await _lock.WaitAsync();
            try
            {
                if (_currentCustomer != null)
                    return _currentCustomer;

                var now = DateTime.UtcNow;
                _currentCustomer = new Customer { CustomerGuid = Guid.NewGuid(), Active = true, CreatedOnUtc = now, LastActivityDateUtc = now };
                await _customerRepository.InsertAsync(_currentCustomer);
                return _currentCustomer;
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public static string OrderDetailsBlock => "admin_order_details_block";

        public static string ProductDetailsBlock => "admin_product_details_block";
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>Search request of a grid</summary>
    public record BaseSearchModel : BaseNopModel;

    /// <summary>Rows of a grid</summary>
    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel;
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>Keeps the model binder from trimming the value</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NoTrimAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from a locale resource</summary>
    public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }
        public override string DisplayName => EngineContext.Current.ServiceProvider == null
            ? ResourceKey
            : EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
    {
    }

    public static class ValidatorExtensions
    {
        /// <summary>Sets the message of the rule from a task (awaited here)</summary>
        public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, Task<string> message) =>
            rule.WithMessage(message.GetAwaiter().GetResult());

        /// <summary>The value is empty (NotEmpty checks that) or a single valid address "local@domain.tld"</summary>
        public static IRuleBuilderOptions<T, string> IsEmailAddress<T>(this IRuleBuilder<T, string> ruleBuilder) =>
            ruleBuilder.Must(value => string.IsNullOrEmpty(value) || IsValidEmail(value));

        private static bool IsValidEmail(string email)
        {
            email = email.Trim();
            if (email.Length > 254 || email.Any(char.IsWhiteSpace) || !MailAddress.TryCreate(email, out var address) || address.Address != email)
                return false;

            var at = email.LastIndexOf('@');
            var domain = email[(at + 1)..];
            return at > 0 && domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.') && !domain.Contains("..");
        }
    }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    public record OrderModel : Framework.Models.BaseNopEntityModel;
}

namespace Nop.Web.Areas.Admin.Models.Catalog
{
    public record ProductModel : Framework.Models.BaseNopEntityModel;
}
