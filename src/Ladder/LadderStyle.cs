/*
 * Holds the serializable look of the ladder: fonts, per-section weights, stake presets, column
 * order, visibility and widths, and palette overrides. Visible and Move both treat Columns as a
 * list with duplicates removed and any missing DefaultColumns entry appended at the end, so a
 * saved list that lacks a column still shows it. Colors assembles the palette from the profile,
 * the brand frame and the overrides. Clone copies an instance through a JSON round trip. The
 * static Changed event fires only when RaiseChanged is called; the setters never fire it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Avalonia.Media;
using CyraVan.App.Theme;

namespace CyraVan.App.Ladder
{
    // What the ladder looks like, apart from where it sits on the screen.
    public sealed class LadderStyle
    {
        // The profile's own palette unless an override has been set.
        public LadderProfile Profile { get; set; }

        /// <summary>
        /// Maps palette entry names to hex strings. Colors applies them in dictionary order, after
        /// the profile palette.
        /// </summary>
        public Dictionary<string, string> Overrides { get; set; } = new();

        public string GridFont { get; set; } = "";
        public double GridFontSize { get; set; } = 13;
        public double HeaderFontSize { get; set; } = 11;
        public double RunnerFontSize { get; set; } = 12;
        public double TitleFontSize { get; set; } = 12;
        public double RowHeight { get; set; } = 24;
        public double CellTextOffset { get; set; }

        // Every weight as a number 100 to 900.
        public int TitleWeight { get; set; } = 600;
        public int InfoWeight { get; set; } = 400;
        public int RunnerWeight { get; set; } = 600;
        public int StakeWeight { get; set; } = 500;
        public int WhatIfWeight { get; set; } = 400;
        public int PresetWeight { get; set; } = 400;
        public int HeaderWeight { get; set; } = 600;
        public int GridWeight { get; set; } = 500;
        public int OddsWeight { get; set; } = 400;
        public int BetsWeight { get; set; } = 400;

        /// <summary>
        /// Any id not listed here, including a misspelled one, reads BetsWeight. SetWeight likewise
        /// writes BetsWeight for any unknown id.
        /// </summary>
        public int WeightOf(string section) => section switch
        {
            "Title" => TitleWeight, "Info" => InfoWeight, "Runner" => RunnerWeight,
            "Stake" => StakeWeight, "WhatIf" => WhatIfWeight, "Preset" => PresetWeight,
            "Header" => HeaderWeight, "Grid" => GridWeight, "Odds" => OddsWeight,
            _ => BetsWeight,
        };

        public void SetWeight(string section, int weight)
        {
            switch (section)
            {
                case "Title": TitleWeight = weight; break;
                case "Info": InfoWeight = weight; break;
                case "Runner": RunnerWeight = weight; break;
                case "Stake": StakeWeight = weight; break;
                case "WhatIf": WhatIfWeight = weight; break;
                case "Preset": PresetWeight = weight; break;
                case "Header": HeaderWeight = weight; break;
                case "Grid": GridWeight = weight; break;
                case "Odds": OddsWeight = weight; break;
                default: BetsWeight = weight; break;
            }
        }

        /// <summary>
        /// Values are clamped but not rounded to hundreds. For example, 950 becomes 900, 40 becomes
        /// 100, and 450 passes through as 450.
        /// </summary>
        public static FontWeight Weight(int w) => (FontWeight)Math.Clamp(w, 100, 900);

        public bool ShowCents { get; set; }
        public bool RoundAmounts { get; set; }
        public int MassTicks { get; set; }
        public bool TintAllEmpty { get; set; }
        public bool HoverHighlight { get; set; }
        public bool ShowScrollbar { get; set; }
        public int ScrollRows { get; set; } = 14;
        public bool DepthBars { get; set; }

        public bool InvertedBackLay { get; set; }

        public bool BetsSingleColumn { get; set; }

        public bool UnmatchedInHeader { get; set; }
        public double FooterHeight { get; set; }
        public StakeType StakeType { get; set; } = StakeType.S;
        public List<decimal> Presets { get; set; } = new() { 5, 10, 25, 50 };

        // What each preset does when clicked, in the same order as Presets.
        public List<StakeType> PresetTypes { get; set; } = new() { StakeType.S, StakeType.S, StakeType.S, StakeType.S };

        /// <summary>
        /// An index past the end of PresetTypes yields S, so Presets may be longer than
        /// PresetTypes.
        /// </summary>
        public StakeType PresetType(int i) => i < PresetTypes.Count ? PresetTypes[i] : StakeType.S;

        /// <summary>
        /// The list is padded with S up to index i. For example, with 4 entries and i = 6, three S
        /// entries are added and then index 6 is set.
        /// </summary>
        public void SetPresetType(int i, StakeType t)
        {
            while (PresetTypes.Count <= i)
                PresetTypes.Add(StakeType.S);
            PresetTypes[i] = t;
        }
        public bool PresetsFollowType { get; set; }
        public bool PresetsBelowGrid { get; set; }
        public double PresetChipPadding { get; set; }

        /// <summary>
        /// ToList gives each instance its own list, so editing Columns or Hidden never alters the
        /// shared static arrays.
        /// </summary>
        public List<LadderColumn> Columns { get; set; } = DefaultColumns.ToList();
        public List<LadderColumn> Hidden { get; set; } = DefaultHidden.ToList();

        // The default widths when nothing has been resized.
        public static double DefaultWidth(LadderColumn c) => c switch
        {
            LadderColumn.Volume => 46,
            LadderColumn.PL => 56,
            LadderColumn.MyBacks or LadderColumn.MyLays => 48,
            LadderColumn.Back or LadderColumn.Lay => 60,
            LadderColumn.Odds => 52,
            _ => 70,
        };

        /// <summary>
        /// Only columns that have been dragged have an entry here.
        /// </summary>
        public Dictionary<LadderColumn, double> Widths { get; set; } = new();

        // The width a column is drawn at: what it has been dragged to, else its default.
        public double Width(LadderColumn c)
            => BaseWidth(c) + (c == LadderColumn.Odds && ShowCents ? 26 : 0);

        /// <summary>
        /// A stored width below 24 is ignored. For example, a stored 10 for Odds yields the default
        /// 52, which Width then raises to 78 when ShowCents adds 26.
        /// </summary>
        public double BaseWidth(LadderColumn c)
            => Widths.TryGetValue(c, out var w) && w >= 24 ? w : DefaultWidth(c);

        // Columns shown, in the order they are shown.
        [JsonIgnore]
        public IReadOnlyList<LadderColumn> Visible
        {
            get
            {
                // Example: with Columns [Odds, Back, Odds] and the default Hidden, the merged list
                // is [Odds, Back, Volume, PL, MyBacks, Lay, MyLays, Chart], and Visible is [Odds,
                // Back, Volume, PL, Lay].
                var shown = Columns.Distinct().ToList();
                foreach (var c in DefaultColumns)
                    if (!shown.Contains(c))
                        shown.Add(c);
                // Odds is kept even when it appears in Hidden.
                return shown.Where(c => c == LadderColumn.Odds || !Hidden.Contains(c)).ToList();
            }
        }

        /// <summary>
        /// This order is also the order in which missing columns are appended.
        /// </summary>
        public static readonly LadderColumn[] DefaultColumns =
        {
            LadderColumn.Volume, LadderColumn.PL, LadderColumn.MyBacks,
            LadderColumn.Back, LadderColumn.Odds, LadderColumn.Lay,
            LadderColumn.MyLays, LadderColumn.Chart,
        };
        public static readonly LadderColumn[] DefaultHidden =
        {
            LadderColumn.MyBacks, LadderColumn.MyLays, LadderColumn.Chart,
        };

        // Moving a column to a place among the visible ones.
        public void Move(LadderColumn column, int visibleIndex)
        {
            // The target index counts only visible columns, but the reorder works on the full list
            // so hidden columns keep their place. The column is inserted just before the visible
            // column now at that index, or at the end if the index is past the visible count.
            // Example: Visible [Volume, PL, Back, Odds, Lay]; moving Lay to 1 anchors on PL and
            // gives [Volume, Lay, PL, Back, Odds].
            var shown = Visible.ToList();
            var order = Columns.Distinct().ToList();
            foreach (var c in DefaultColumns)
                if (!order.Contains(c))
                    order.Add(c);
            order.Remove(column);
            LadderColumn? anchor = visibleIndex < shown.Count ? shown[visibleIndex] : null;
            // Dropping a column onto its own slot anchors on the next visible column, so the
            // column stays where it was.
            if (anchor == column && visibleIndex + 1 < shown.Count)
                anchor = shown[visibleIndex + 1];
            var usedAt = anchor is { } a ? order.IndexOf(a) : -1;
            order.Insert(usedAt < 0 ? order.Count : usedAt, column);
            Columns = order;
        }

        /// <summary>
        /// Acts as an XOR. Back holds backs unless InvertedBackLay is set, and then Lay holds them
        /// instead.
        /// </summary>
        public bool HeaderHoldsBacks(LadderColumn col) => (col == LadderColumn.Back) != InvertedBackLay;

        public static event Action Changed;

        public static void RaiseChanged() => Changed?.Invoke();

        // The palette the current profile uses, with the overrides laid over it.
        public LadderColors Colors()
        {
            // Any profile other than Classic or Dark gets the Teal palette.
            var c = Profile switch
            {
                LadderProfile.Classic => LadderColors.Classic(),
                LadderProfile.Dark => LadderColors.Dark(),
                _ => LadderColors.Teal(),
            };
            // The brand frame is applied before the overrides, so the overrides win.
            if (Brand.IsObvidex)
                c.ArbplayFrame();
            foreach (var (name, hex) in Overrides)
                c.Set(name, hex);
            return c;
        }

        /// <summary>
        /// Opaque colors are written as #RRGGBB, and all others as #AARRGGBB.
        /// </summary>
        public static string Hex(Color c) => c.A == 255
            ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
            : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

        /// <summary>
        /// Copies only what the serializer writes, so Visible is skipped, since it is JsonIgnore. A
        /// null result falls back to a default instance.
        /// </summary>
        public LadderStyle Clone()
            => System.Text.Json.JsonSerializer.Deserialize<LadderStyle>(
                   System.Text.Json.JsonSerializer.Serialize(this)) ?? new LadderStyle();

        /// <summary>
        /// The Id of each row is the key passed to WeightOf and SetWeight. The other four fields
        /// are that section's label in the settings languages.
        /// </summary>
        public static readonly (string Id, string Pt, string Es, string En, string Sr)[] WeightSections =
        {
            ("Title", "Título da janela", "Título de la ventana", "Window title", "Naslov prozora"),
            ("Info", "Linha do cash out e negociado", "Línea del cash out y negociado", "Cash out and matched line", "Red cash out i promet"),
            ("Runner", "Nome do runner", "Nombre del runner", "Runner name", "Ime učesnika"),
            ("Stake", "Stake e S/L/P/M", "Stake y S/L/P/M", "Stake and S/L/P/M", "Ulog i S/L/P/M"),
            ("WhatIf", "Linha «e se»", "Línea «y si»", "What-if line", "Red «šta ako»"),
            ("Preset", "Presets", "Presets", "Presets", "Prečice"),
            ("Grid", "Células (back, lay, P/L, volume)", "Celdas (back, lay, P/L, volumen)", "Cells (back, lay, P/L, volume)", "Ćelije (back, lay, P/L, promet)"),
            ("Odds", "Coluna das odds", "Columna de cuotas", "Odds column", "Kolona kvota"),
            ("Bets", "Apostas e gráfico", "Apuestas y gráfico", "Bets and graph", "Opklade i grafikon"),
        };
    }
}
