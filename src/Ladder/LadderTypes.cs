using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyraVan.App.Provider.Mm;

namespace CyraVan.App.Ladder;

/// <summary>Where a ladder's prices and offers come from (demo or exchange).</summary>
public interface ILadderSource
{
    bool IsLive { get; }
    event Action<List<MmOffer>>? OffersPushed;
    Task<MarketBook> BookAsync(string eventId, string marketId, CancellationToken ct);
    Task<List<MmOffer>> OffersAsync(CancellationToken ct);
    Task<PlaceResult> PlaceAsync(string eventId, string marketId, string runnerId, bool back, decimal odds, decimal stake, bool keepInPlay);
    Task<List<MmOffer>> CancelAsync(IReadOnlyCollection<string> ids);
    Task<List<PlaceResult>> PlaceManyAsync(string eventId, string marketId,
        IReadOnlyList<(string Runner, bool Back, decimal Odds, decimal Stake)> orders, bool keepInPlay);
}

/// <summary>The ladder settings a profile carries: the main settings or a named <see cref="Profile"/>.</summary>
public interface IProfile
{
    LadderStyle Ladder { get; }
    decimal LadderStake { get; set; }
    bool PlaceOnRelease { get; set; }
    bool AutoCentreOnLeave { get; set; }
    bool ConfirmBets { get; set; }
    bool CancelOnHedge { get; set; }
    bool CountClosingFee { get; set; }
    bool CancelNewestOnClick { get; set; }
    bool WarnCloseNotHedged { get; set; }
    bool WarnCloseUnmatched { get; set; }
    bool CrossMatchBinary { get; set; }
    bool CancelKeysWholeLadder { get; set; }
    bool BrushWithoutKey { get; set; }
    Dictionary<string, string> Shortcuts { get; }
}

/// <summary>The ladder's columns; the names are stored in the settings.</summary>
public enum LadderColumn { Volume, PL, MyBacks, Back, Odds, Lay, MyLays, Chart }

/// <summary>The ladder's base palettes.</summary>
public enum LadderProfile { Teal, Classic, Dark }

/// <summary>What the stake box means: Stake, Liability, Profit, Mix.</summary>
public enum StakeType { S, L, P, M }

/// <summary>Shortcut actions, in the order the settings list them and <see cref="Shortcuts.Find"/> checks them.</summary>
public enum ShortcutAction
{
    CancelAll, CancelBacks, CancelLays, CancelFirstBack, CancelFirstLay, Hedge,
    StakeS, StakeL, StakeP, StakeM, PreviousPreset, NextPreset, Centre,
    MarketCancelAll, MarketCancelBacks, MarketCancelLays,
    PositionsPanel, OrderBrush, PnlPanel, ColumnWidths, MassOrders, Bankroll,
}
