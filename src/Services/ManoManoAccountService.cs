using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// Represents the ManoMano account service
/// </summary>
public class ManoManoAccountService
{
    #region Fields

    protected readonly IRepository<ManoManoAccount> _accountRepository;

    #endregion

    #region Ctor

    public ManoManoAccountService(IRepository<ManoManoAccount> accountRepository)
    {
        _accountRepository = accountRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a value indicating whether the account holds the credentials the API needs
    /// </summary>
    /// <param name="account">Account</param>
    public static bool HasCredentials(ManoManoAccount account)
    {
        return account is not null && account.SellerContractId > 0 && !string.IsNullOrWhiteSpace(account.ApiKey);
    }

    /// <summary>
    /// Gets all accounts
    /// </summary>
    /// <param name="activeOnly">Whether to load only active accounts</param>
    public virtual async Task<IList<ManoManoAccount>> GetAllAccountsAsync(bool activeOnly)
    {
        return await _accountRepository.Table
            .Where(account => !activeOnly || account.Active)
            .OrderBy(account => account.DisplayOrder).ThenBy(account => account.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Gets an account by identifier
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    public virtual async Task<ManoManoAccount> GetAccountByIdAsync(int accountId)
    {
        return await _accountRepository.GetByIdAsync(accountId);
    }

    /// <summary>
    /// Inserts an account
    /// </summary>
    /// <param name="account">Account</param>
    public virtual async Task InsertAccountAsync(ManoManoAccount account)
    {
        account.CreatedOnUtc = account.UpdatedOnUtc = DateTime.UtcNow;
        await _accountRepository.InsertAsync(account);
    }

    /// <summary>
    /// Updates an account
    /// </summary>
    /// <param name="account">Account</param>
    public virtual async Task UpdateAccountAsync(ManoManoAccount account)
    {
        account.UpdatedOnUtc = DateTime.UtcNow;
        await _accountRepository.UpdateAsync(account);
    }

    #endregion
}
