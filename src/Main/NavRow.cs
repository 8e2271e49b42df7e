using System;
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia;
using CyraVan.App.Catalog;
using CyraVan.App.Infrastructure;

namespace CyraVan.App.Main;

/// A row in the markets list: a country, a competition, an event, or a market.
public abstract class NavRow : ViewModelBase
{
    /// Px per nesting level.
    public const double IndentPerLevel = 18;

    /// A row starts at the same x at every level; the indent is what puts markets deeper than events deeper
    /// than leagues. This is the root's own 6px inset.
    public const double RowOriginX = 6;

    /// Marker/text positions inside a row, relative to the row's indent. Kept in one place so the markers and
    /// their ancestor lines can't drift apart.
    public const double MarkerOffset = 9;                        // folder/marker column, rows AND containers
    /// <summary>
    /// Text starts 13px right of the marker column. At level 2 the marker is at 6 + 36 + 9 = 51 and
    /// the text at 6 + 36 + 22 = 64.
    /// </summary>
    public const double TextOffset = 22;

    /// Width of a guide line.
    public const double GuideWidth = 3;
    /// <summary>
    /// TreeGuides centres the tile with a literal 7 (half of 14) and backs it with a literal 16 (14
    /// + 2), so those must change along with this.
    /// </summary>
    public const double FolderSize = 14;      // folder tile width and height

    /// The folder/marker column's centre in the row's own x-space (0 = the expander's left). Rows and containers.
    public static double MarkerX(int level)
        => RowOriginX + level * IndentPerLevel + MarkerOffset;

    /// The text column's left edge in the row's own x-space: the row's inset plus the 22px gap on top of its
    /// indent.
    public static double TextX(int level)
        => RowOriginX + level * IndentPerLevel + TextOffset;

    /// Px per 100% zoom unit.
    public static double Density { get; set; } = 1;

    // Scales a size by Density and rounds it to whole pixels.
    protected static double Scaled(double normal) => System.Math.Round(normal * Density);

    protected NavRow(string key, int level, string title)
    {
        Key = key;
        Level = level;
        Title = title;
    }

    public string Key { get; }
    public int Level { get; }
    public string Title { get; }
    public ICommand? Activate { get; set; }

    /// The children, resolved at flatten time. Null for a market.
    public Func<IReadOnlyList<NavRow>>? Children { get; set; }

    /// True for the last child of its parent. Drives which rows stop drawing the guide below their own marker.
    public bool IsLast { get; set; }

    /// True for the first child of its parent.
    public bool IsFirst { get; set; }

    /// One entry per ancestor, outermost first: whether a guide line is drawn in that ancestor's column.
    public bool[] AncestorLines { get; set; } = Array.Empty<bool>();

    /// Where this row's marker sits, measured from the top of its bounds.
    public virtual double MidY => RowHeight / 2;

    /// Whether the row draws a folder marker.
    public virtual bool HasFolder => true;
    /// <summary>
    /// The left margin sits 4px before the text column: at level 1 that is 6 + 18 + 22 - 4 = 42.
    /// </summary>
    public Thickness RowMargin => new Thickness(TextX(Level) - 4, 1, 6, 1);

    /// <summary>
    /// TreeGuides listens for this notification to swap the open and closed folder.
    /// </summary>
    public bool IsOpen
    {
        get;
        set => Set(ref field, value);
    }

    public abstract double RowHeight { get; }
}

/// A row the user can favorite: a league, an event or a market.
public abstract class FavoriteRow : NavRow
{
    protected FavoriteRow(string key, int level, string title, string favoriteId, bool isFavorite, Action<FavoriteRow> onToggle)
        : base(key, level, title)
    {
        FavoriteId = favoriteId;
        _isFavorite = isFavorite;
        _onToggle = onToggle;
    }

    /// The id the favorite is stored under.
    public string FavoriteId { get; }

    // Backing for the star; a user change is reported through the toggle callback.
    private bool _isFavorite;
    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            // Set returns false for an unchanged value, so the callback fires only on a real
            // change, and only after the field holds the new value.
            if (!Set(ref _isFavorite, value, nameof(IsFavorite))) return;
            Raise(nameof(StarTip));
            _onToggle(this);
        }
    }

    // The star's tooltip, from the localized texts.
    public string StarTip => _isFavorite ? Text.Loc.I.RemoveFavorite : Text.Loc.I.AddFavorite;

    // Updates the star without invoking the toggle callback.
    public void SetFavoriteSilently(bool value)
    {
        // Raises the same notifications as the setter but skips the callback, so a state that came
        // from elsewhere isn't reported back.
        if (_isFavorite == value) return;
        _isFavorite = value;
        Raise(nameof(IsFavorite));
        Raise(nameof(StarTip));
    }

    private readonly Action<FavoriteRow> _onToggle;
}

public sealed class CountryRow : NavRow
{
    public CountryRow(string key, int level, string title, int count)
        : base(key, level, title)
    {
        CountText = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public string CountText { get; }
    /// <summary>
    /// Scaled rounds half to even: at Density 1.25, 34 becomes 42.5 and rounds to 42.
    /// </summary>
    public override double RowHeight => Scaled(34);
}

public sealed class LeagueRow : FavoriteRow
{
    public LeagueRow(string key, int level, string title, int count, string competitionId, bool isFavorite, Action<FavoriteRow> onToggle)
        : base(key, level, title, competitionId, isFavorite, onToggle)
    {
        CountText = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // The item count shown beside the title.
    public string CountText { get; }
    public override double RowHeight => Scaled(32);
}

public sealed partial class EventRow : FavoriteRow
{
    private LiveScore? _live;

    /// <summary>
    /// Must be assigned before IsLive or IsNotLive is read.
    /// </summary>
    public EventInfo Info { get; set; } = null!;

    /// Whether this is a live event ...
    public bool IsLive => Info.IsLive;

    /// ... and its inverse, since Avalonia bindings don't negate for us.
    public bool IsNotLive => !Info.IsLive;

    /// The kick-off time.
    public string TimeText { get; }

    /// True while the event's markets are being fetched.
    public bool IsLoading { get; set; }

    /// The live state (score and clock), or null when there is none.
    public LiveScore? Live
    {
        get => _live;
        set
        {
            // Equal values, including two nulls, raise nothing. All four derived properties read
            // _live, so each is raised on a change.
            if (Equals(_live, value)) return;
            _live = value;
            Raise(nameof(ScoreText));
            Raise(nameof(ClockText));
            Raise(nameof(HasScore));
            Raise(nameof(HasClock));
        }
    }

    /// The current score ("3 : 4"), or "" when there isn't one.
    public string ScoreText => _live?.Score ?? "";

    /// The elapsed clock ("37"), or "" when there isn't one.
    public string ClockText => _live?.Clock ?? "";

    /// Whether there is a score to show ...
    public bool HasScore => ScoreText.Length > 0;

    /// ... and whether there is a clock to show.
    public bool HasClock => ClockText.Length > 0;

    /// The market names the row shows under its title, e.g. "1X2  ·  Over/Under 2.5".
    public string MarketsText
    {
        get;
        set => Set(ref field, value);
    }

    public double TitleBandHeight => Scaled(30);
    /// <summary>
    /// Only the title band scales; the 24px below it does not, so at Density 1.5 the row is 45 + 24
    /// = 69.
    /// </summary>
    public override double RowHeight => Scaled(30) + 24;
    /// <summary>
    /// At Density 1 the marker sits 16px down, so the guides meet the folder beside the title, not
    /// at the row's middle.
    /// </summary>
    public override double MidY => 1 + TitleBandHeight / 2;  // centred on the title band
}

public sealed partial class MarketRow : FavoriteRow
{
    public MarketInfo Market { get; } = null!;
    public EventInfo Event { get; } = null!;
    public override double RowHeight => Scaled(30);
    /// <summary>
    /// TreeGuides draws only guide lines for a market row.
    /// </summary>
    public override bool HasFolder => false;

    /// The market's traded volume, e.g. "987T"; null when it isn't known.
    public string? VolumeText { get; }

    public bool IsSelected
    {
        get;
        set => Set(ref field, value);
    }
}
