namespace ElraNex.App.Services;

/// <summary>
/// Premium licence gates.
/// </summary>
public static class ChemistryPremium
{
    /// <summary>True for the degree sign and the chemistry harpoon and equilibrium arrows.</summary>
    public static bool IsExclusiveSymbol(string? symbol) => symbol is "°" or "↼"
        or "↽" or "⇀" or "⇁" or "⇄" or "⇆" or "⇋" or "⇌";
}
