// Stand-in for nopCommerce (the host): customer entities, customer settings and role names.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Customers
{
    public enum PasswordFormat
    {
        Clear = 0,
        Hashed = 1,
        Encrypted = 2
    }

    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string AdminComment { get; set; }
        public int VendorId { get; set; }
        public bool IsTaxExempt { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public int RegisteredInStoreId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime LastActivityDateUtc { get; set; }
    }

    public class CustomerPassword : BaseEntity
    {
        public int CustomerId { get; set; }
        public string Password { get; set; }
        public int PasswordFormatId { get; set; }
        public PasswordFormat PasswordFormat { get => (PasswordFormat)PasswordFormatId; set => PasswordFormatId = (int)value; }
        public string PasswordSalt { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class CustomerRole : BaseEntity
    {
        public string Name { get; set; }
        public bool Active { get; set; }
        public bool IsSystemRole { get; set; }
        public string SystemName { get; set; }
    }

    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public class CustomerSettings : ISettings
    {
        /// <summary>
        /// Both values are preset in this stub; nopCommerce's CustomerSettings gives them no
        /// initializers, so a new instance there holds Clear (0) and null.
        /// </summary>
        public PasswordFormat DefaultPasswordFormat { get; set; } = PasswordFormat.Hashed;
        public string HashedPasswordFormat { get; set; } = "SHA512";
    }

    public static class NopCustomerDefaults
    {
        public static string RegisteredRoleName => "Registered";
        public static string GuestsRoleName => "Guests";
    }
}
