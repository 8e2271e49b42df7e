using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyraVan.App.Catalog;

/// <summary>Where the catalog stands: Idle until the first load, then Ready or Failed.</summary>
public enum CatalogState { Idle, Ready, Failed }

/// <summary>The navigator's source of sports, competitions, events and live scores (demo or exchange).</summary>
public interface ICatalog : IDisposable
{
    event Action? Changed;
    event Action? ScoresChanged;
    bool IsDemo { get; }
    CatalogState State { get; }
    IReadOnlyDictionary<string, LiveScore> Scores { get; }
    IReadOnlyList<Sport> Sports { get; }
    IReadOnlyList<Competition> Competitions { get; }
    IReadOnlyList<EventInfo> Events { get; }
    void Start();
    Task RefreshAsync();
    /// <summary>The event with its full market list; null when it cannot be loaded.</summary>
    Task<EventInfo?> LoadEventAsync(string eventId);
}
