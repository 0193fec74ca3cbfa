namespace MelveVo.Plugin.Marketplace.ManoMano;

/// <summary>
/// Represents the permission names of the plugin
/// </summary>
public static class ManoManoPermissions
{
    /// <summary>
    /// Gets the permission to manage the ManoMano connections (accounts and offers)
    /// </summary>
    public const string ManageConnections = "Marketplace.ManoMano.ManageConnections";
}
