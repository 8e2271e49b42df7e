using System.Linq;

namespace CyraVan.App.Catalog;

/// <summary>A live event's score/clock for the header pill.</summary>
public sealed record LiveScore(string Score, string Clock)
{
    /// <summary>
    /// Empty parts are dropped, so an empty clock leaves just the score.
    /// </summary>
    public string Text => string.Join("  ", new[] { Score, Clock }.Where(x => x.Length > 0));
}
