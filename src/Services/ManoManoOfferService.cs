using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// Represents the ManoMano offer service
/// </summary>
public class ManoManoOfferService
{
    #region Fields

    protected readonly IRepository<ManoManoOffer> _offerRepository;
    protected readonly IRepository<Product> _productRepository;

    //the statuses of an offer known by ManoMano
    protected static readonly int[] _liveStatusIds = [(int)ManoManoOfferStatus.Submitted, (int)ManoManoOfferStatus.Online, (int)ManoManoOfferStatus.Offline];

    #endregion

    #region Ctor

    public ManoManoOfferService(IRepository<ManoManoOffer> offerRepository, IRepository<Product> productRepository)
    {
        _offerRepository = offerRepository;
        _productRepository = productRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the offer of a product or one of its combinations
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="productId">Product identifier</param>
    /// <param name="combinationId">Combination identifier; 0 for the product itself</param>
    public virtual async Task<ManoManoOffer> GetOfferAsync(int accountId, int productId, int combinationId = 0)
    {
        return await _offerRepository.Table
            .FirstOrDefaultAsync(offer => offer.AccountId == accountId && offer.ProductId == productId && offer.CombinationId == combinationId);
    }

    /// <summary>
    /// Gets the offer by EAN
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="ean">EAN</param>
    public virtual async Task<ManoManoOffer> GetOfferByEanAsync(int accountId, string ean)
    {
        if (string.IsNullOrEmpty(ean))
            return null;

        return await _offerRepository.Table.FirstOrDefaultAsync(offer => offer.AccountId == accountId && offer.Ean == ean);
    }

    /// <summary>
    /// Gets the offer by seller reference
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="reference">Seller reference</param>
    public virtual async Task<ManoManoOffer> GetOfferByReferenceAsync(int accountId, string reference)
    {
        if (string.IsNullOrEmpty(reference))
            return null;

        return await _offerRepository.Table.FirstOrDefaultAsync(offer => offer.AccountId == accountId && offer.Reference == reference);
    }

    /// <summary>
    /// Gets the offers by seller references
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="references">Seller references</param>
    public virtual async Task<IList<ManoManoOffer>> GetOffersByReferencesAsync(int accountId, IList<string> references)
    {
        return await _offerRepository.Table
            .Where(offer => offer.AccountId == accountId && references.Contains(offer.Reference))
            .ToListAsync();
    }

    /// <summary>
    /// Gets the offers by identifiers
    /// </summary>
    /// <param name="offerIds">Offer identifiers</param>
    public virtual async Task<IList<ManoManoOffer>> GetOffersByIdsAsync(IList<int> offerIds)
    {
        return await _offerRepository.GetByIdsAsync(offerIds);
    }

    /// <summary>
    /// Gets the offers of a product
    /// </summary>
    /// <param name="productId">Product identifier</param>
    /// <param name="accountId">Account identifier</param>
    public virtual async Task<IList<ManoManoOffer>> GetOffersByProductAsync(int productId, int accountId)
    {
        return await _offerRepository.Table
            .Where(offer => offer.ProductId == productId && offer.AccountId == accountId)
            .OrderBy(offer => offer.CombinationId)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the identifiers of the products that the automatic selection may add to the queue: published, not deleted and without an offer row of the account
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="limit">Maximum number of products</param>
    public virtual async Task<IList<int>> GetProductIdsToListAsync(ManoManoAccount account, int limit)
    {
        var listed = _offerRepository.Table.Where(offer => offer.AccountId == account.Id).Select(offer => offer.ProductId);

        return await _productRepository.Table
            .Where(product => !product.Deleted && product.Published && !listed.Contains(product.Id))
            .OrderBy(product => product.Id)
            .Select(product => product.Id)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the queued offers and the failed offers whose next attempt is due
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="utcNow">Current date and time in UTC</param>
    /// <param name="limit">Maximum number of offers</param>
    public virtual async Task<IList<ManoManoOffer>> GetOffersToUploadAsync(int accountId, DateTime utcNow, int limit)
    {
        return await _offerRepository.Table
            .Where(offer => offer.AccountId == accountId
                && (offer.StatusId == (int)ManoManoOfferStatus.Pending
                    || offer.StatusId == (int)ManoManoOfferStatus.Error && offer.NextAttemptOnUtc != null && offer.NextAttemptOnUtc <= utcNow))
            .OrderBy(offer => offer.Id)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the offers known by ManoMano whose product changed since the last submission or whose data must be compared again
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="limit">Maximum number of offers</param>
    public virtual async Task<IList<ManoManoOffer>> GetChangedOffersAsync(int accountId, int limit)
    {
        return await _offerRepository.Table
            .Where(offer => offer.AccountId == accountId && offer.SubmittedOnUtc != null && _liveStatusIds.Contains(offer.StatusId))
            .Join(_productRepository.Table, offer => offer.ProductId, product => product.Id, (offer, product) => new { offer, product.UpdatedOnUtc })
            .Where(row => row.offer.DataHash == null || row.UpdatedOnUtc > row.offer.SubmittedOnUtc)
            .OrderBy(row => row.offer.SubmittedOnUtc)
            .Select(row => row.offer)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the submitted offers whose ManoMano status should be checked
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="checkedBeforeUtc">Offers checked after this date are not checked again</param>
    /// <param name="submittedBeforeUtc">Offers submitted after this date are not checked yet</param>
    /// <param name="limit">Maximum number of offers</param>
    public virtual async Task<IList<ManoManoOffer>> GetOffersToRefreshAsync(int accountId, DateTime checkedBeforeUtc, DateTime submittedBeforeUtc, int limit)
    {
        return await _offerRepository.Table
            .Where(offer => offer.AccountId == accountId && _liveStatusIds.Contains(offer.StatusId) && offer.SubmittedOnUtc != null && offer.SubmittedOnUtc <= submittedBeforeUtc
                && (offer.LastStatusCheckUtc == null || offer.LastStatusCheckUtc <= checkedBeforeUtc || offer.LastStatusCheckUtc < offer.SubmittedOnUtc))
            .OrderBy(offer => offer.LastStatusCheckUtc)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the next page of offers known by ManoMano for the price and stock update
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="fromOfferId">Offers with a greater identifier are loaded</param>
    /// <param name="limit">Maximum number of offers</param>
    public virtual async Task<IList<ManoManoOffer>> GetPriceStockOffersAsync(int accountId, int fromOfferId, int limit)
    {
        return await _offerRepository.Table
            .Where(offer => offer.AccountId == accountId && offer.Id > fromOfferId && offer.SubmittedOnUtc != null
                && _liveStatusIds.Contains(offer.StatusId))
            .OrderBy(offer => offer.Id)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Inserts an offer
    /// </summary>
    /// <param name="offer">Offer</param>
    public virtual async Task InsertOfferAsync(ManoManoOffer offer)
    {
        await _offerRepository.InsertAsync(offer);
    }

    /// <summary>
    /// Updates an offer
    /// </summary>
    /// <param name="offer">Offer</param>
    public virtual async Task UpdateOfferAsync(ManoManoOffer offer)
    {
        offer.UpdatedOnUtc = DateTime.UtcNow;
        await _offerRepository.UpdateAsync(offer);
    }

    /// <summary>
    /// Deletes an offer
    /// </summary>
    /// <param name="offer">Offer</param>
    public virtual async Task DeleteOfferAsync(ManoManoOffer offer)
    {
        await _offerRepository.DeleteAsync(offer);
    }

    #endregion
}
