/*
 * Constructors for the event and market rows: each passes its record's name and id, with key,
 * level, favourite flag and toggle callback, to the shared base, then keeps the record and its
 * display text.
 */
using System;
using CyraVan.App.Catalog;

namespace CyraVan.App.Main;

public sealed partial class EventRow
{
    public EventRow(string key, int level, EventInfo info, string timeText, bool isFavorite, Action<FavoriteRow> onToggle)
        : base(key, level, info.Name, info.Id, isFavorite, onToggle)
    {
        Info = info;
        TimeText = timeText;
    }
}

public sealed partial class MarketRow
{
    public MarketRow(string key, int level, MarketInfo market, EventInfo ev, string? volumeText, bool isFavorite, bool isSelected, Action<FavoriteRow> onToggle)
        : base(key, level, market.Name, market.Id, isFavorite, onToggle)
    {
        Market = market;
        Event = ev;
        VolumeText = volumeText;
        IsSelected = isSelected;
    }
}
