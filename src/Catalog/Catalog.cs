/*
 * Immutable catalog records for sports, competitions and markets; a sport shows its localized name
 * when a key is given.
 */
namespace CyraVan.App.Catalog;

using CyraVan.App.Text;

public sealed record Sport(string Id, string Name, string? NameKey = null)
{
    public string DisplayName => NameKey is null ? Name : Loc.I[NameKey];
}

public sealed record Competition(string Id, string SportId, string Name, string Country = "");

public sealed record MarketInfo(string Id, string EventId, string Name, decimal Matched, int SortPriority = 0);
