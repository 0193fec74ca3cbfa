// Stand-in for nopCommerce (the host): customer service, encryption service and permission service.
using System.Security.Cryptography;
using System.Text;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Core.Domain.Security
{
    public class SecuritySettings : ISettings
    {
        /// <summary>Key of the text encryption (the stand-in's own default)</summary>
        public string EncryptionKey { get; set; } = "nop-stand-in-encryption-key";
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByEmailAsync(string email);
        Task InsertCustomerAsync(Customer customer);
        Task UpdateCustomerAsync(Customer customer);
        Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);
        Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
        Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);
        Task InsertCustomerRoleAsync(CustomerRole customerRole);
        Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);
        Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);
        Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerPassword> _passwordRepository;
        private readonly IRepository<CustomerRole> _roleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _mappingRepository;

        public CustomerService(IRepository<Customer> customerRepository, IRepository<CustomerPassword> passwordRepository,
            IRepository<CustomerRole> roleRepository, IRepository<CustomerCustomerRoleMapping> mappingRepository)
        {
            _customerRepository = customerRepository;
            _passwordRepository = passwordRepository;
            _roleRepository = roleRepository;
            _mappingRepository = mappingRepository;
        }

        public async Task<Customer> GetCustomerByEmailAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return null;

            email = email.Trim();
            return await _customerRepository.Table.Where(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.Id).FirstOrDefaultAsync();
        }

        public Task InsertCustomerAsync(Customer customer) => _customerRepository.InsertAsync(customer);
        public Task UpdateCustomerAsync(Customer customer) => _customerRepository.UpdateAsync(customer);
        public Task InsertCustomerPasswordAsync(CustomerPassword customerPassword) => _passwordRepository.InsertAsync(customerPassword);
        public async Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName)
        {
            if (string.IsNullOrWhiteSpace(systemName))
                return null;

            return await _roleRepository.Table.Where(r => r.SystemName == systemName).OrderBy(r => r.Id).FirstOrDefaultAsync();
        }

        public async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false)
        {
            ArgumentNullException.ThrowIfNull(customer);
            var roleIds = _mappingRepository.Table.Where(m => m.CustomerId == customer.Id).Select(m => m.CustomerRoleId).ToHashSet();
            return await _roleRepository.Table.Where(r => roleIds.Contains(r.Id) && (showHidden || r.Active)).ToListAsync();
        }

        public Task InsertCustomerRoleAsync(CustomerRole customerRole) => _roleRepository.InsertAsync(customerRole);
        public Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping) => _mappingRepository.InsertAsync(roleMapping);
        public async Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role)
        {
            ArgumentNullException.ThrowIfNull(customer);
            ArgumentNullException.ThrowIfNull(role);
            await _mappingRepository.DeleteAsync(m => m.CustomerId == customer.Id && m.CustomerRoleId == role.Id);
        }

        public async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true)
        {
            ArgumentNullException.ThrowIfNull(customer);
            return (await GetCustomerRolesAsync(customer, !onlyActiveCustomerRoles)).Any(r => r.SystemName == customerRoleSystemName);
        }
    }
}

namespace Nop.Services.Security
{
    public interface IEncryptionService
    {
        string CreateSaltKey(int size);
        string CreatePasswordHash(string password, string saltkey, string passwordFormat);
        string EncryptText(string plainText, string encryptionPrivateKey = "");
    }

    /// <summary>Salted hashes (SHA1/SHA256/SHA384/SHA512/MD5) and AES text encryption</summary>
    public class EncryptionService : IEncryptionService
    {
        private readonly Nop.Core.Domain.Security.SecuritySettings _securitySettings;

        public EncryptionService(Nop.Core.Domain.Security.SecuritySettings securitySettings)
        {
            _securitySettings = securitySettings;
        }

        public string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));
        public string CreatePasswordHash(string password, string saltkey, string passwordFormat)
        {
            var data = Encoding.UTF8.GetBytes(string.Concat(password, saltkey));
            var hash = (passwordFormat ?? "SHA512").Trim().ToUpperInvariant() switch
            {
                "SHA1" => SHA1.HashData(data),
                "SHA256" => SHA256.HashData(data),
                "SHA384" => SHA384.HashData(data),
                "SHA512" => SHA512.HashData(data),
                "MD5" => MD5.HashData(data),
                _ => throw new ArgumentException($"Unknown hash algorithm {passwordFormat}", nameof(passwordFormat))
            };

            return Convert.ToHexString(hash);
        }

        private byte[] GetKey(string encryptionPrivateKey) =>
            SHA256.HashData(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(encryptionPrivateKey) ? _securitySettings.EncryptionKey : encryptionPrivateKey));
        public string EncryptText(string plainText, string encryptionPrivateKey = "")
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            using var aes = Aes.Create();
            aes.Key = GetKey(encryptionPrivateKey);
            var iv = RandomNumberGenerator.GetBytes(16);
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv);
            return Convert.ToBase64String(iv.Concat(cipher).ToArray());
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>Grants exactly what the host granted (nothing by default)</summary>
    public class PermissionService : IPermissionService
    {
        /// <summary>
        /// Only names passed to Grant make AuthorizeAsync return true, compared without regard to
        /// case, and nothing is granted until Grant is called. This differs from nopCommerce, which
        /// checks the current customer's roles against stored permission records. No customer or
        /// role is looked at here.
        /// </summary>
        private readonly HashSet<string> _granted = new(StringComparer.OrdinalIgnoreCase);
        public void Grant(params string[] permissionSystemNames)
        {
            lock (_granted)
                _granted.UnionWith(permissionSystemNames);
        }

        public Task<bool> AuthorizeAsync(string permissionSystemName)
        {
            lock (_granted)
                return Task.FromResult(!string.IsNullOrEmpty(permissionSystemName) && _granted.Contains(permissionSystemName));
        }
    }
}
