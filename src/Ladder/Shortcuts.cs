/*
 * Turns keyboard actions into text gestures like "Ctrl+H" and back. Each profile keeps its
 * gestures in IProfile.Shortcuts, keyed by the action's enum name, and a fixed table fills in any
 * action the profile lacks. Gesture writes a key press in the same text form, so Find can match it
 * against every action's gesture with a case-insensitive string compare. IsHeld goes the other
 * way: it splits a gesture into modifiers and one key and tests them against what is held now.
 * ModifierText always writes modifiers as Ctrl, Alt, Shift, Cmd, so a stored gesture matches in
 * Find only if it uses that order.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;

namespace CyraVan.App.Ladder;

/// <summary>Atalhos configuráveis: acção → combinação (texto). Vive no perfil activo.</summary>
public static class Shortcuts
{
    /// <summary>
    /// Actions missing from this table, such as OrderBrush and the MarketCancel actions, have no
    /// default gesture. GestureOf returns "" for them until the profile sets one.
    /// </summary>
    static readonly Dictionary<ShortcutAction, string> Defaults = new()
    {
        [ShortcutAction.Bankroll] = "F9",
        [ShortcutAction.PositionsPanel] = "F8",
        [ShortcutAction.PnlPanel] = "F7",
        [ShortcutAction.CancelAll] = "X",
        [ShortcutAction.CancelBacks] = "C",
        [ShortcutAction.CancelLays] = "Z",
        [ShortcutAction.CancelFirstBack] = "E",
        [ShortcutAction.CancelFirstLay] = "Q",
        [ShortcutAction.Hedge] = "Ctrl+H",
        [ShortcutAction.StakeS] = "S",
        [ShortcutAction.StakeL] = "L",
        [ShortcutAction.StakeP] = "P",
        [ShortcutAction.StakeM] = "M",
        [ShortcutAction.PreviousPreset] = "Left",
        [ShortcutAction.NextPreset] = "Right",
        [ShortcutAction.Centre] = "Space",
        [ShortcutAction.MassOrders] = "Alt",
        [ShortcutAction.ColumnWidths] = "Ctrl+E",
    };

    /// <summary>
    /// A profile entry takes priority even when it is "". Storing an empty gesture therefore clears
    /// an action that has a default.
    /// </summary>
    public static string GestureOf(IProfile p, ShortcutAction a)
        => p.Shortcuts.TryGetValue(a.ToString(), out var g) ? g : Defaults.GetValueOrDefault(a, "");

    /// <summary>
    /// Uses the same ToString key that GestureOf reads, so a set gesture overrides the default at
    /// once.
    /// </summary>
    public static void Set(IProfile p, ShortcutAction a, string gesture) => p.Shortcuts[a.ToString()] = gesture;

    /// <summary>Acção atribuída a uma tecla pressionada (e seus modificadores).</summary>
    public static ShortcutAction? Find(IProfile p, Key key, KeyModifiers mods)
    {
        // Bare modifiers, Escape and None give null, so those presses never trigger an action.
        var gesture = Gesture(key, mods);
        if (gesture == null) return null;
        // Actions are tried in enum order, and the first match wins if two actions share a
        // gesture. An unassigned action ("") never matches, because Gesture never returns an empty
        // string.
        foreach (var a in System.Enum.GetValues<ShortcutAction>())
            if (string.Equals(GestureOf(p, a), gesture, System.StringComparison.OrdinalIgnoreCase)) return a;
        return null;
    }

    /// <summary>Escreve uma tecla (com os modificadores que estão a ser carregados) em texto configurável.
    /// Nil se não for uma tecla utilizável (modificadores soltos, etc).</summary>
    public static string? Gesture(Key key, KeyModifiers mods)
    {
        // Top-row and numpad digits both become "0".."9", so Ctrl+D5 and Ctrl+NumPad5 both give
        // "Ctrl+5". Letters use their enum name ("A".."Z"). Keys not listed, such as F9, fall
        // through to their enum name, which matches the defaults.
        var k = key switch
        {
            Key.Space => "Space", Key.Enter => "Enter", Key.Tab => "Tab", Key.Up => "Up", Key.Down => "Down",
            Key.Left => "Left", Key.Right => "Right", Key.PageUp => "PageUp", Key.PageDown => "PageDown",
            Key.Home => "Home", Key.End => "End", Key.Insert => "Insert", Key.Delete => "Delete",
            Key.None or Key.Escape => null,
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            >= Key.A and <= Key.Z => key.ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
            Key.OemPlus or Key.Add => "+", Key.OemMinus or Key.Subtract => "-", Key.OemComma => ",", Key.OemPeriod or Key.Decimal => ".",
            Key.Multiply => "*", Key.Divide => "/",
            Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
                or Key.LWin or Key.RWin => null,
            _ => key.ToString(),
        };
        if (k == null) return null;
        // The modifier prefix ends in "+", so Ctrl plus OemPlus gives "Ctrl++". IsHeld has to
        // split that back with care.
        return ModifierText(mods, true) + k;
    }

    /// <summary>A combinação está a ser carregada agora? Todos os modificadores têm de bater certo.
    /// O último elemento da combinação pode ser uma tecla normal (+ e - incluídos).</summary>
    public static bool IsHeld(IProfile p, ShortcutAction a, KeyModifiers mods, IReadOnlyCollection<Key> held)
    {
        // An empty gesture means the action is unassigned, so it can never count as held.
        var g = GestureOf(p, a);
        if (g.Length == 0) return false;
        // Splitting "Ctrl++" with empty entries removed leaves only "Ctrl", and "+" leaves nothing,
        // so the next line puts the '+' key back.
        var parts = g.Split('+', System.StringSplitOptions.RemoveEmptyEntries).ToList();
        if (g.EndsWith('+')) parts.Add("+");
        // List.Remove returns whether the name was found and removes it. After these calls only
        // the non-modifier key, if there is one, stays in parts.
        bool ctrl = parts.Remove("Ctrl"), alt = parts.Remove("Alt"), shift = parts.Remove("Shift"), cmd = parts.Remove("Cmd");
        // Modifiers must match exactly. For the default MassOrders gesture "Alt", holding
        // Alt+Shift fails here because Shift is down but not in the gesture.
        if (mods.HasFlag(KeyModifiers.Control) != ctrl || mods.HasFlag(KeyModifiers.Alt) != alt
            || mods.HasFlag(KeyModifiers.Shift) != shift || mods.HasFlag(KeyModifiers.Meta) != cmd) return false;
        // A modifier-only gesture such as "Alt" counts as held once the modifier check above
        // passes. A gesture with nothing left and no modifiers does not.
        if (parts.Count == 0) return ctrl || alt || shift || cmd;
        // Each held key is written again with no modifiers and compared with the single remaining
        // part. For "Ctrl+H", the function is true only while Ctrl alone is down and H is among
        // the held keys.
        return held.Any(k => Gesture(k, 0) is { } t && string.Equals(t, parts[0], System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Atalhos que actuam enquanto a tecla está carregada.</summary>
    public static bool IsHeldAction(ShortcutAction a)
        => a is ShortcutAction.OrderBrush or ShortcutAction.MassOrders;

    /// <summary>
    /// Writes the pressed modifiers without a trailing "+", for example "Alt" or "Ctrl+Shift". This
    /// is the form IsHeld accepts for modifier-only gestures. Returns null when no modifier is
    /// down.
    /// </summary>
    public static string? ModifiersOnly(KeyModifiers mods)
    {
        var t = ModifierText(mods, false);
        return t.Length == 0 ? null : t;
    }

    /// <summary>
    /// The fixed order here decides the text every generated gesture uses. Stored gestures in
    /// another order will not match in Find.
    /// </summary>
    static string ModifierText(KeyModifiers mods, bool trailingPlus)
    {
        var parts = new List<string>();
        if (mods.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (mods.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        if (mods.HasFlag(KeyModifiers.Meta)) parts.Add("Cmd");
        return parts.Count == 0 ? "" : string.Join("+", parts) + (trailingPlus ? "+" : "");
    }

    /// <summary>
    /// Each label is given in four languages to Loc.I.Pick. Any action without a case here shows
    /// its enum name instead.
    /// </summary>
    public static string Label(ShortcutAction a) => a switch
    {
        ShortcutAction.CancelAll => Text.Loc.I.Pick("Cancelar todas — runner", "Cancelar todas — runner", "Cancel all bets — runner", "Otkaži sve — učesnik"),
        ShortcutAction.CancelBacks => Text.Loc.I.Pick("Cancelar backs — runner", "Cancelar backs — runner", "Cancel back bets — runner", "Otkaži back — učesnik"),
        ShortcutAction.CancelLays => Text.Loc.I.Pick("Cancelar lays — runner", "Cancelar lays — runner", "Cancel lay bets — runner", "Otkaži lay — učesnik"),
        ShortcutAction.CancelFirstBack => Text.Loc.I.Pick("Cancelar o primeiro back — runner", "Cancelar el primer back — runner", "Cancel first back — runner", "Otkaži prvi back — učesnik"),
        ShortcutAction.CancelFirstLay => Text.Loc.I.Pick("Cancelar o primeiro lay — runner", "Cancelar el primer lay — runner", "Cancel first lay — runner", "Otkaži prvi lay — učesnik"),
        ShortcutAction.Hedge => Text.Loc.I.Pick("Hedge — runner", "Hedge — runner", "Hedge — runner", "Hedž — učesnik"),
        ShortcutAction.StakeS => Text.Loc.I.Pick("Tipo de stake: Stake", "Tipo de stake: Stake", "Stake type: Stake", "Vrsta uloga: Ulog"),
        ShortcutAction.StakeL => Text.Loc.I.Pick("Tipo de stake: Responsabilidade", "Tipo de stake: Responsabilidad", "Stake type: Liability", "Vrsta uloga: Odgovornost"),
        ShortcutAction.StakeP => Text.Loc.I.Pick("Tipo de stake: Lucro", "Tipo de stake: Beneficio", "Stake type: Profit", "Vrsta uloga: Dobit"),
        ShortcutAction.StakeM => Text.Loc.I.Pick("Tipo de stake: Misto", "Tipo de stake: Mixto", "Stake type: Mix", "Vrsta uloga: Mešovito"),
        ShortcutAction.PreviousPreset => Text.Loc.I.Pick("Preset anterior", "Preset anterior", "Previous stake preset", "Prethodna prečica"),
        ShortcutAction.NextPreset => Text.Loc.I.Pick("Preset seguinte", "Preset siguiente", "Next stake preset", "Sledeća prečica"),
        ShortcutAction.Centre => Text.Loc.I.Pick("Centrar as ladders", "Centrar las ladders", "Centre the ladders", "Centriraj lestvice"),
        ShortcutAction.MarketCancelAll => Text.Loc.I.Pick("Cancelar todas — mercado", "Cancelar todas — mercado", "Cancel all bets — market", "Otkaži sve — tržište"),
        ShortcutAction.MarketCancelBacks => Text.Loc.I.Pick("Cancelar backs — mercado", "Cancelar backs — mercado", "Cancel back bets — market", "Otkaži back — tržište"),
        ShortcutAction.MarketCancelLays => Text.Loc.I.Pick("Cancelar lays — mercado", "Cancelar lays — mercado", "Cancel lay bets — market", "Otkaži lay — tržište"),
        ShortcutAction.PositionsPanel => Text.Loc.I.Pick("Painel de posições (com hedge / sem hedge)", "Panel de posiciones (con hedge / sin hedge)", "Positions panel (hedged / unhedged)", "Panel pozicija (sa / bez hedža)"),
        ShortcutAction.OrderBrush => Text.Loc.I.Pick("Pincel de ordens (manter premida, carregar em Back/Lay e arrastar)", "Pincel de órdenes (mantener, pulsar en Back/Lay y arrastrar)", "Order brush (hold, press on Back/Lay and drag)", "Četka naloga (držati, kliknuti Back/Lay i prevući)"),
        ShortcutAction.PnlPanel => Text.Loc.I.Pick("Painel de P/L (verde / vermelho por mercado e dia)", "Panel de P/L (verde / rojo por mercado y día)", "P/L panel (green / red by market and day)", "P/L panel (zeleno / crveno po tržištu i danu)"),
        ShortcutAction.ColumnWidths => Text.Loc.I.Pick("Colunas: editar (larguras, ordem) / trancar", "Columnas: editar (anchos, orden) / bloquear", "Columns: edit (widths, order) / lock", "Kolone: uredi (širine, redosled) / zaključaj"),
        ShortcutAction.MassOrders => Text.Loc.I.Pick("Ordens em massa (manter e clicar em Back/Lay: uma ordem por tick, ver Staking)", "Órdenes en masa (mantener y pulsar Back/Lay: una orden por tick, ver Staking)", "Mass orders (hold and click Back/Lay: one order per tick, Staking tab)", "Masovni nalozi (držati i kliknuti Back/Lay: jedan nalog po tiku)"),
        ShortcutAction.Bankroll => Text.Loc.I.Pick("Painel da banca (saldo e exposição)", "Panel de la banca (saldo y exposición)", "Bankroll panel (balance and exposure)", "Panel banke (stanje i izloženost)"),
        _ => a.ToString(),
    };
}
