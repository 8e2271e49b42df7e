/*
 * View models for one game card and the markets listed inside it, meant for XAML binding through
 * ViewModelBase notifications. The Live setter re-raises every score and clock property derived
 * from it, and IsExpanded re-raises the two folder flags. Setting IsFavorite on either class first
 * raises its own notifications and then calls the owner's callback, while SetFavoriteSilently
 * changes the same state without calling it. CardRowItem pairs a list of cards with a column
 * count.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CyraVan.App.Catalog;
using CyraVan.App.Infrastructure;
using CyraVan.App.Text;

namespace CyraVan.App.Main;

public sealed record CardRowItem(IReadOnlyList<GameCard> Cards, int Columns);

// Jogo com pasta — nome, hora, nº de mercados e odds
public sealed class GameCard : ViewModelBase
{
    readonly Action<string, bool> _onFavorite;
    LiveScore? _live;
    string _marketsText;
    bool _isExpanded;
    bool _isFavorite;

    public GameCard(EventInfo info, string path, string timeText, string volumeText,
        bool isFavorite, Action<string, bool> onFavorite)
    {
        Info = info;
        Path = path;
        TimeText = timeText;
        VolumeText = volumeText;
        _isFavorite = isFavorite;
        _onFavorite = onFavorite;
        _marketsText = "";
        // The first separator found splits the name and the count of 2 keeps any later separator
        // in Away, so "A v B - C" gives Home "A" and Away "B - C"; a name with no separator leaves
        // Away null.
        var parts = info.Name.Split([" v ", " vs ", " - "], 2, StringSplitOptions.TrimEntries);
        Home = parts[0];
        Away = parts.Length > 1 ? parts[1] : null;
    }

    // setável: pode ser trocado pelo evento completo
    public EventInfo Info { get; set; }
    public string Path { get; }
    public string Home { get; }
    public string? Away { get; }
    public bool HasAway => Away is not null;
    public bool IsLive => Info.IsLive;
    public bool IsNotLive => !Info.IsLive;
    public string TimeText { get; }
    // placar/cronômetro ao vivo — null até chegar o primeiro sinal
    public LiveScore? Live
    {
        get => _live;
        set
        {
            // The four notifications are skipped when the same score arrives again.
            if (Equals(_live, value)) return;
            _live = value;
            Raise(nameof(ScoreText));
            Raise(nameof(ClockText));
            Raise(nameof(HasScore));
            Raise(nameof(HasClock));
        }
    }
    public string ScoreText => _live?.Score ?? "";
    public string ClockText => _live?.Clock ?? "";
    public bool HasScore => ScoreText.Length > 0;
    public bool HasClock => ClockText.Length > 0;
    public string VolumeText { get; }
    public bool IsLoading { get; set; }
    public ObservableCollection<CardMarket> Markets { get; } = new();

    public ICommand? Toggle { get; set; }

    public string MarketsText
    {
        get => _marketsText;
        set => Set(ref _marketsText, value, nameof(MarketsText));
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Set returns false when the value is unchanged, so the folder flags are re-raised
            // only on a real change.
            if (!Set(ref _isExpanded, value, nameof(IsExpanded))) return;
            Raise(nameof(IsFolderClosed));
            Raise(nameof(IsFolderOpen));
        }
    }

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (!Set(ref _isFavorite, value, nameof(IsFavorite))) return;
            Raise(nameof(StarTip));
            // The callback runs after the notifications and gets the current Info.Id, which
            // follows any later replacement of Info.
            _onFavorite(Info.Id, value);
        }
    }

    public string StarTip => IsFavorite ? Loc.I.RemoveFavorite : Loc.I.AddFavorite;

    // nº de colunas dos mercados no card
    public int MarketColumns { get; init; } = 1;
    /// <summary>
    /// Both folder flags stay false for a live event, whatever IsExpanded holds.
    /// </summary>
    public bool IsFolderClosed => !IsExpanded && !Info.IsLive;
    public bool IsFolderOpen => IsExpanded && !Info.IsLive;

    // troca pelo estado vindo do disco — sem regravar o arquivo
    public void SetFavoriteSilently(bool value)
    {
        if (IsFavorite == value) return;
        // Writing the field directly, not the property, keeps _onFavorite from being called.
        _isFavorite = value;
        Raise(nameof(IsFavorite));
        Raise(nameof(StarTip));
    }
}

// Mercado do card, pronto para o XAML
public sealed class CardMarket : ViewModelBase
{
    readonly string _eventId;
    readonly Action<string, string, bool> _onFavorite;
    bool _isFavorite;

    public CardMarket(string id, string eventId, string name, string volumeText,
        bool isFavorite, Action<string, string, bool> onFavorite)
    {
        _eventId = eventId;
        _onFavorite = onFavorite;
        Id = id;
        Name = name;
        VolumeText = volumeText;
        _isFavorite = isFavorite;
    }

    public string Id { get; }
    public string Name { get; }
    public string VolumeText { get; }
    public ICommand? Open { get; init; }

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (!Set(ref _isFavorite, value, nameof(IsFavorite))) return;
            Raise(nameof(StarTip));
            // The owning event id goes with the market id, so the callback can place the market
            // under its event.
            _onFavorite(Id, _eventId, value);
        }
    }

    public string StarTip => IsFavorite ? Loc.I.RemoveFavorite : Loc.I.AddFavorite;

    // troca pelo estado vindo do disco (ao abrir um evento) — sem regravar o arquivo
    public void SetFavoriteSilently(bool value)
    {
        if (IsFavorite == value) return;
        // As on GameCard, going past the property leaves _onFavorite uncalled.
        _isFavorite = value;
        Raise(nameof(IsFavorite));
        Raise(nameof(StarTip));
    }
}
