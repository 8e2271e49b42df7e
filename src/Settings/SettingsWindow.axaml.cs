/*
 * Edits the app's live settings object in place, not a copy. Each tab's body is rebuilt in code
 * from small row builders (Section, Toggle, Stepper, Choice and others). Every edit goes through
 * Changed, which saves, applies the settings, tells open ladders to repaint and, when asked,
 * re-renders the window. The constructor clones the settings before any edit, so Cancel can copy
 * that clone back; Save and the close button only save again. Two tunnel-phase key handlers
 * capture shortcut gestures while one action is listening. The _building flag mutes combo
 * SelectionChanged events that rebuilding itself raises.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CyraVan.App.Infrastructure;
using CyraVan.App.Ladder;
using CyraVan.App.Sound;
using CyraVan.App.Text;
using CyraVan.App.Theme;
using Color = Avalonia.Media.Color;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;

namespace CyraVan.App.Settings
{
    /// <summary>Abas: ladder, staking, atalhos, sons, perfis, visual, navegador, geral
    /// — ao lado, uma ladder a pré-visualizar.</summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Order matters: BuildTabs lays out one button per member in this order. Ladder is first,
        /// so it is the tab a fresh window opens on. ShowTab only accepts these exact member names.
        /// </summary>
        private enum Tab { Ladder, Staking, Shortcuts, Sounds, Profiles, Visual, Navigator, General }

        /// <summary>
        /// The single open instance, shared by every caller of ShowSingle. It is cleared by the
        /// window's Closed handler, so a closed window is never reused.
        /// </summary>
        private static SettingsWindow _open;
        /// <summary>
        /// The same object the rest of the app reads. Setters below write to it directly, and
        /// Changed saves it at once, so an edit is live before Save is pressed.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Taken in the constructor before any control exists. Neither Save nor Changed updates it,
        /// so a Cancel always returns to the state at opening.
        /// </summary>
        private readonly AppSettings _snapshot;        // o que estava guardado quando abriu — Cancelar volta aqui
        /// <summary>
        /// The tab Render draws. It is changed by the tab buttons and by ShowTab, and
        /// RefreshFxAsync reads it to decide whether a late rate needs a rebuild.
        /// </summary>
        private Tab _tab;
        /// <summary>
        /// Either _settings itself (the main profile) or one element of _settings.Profiles. The
        /// Ladder, Staking, Shortcuts and Visual tabs read and write through it. DeleteProfileAsync
        /// compares it by reference to fall back to _settings.
        /// </summary>
        private IProfile _target;          // o perfil em edição
        /// <summary>
        /// Both the Cancel button and Esc in the tunnel handler call Cancel. The guard keeps the
        /// restore from running a second time, for example if Esc arrives while Close is already in
        /// progress.
        /// </summary>
        private bool _cancelled;           // evita repor duas vezes
        /// <summary>
        /// Set for the whole of Render. Assigning SelectedIndex on combos while they are built
        /// raises SelectionChanged, and each handler returns early on this flag, so no setter or
        /// Changed runs from a rebuild.
        /// </summary>
        private bool _building;

        /// <summary>
        /// The action whose key box is listening, or null. While it is set, OnKeyDownTunnel
        /// swallows every key. Switching tabs, Esc, a completed gesture or a second click on the
        /// same box clears it.
        /// </summary>
        private ShortcutAction? _capturing;
        /// <summary>
        /// Reset to None when a capture starts and after every modifier key-up. Key-downs of Ctrl,
        /// Alt and Shift OR their flags into it.
        /// </summary>
        private KeyModifiers _heldMods;    // o que se carregou para uma ação de tecla só (ladder aberta)
        /// <summary>
        /// Index-aligned with the sport combo of each automatic rule: the combo shows SportName of
        /// each entry, and the chosen index is mapped back to this raw key. "*" matches any sport.
        /// </summary>
        private static readonly string[] RuleSports = ["*", "football", "tennis", "basketball", "ice-hockey", "american-football",
            "rugby-union", "rugby-league", "cricket", "golf", "mma", "australian-rules", "baseball",
            "boxing", "handball", "darts", "snooker"];
        /// <summary>
        /// Same scheme as RuleSports, for the rule's market kind. A stored value missing from the
        /// array gives IndexOf −1, which SimpleCombo shows as the first entry ("*").
        /// </summary>
        private static readonly string[] RuleKinds = ["*", "Outcomes", "OverUnder", "Handicap", "CorrectScore", "Other"];   // o do catálogo da API

        /// <summary>Abre-se como esta ou sai na frente, com a aba pedida (p.ex. «galeria» vai para Visual).</summary>
        public static void ShowSingle(Window owner, string tab = null)
        {
            // A second request reuses the open window. It switches tab if one was named and brings
            // the window forward instead of opening another.
            if (_open is not null)
            {
                if (tab is not null) _open.ShowTab(tab);
                _open.Activate();
                return;
            }
            // Without the application object there are no settings to edit, so nothing opens.
            if (Application.Current is not App app) return;
            // The window gets the application's live settings object, not a copy, so its edits
            // reach the rest of the app directly.
            _open = new SettingsWindow(app.Settings);
            // The tab is set before Show, so the first visible frame already has it.
            if (tab is not null) _open.ShowTab(tab);
            // Closing the window by any route frees the slot, so the next ShowSingle builds a new
            // window with a new snapshot.
            _open.Closed += (_, _) => _open = null;
            // With an owner the window is shown as that window's child; otherwise it is a plain
            // top-level window.
            if (owner is not null) _open.Show(owner); else _open.Show();
        }

        /// <summary>A janela aberta, se houver — a galeria de temas a mexer nas definições dá-lhe o «antes».</summary>
        internal static SettingsWindow Current => _open;

        /// <summary>
        /// Switches tab by enum name, for code outside this class such as other windows. A name
        /// that does not parse leaves the current tab and skips the render.
        /// </summary>
        internal void ShowTab(string name)
        {
            // Enum.TryParse without ignoreCase is case-sensitive: "Visual" works, "visual" does
            // not.
            if (Enum.TryParse<Tab>(name, out var t)) { _tab = t; Render(); }
        }

        /// <summary>Só para o designer e o XAML.</summary>
        public SettingsWindow() : this(new AppSettings()) { }

        /// <summary>
        /// Order matters here. The snapshot is cloned before anything can write to the settings,
        /// InitializeComponent creates the named controls that Render fills, and the handlers are
        /// attached before the first Render.
        /// </summary>
        private SettingsWindow(AppSettings settings)
        {
            _settings = settings;
            // Cancel later copies this clone back into the live object, undoing every edit made in
            // the window.
            _snapshot = settings.Clone();
            _target = settings;
            InitializeComponent();
            // The language object is long-lived, so the window unsubscribes on Closed; otherwise
            // language changes would keep rendering a closed window.
            Loc.I.PropertyChanged += OnLanguageChanged;
            Closed += (_, _) => Loc.I.PropertyChanged -= OnLanguageChanged;
            // Tunnel routing runs these handlers on the way down from the window, before the
            // focused control sees the key. A shortcut capture therefore wins over buttons and
            // text boxes.
            AddHandler(KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel);
            AddHandler(KeyUpEvent, OnKeyUpTunnel, RoutingStrategies.Tunnel);
            // Reacts to the user picking another profile in the "Editing:" combo. OnProfileChosen
            // ignores the events that Render raises while it rebuilds the list.
            ProfileCombo.SelectionChanged += (_, _) => OnProfileChosen();
            Render();
            Log.Info("SETTINGS", "janela aberta");
            // Fire-and-forget: the window opens without waiting for the rate, and RefreshFxAsync
            // saves and redraws only if a new rate arrives.
            _ = RefreshFxAsync();            // o dólar a tempo de o converter; repinta-se se a taxa chegar
        }

        /// <summary>
        /// Called from the constructor and after the currency choice changes. Changed with rebuild
        /// false still saves and repaints the ladders and the preview.
        /// </summary>
        private async Task RefreshFxAsync()
        {
            // The rate line is only shown on the Ladder tab, so a late rate triggers a redraw only
            // if that tab is still open.
            // A taxa nova vale também para a app: o cabeçalho e as ladders convertem com ela.
            if (await Currency.RefreshAsync(_settings)) Changed(rebuild: _tab == Tab.Ladder);
        }

        /// <summary>
        /// Any property change on the language object re-renders the whole window, so every P(...)
        /// text and label is picked again in the new language.
        /// </summary>
        private void OnLanguageChanged(object sender, PropertyChangedEventArgs e)
        {
            Render();
        }

        // ---------------------------------------------------------------
        // Rebuild

        private static string P(string pt, string es, string en, string sr) => Loc.I.Pick(pt, es, en, sr);

        /// <summary>
        /// The main profile is the settings object itself, not a Profile, so it has no name of its
        /// own and gets the translated main name. Rows and the export menu compare names against
        /// that string.
        /// </summary>
        private string ProfileName(IProfile p) => p is Profile profile ? profile.Name : MainProfileName;

        /// <summary>
        /// Re-read on every call, so it follows the current language. Name lookups elsewhere
        /// compare against it as text.
        /// </summary>
        private static string MainProfileName => P("Principal", "Principal", "Main", "Glavni");

        /// <summary>
        /// Rebuilds the whole window from state: labels, tab strip, profile combo, then the body of
        /// the current tab. Afterwards the preview is pointed at the current target. Every setter
        /// closure is recreated, so nothing from the previous build survives.
        /// </summary>
        private void Render()
        {
            // Combos built below get their SelectedIndex while this is true, so their handlers
            // return before writing anything.
            _building = true;
            TitleText.Text = Loc.I.Settings;
            SaveButton.Content = Loc.I["Save"];
            CancelButton.Content = Loc.I["Cancel"];

            // O que se mexe aqui é o perfil técnico — fica dito e à vista.
            PreviewTitle.Text = P("Pré-visualização", "Vista previa", "Preview", "Pregled") + " · " + ProfileName(_target);
            // The tabs are built before the combo and the body, so the selected-tab class always
            // matches _tab.
            BuildTabs();
            BuildProfileCombo();
            BuildTab();
            // The preview draws the profile being edited and the shared settings, so switching
            // profile in the combo changes what it shows.
            Preview.Profile = _target;
            Preview.Settings = _settings;
            // Forces a repaint even when Profile and Settings are the same objects as before,
            // since their contents may have changed.
            Preview.InvalidateVisual();
            _building = false;
        }

        /// <summary>
        /// Recreates the tab strip on every Render, so the labels follow the language and exactly
        /// one button carries the "selected" class.
        /// </summary>
        private void BuildTabs()
        {
            TabsPanel.Children.Clear();
            // Enum.GetValues returns the members in value order, which is the declaration order of
            // Tab.
            foreach (Tab t in Enum.GetValues<Tab>())
            {
                string name = TabLabel(t);
                var button = new Button { Classes = { "settab" }, Content = name };
                // The "selected" class marks the active tab for the styles.
                if (t == _tab) button.Classes.Add("selected");
                // Mudar de aba a meio de uma captura esquecia-se de carregar em Esc e a janela ficava surda às próximas teclas.
                button.Click += (_, _) => { _tab = t; _capturing = null; BodyScroll.Offset = default; Render(); };
                // Clicking a tab also resets the scroll offset to the top, so a new tab does not
                // open scrolled halfway down.
                TabsPanel.Children.Add(button);
            }
        }

        /// <summary>
        /// Three tabs keep a fixed English name in every language. General and Navigator use keys
        /// from the language table, and the rest pick from four inline texts.
        /// </summary>
        private string TabLabel(Tab t) => t switch
        {
            Tab.General   => Loc.I["TabGeneral"],       // "Geral"
            Tab.Ladder    => "Ladder",                  // nome técnico — fica em qualquer língua
            Tab.Staking   => "Staking",                 // nome técnico — fica em qualquer língua
            Tab.Shortcuts => P("Atalhos", "Atajos", "Shortcuts", "Prečice"),
            Tab.Sounds    => P("Sons", "Sonidos", "Sounds", "Zvukovi"),
            Tab.Profiles  => P("Perfis", "Perfiles", "Profiles", "Profili"),
            Tab.Visual    => "Visual",                  // nome técnico — fica em qualquer língua
            Tab.Navigator => Loc.I["TabNavigator"],     // "Navegador"
            _ => Loc.I["TabGeneral"],
        };

        /// <summary>O perfil que as abas de ladder estão a editar. Nas restantes (sons, perfis,
        /// navegador, geral) o seletor esconde-se.</summary>
        private void BuildProfileCombo()
        {
            // The profile selector matters only on the four tabs that edit _target. Elsewhere it
            // is hidden but still rebuilt.
            ProfileCombo.IsVisible = _tab is Tab.Ladder or Tab.Staking or Tab.Shortcuts or Tab.Visual;
            ProfileCombo.Items.Clear();
            string editing = P("A editar", "Editando", "Editing", "Uređuje se");
            ProfileCombo.Items.Add(editing + ": " + MainProfileName);
            foreach (var p in _settings.Profiles) ProfileCombo.Items.Add(editing + ": " + p.Name);
            // Entry 0 is the main profile and entry i is Profiles[i − 1]. For example, the second
            // saved profile is entry 2. If the target is a Profile no longer in the list, IndexOf
            // gives −1 and the +1 lands on 0.
            ProfileCombo.SelectedIndex = _target is Profile current ? _settings.Profiles.IndexOf(current) + 1 : 0;
        }

        /// <summary>
        /// Runs on every selection change, including the ones that clearing and refilling the combo
        /// cause inside Render.
        /// </summary>
        private void OnProfileChosen()
        {
            // Ignores changes raised by Render and the −1 index a combo reports after its items
            // are cleared.
            if (_building || ProfileCombo.SelectedIndex < 0) return;
            int i = ProfileCombo.SelectedIndex;
            // Maps the combo index back: 0, or any index past the end, means the main settings
            // object. For example, index 3 gives Profiles[2].
            _target = i != 0 && i <= _settings.Profiles.Count ? _settings.Profiles[i - 1] : _settings;
            // Depois: o Render limpa os items deste combo, e a meio da própria escolha o Avalonia rebenta.
            Avalonia.Threading.Dispatcher.UIThread.Post(Render);
        }

        /// <summary>
        /// Empties the body and fills it for the current tab. All rows append to Body, so the order
        /// of calls inside each Build method is the on-screen order.
        /// </summary>
        private void BuildTab()
        {
            Body.Children.Clear();
            switch (_tab)
            {
                case Tab.General: BuildGeneral(); break;
                case Tab.Ladder: BuildLadder(); break;
                case Tab.Staking: BuildStaking(); break;
                case Tab.Shortcuts: BuildShortcuts(); break;
                case Tab.Sounds: BuildSounds(); break;
                case Tab.Profiles: BuildProfiles(); break;
                case Tab.Visual: BuildVisual(); break;
                case Tab.Navigator: BuildNavigator(); break;
            }
        }

        // ===============================================================
        // Aba «Ladder»

        private void BuildLadder()
        {
            // Captured in the closures below, so the toggles keep writing to this profile even if
            // _target changes before the next Render.
            IProfile p = _target;
            // Column, currency-independent display and scroll options live on the profile's ladder
            // style, while behaviour switches sit on the profile itself.
            var style = p.Ladder;

            Section(P("Comportamento", "Comportamiento", "Behaviour", "Ponašanje"));
            Toggle(P("Colocar ao largar o botão (não ao premir)", "Colocar al soltar el botón (no al pulsar)",
                     "Place on button release (not on press)", "Postavi pri puštanju dugmeta"),
                () => p.PlaceOnRelease, v => p.PlaceOnRelease = v);
            Toggle(P("Centrar a ladder quando o rato sai", "Centrar la ladder al salir el ratón",
                     "Re-centre the ladder when the mouse leaves", "Centriraj lestvicu kad miš izađe"),
                () => p.AutoCentreOnLeave, v => p.AutoCentreOnLeave = v);
            Toggle(P("Confirmar cada aposta", "Confirmar cada apuesta", "Confirm each bet", "Potvrdi svaku opkladu"),
                () => p.ConfirmBets, v => p.ConfirmBets = v);
            Toggle(P("Cancelar as por casar antes de um hedge", "Cancelar las no casadas antes de un hedge",
                     "Cancel unmatched before a hedge", "Otkaži neuparene pre hedža"),
                () => p.CancelOnHedge, v => p.CancelOnHedge = v);
            Toggle(P("Clique nas minhas stakes cancela a mais recente", "Clic en mis stakes cancela la más reciente",
                     "A click on my stakes cancels the newest", "Klik na moje uloge otkazuje najnoviji"),
                () => p.CancelNewestOnClick, v => p.CancelNewestOnClick = v,
                tip: P("Um clique nas minhas stakes por casar num preço cancela a mais recente; duplo clique cancela todas. Desligado: um clique cancela todas.",
                       "Un clic en mis stakes no casadas en un precio cancela la más reciente; doble clic, todas. Apagado: un clic cancela todas.",
                       "A click on my unmatched stakes at a price cancels the newest; a double click cancels them all. Off: a click cancels all.",
                       "Klik na moje neuparene uloge na ceni otkazuje najnoviji; dvoklik sve. Isključeno: klik otkazuje sve."));
            Toggle(P("Descontar a comissão do fecho no P/L", "Descontar la comisión del cierre en el P/L",
                     "Count the closing fee in the P/L", "Uračunaj proviziju zatvaranja u P/L"),
                () => p.CountClosingFee, v => p.CountClosingFee = v);
            Toggle(P("Crossmatch em mercados binários", "Crossmatch en mercados binarios",
                     "Crossmatch in binary markets", "Crossmatch na binarnim tržištima"),
                () => p.CrossMatchBinary, v => p.CrossMatchBinary = v,
                tip: P("Em mercados com 2 runners pode abrir a posição num deles e fechá-la no outro com o hedge (back num = lay no outro). Exemplo: Under/Over.",
                       "En mercados con 2 runners puede abrir la posición en uno y cerrarla en el otro con el hedge (back en uno = lay en el otro). Ejemplo: Under/Over.",
                       "In two-runner markets you can open a position on one runner and close it on the other with the hedge (back on one = lay on the other). Example: Under/Over.",
                       "Na tržištima sa 2 učesnika možete otvoriti poziciju na jednom i zatvoriti je na drugom hedžom (back na jednom = lay na drugom). Primer: Under/Over."));
            Toggle(P("Avisar ao fechar sem hedge", "Avisar al cerrar sin hedge", "Warn when closing not hedged", "Upozori pri zatvaranju bez hedža"),
                () => p.WarnCloseNotHedged, v => p.WarnCloseNotHedged = v);
            Toggle(P("Avisar ao fechar com ordens por casar", "Avisar al cerrar con órdenes sin casar",
                     "Warn when closing with unmatched orders", "Upozori pri zatvaranju sa neuparenim nalozima"),
                () => p.WarnCloseUnmatched, v => p.WarnCloseUnmatched = v);
            // This and the next toggle write to _settings, not to p, so they are app-wide
            // whichever profile the combo shows.
            Toggle(P("Janela vem para a frente com o rato por cima", "La ventana pasa al frente con el ratón encima",
                     "Window comes to the front on hover", "Prozor dolazi napred pod mišem"),
                () => _settings.FrontOnHover, v => _settings.FrontOnHover = v);
            Toggle(P("Perguntar antes de fechar a app", "Preguntar antes de cerrar la app",
                     "Ask before closing the app", "Pitaj pre zatvaranja aplikacije"),
                () => _settings.ConfirmExit, v => _settings.ConfirmExit = v);

            Section(P("Aspeto", "Aspecto", "Layout", "Raspored"));
            Toggle(P("Mostrar a probabilidade ao lado da odd", "Mostrar la probabilidad junto a la cuota",
                     "Show the probability beside the odds", "Prikaži verovatnoću pored kvote"),
                () => style.ShowCents, v => style.ShowCents = v);
            Toggle(P("Arredondar valores (K / M)", "Redondear valores (K / M)", "Round amounts (K / M)", "Zaokruži iznose (K / M)"),
                () => style.RoundAmounts, v => style.RoundAmounts = v);
            // The currency list comes from Currency.Choices. Choosing one triggers a rate refresh
            // and a rebuild, so the rate note below appears or disappears at once.
            Choice(P("Moeda", "Moneda", "Currency", "Valuta"),
                Currency.Choices.Select(c => (c, Currency.NameOf(c))).ToArray(), () => _settings.Currency,
                v => { _settings.Currency = v; _ = RefreshFxAsync(); }, rebuild: true);
            // The note appears only when the chosen currency differs from the account's, either by
            // name or by the "account" choice. If no rate is known yet, RateLine returns null and
            // the "no exchange rate yet" text is shown.
            if (_settings.Currency != "account" && _settings.Currency != Currency.AccountCurrency)
                Note((Currency.RateLine(_settings) ?? P("Sem taxa de câmbio ainda.", "Sin tipo de cambio todavía.",
                        "No exchange rate yet.", "Još nema kursa.")) + " · " +
                     P("As stakes escrevem-se nesta moeda.", "Las stakes se escriben en esta moneda.",
                       "Stakes are typed in this currency.", "Ulozi se unose u ovoj valuti."));
            Toggle(P("Pintar todas as células vazias", "Pintar todas las celdas vacías", "Tint every empty cell", "Oboji sve prazne ćelije"),
                () => style.TintAllEmpty, v => style.TintAllEmpty = v);
            Toggle(P("Realçar a célula debaixo do rato", "Resaltar la celda bajo el ratón", "Highlight the cell under the mouse", "Istakni ćeliju ispod miša"),
                () => style.HoverHighlight, v => style.HoverHighlight = v,
                tip: P("O contorno nas células de Back e Lay ao passar o rato. Desligado, o «e se» continua a calcular.",
                       "El contorno en las celdas de Back y Lay al pasar el ratón. Desactivado, el «y si» sigue calculando.",
                       "The outline on Back and Lay cells as the mouse passes. Off, the what-if still updates.",
                       "Okvir na Back i Lay ćelijama pri prelasku miša. Isključeno, «šta ako» i dalje računa."));
            Toggle(P("Mostrar a barra de scroll", "Mostrar la barra de desplazamiento", "Show the scrollbar", "Prikaži traku za pomeranje"),
                () => style.ShowScrollbar, v => style.ShowScrollbar = v);
            Toggle(P("Barras de profundidade", "Barras de profundidad", "Depth bars", "Trake dubine"),
                () => style.DepthBars, v => style.DepthBars = v);
            Toggle(P("Back / Lay invertidos", "Back / Lay invertidos", "Inverted Back / Lay", "Obrnuti Back / Lay"),
                () => style.InvertedBackLay, v => style.InvertedBackLay = v,
                tip: P("Ligado: cada coluna mostra o seu próprio lado (a fila a que uma ordem ali se junta). Desligado: as ofertas que uma ordem ali casaria.",
                       "Activado: cada columna muestra su propio lado. Desactivado: las ofertas que una orden ahí casaría.",
                       "On: each column shows its own side (the queue an order there joins). Off: the offers an order there would match.",
                       "Uključeno: svaka kolona prikazuje svoju stranu. Isključeno: ponude koje bi nalog tu uparila."));
            Toggle(P("Apostas numa só lista", "Apuestas en una sola lista", "Bets as one list", "Opklade u jednoj listi"),
                () => style.BetsSingleColumn, v => style.BetsSingleColumn = v);
            Toggle(P("Presets por baixo da grelha", "Presets debajo de la rejilla", "Presets below the grid", "Prečice ispod mreže"),
                () => style.PresetsBelowGrid, v => style.PresetsBelowGrid = v);
            // Uses the int overload of Stepper; the value is clamped to 1..10 before the cast back
            // to int.
            Stepper(P("Linhas por passo do scroll", "Filas por paso del scroll", "Rows per scroll step", "Redova po koraku"),
                () => style.ScrollRows, v => style.ScrollRows = (int)v, 1, 10, 1, "0");
            // Width and height values are stored as double but edited as decimal; the stepper
            // converts both ways and keeps 60..400 in steps of 10.
            Stepper(P("Altura do rodapé (px)", "Altura del pie (px)", "Footer height (px)", "Visina podnožja (px)"),
                () => (decimal)style.FooterHeight, v => style.FooterHeight = (double)v, 60, 400, 10, "0");
            Stepper(P("Margem dos presets (px)", "Margen de los presets (px)", "Preset chip padding (px)", "Margina prečica (px)"),
                () => (decimal)style.PresetChipPadding, v => style.PresetChipPadding = (double)v, 0, 20, 1, "0");

            Section(P("Colunas", "Columnas", "Columns", "Kolone"));
            // Every default column except Odds gets a visibility toggle, so the odds column cannot
            // be hidden here.
            foreach (var c in LadderStyle.DefaultColumns.Where(c => c != LadderColumn.Odds))
            {
                // The toggle shows "on" when the column is not in the Hidden list, so hiding a
                // column means adding it there.
                Toggle(LadderPreview.ColumnName(c), () => !style.Hidden.Contains(c), v =>
                {
                    // Turning a column off adds it only if it is not already there, so Hidden
                    // never holds duplicates. Turning it on removes it.
                    if (v) style.Hidden.Remove(c); else if (!style.Hidden.Contains(c)) style.Hidden.Add(c);
                });
            }
            // Restores the default order and visibility and drops every saved width. A rebuild
            // then redraws the toggles with their new states.
            ActionButton(P("Repor as colunas", "Restablecer columnas", "Reset columns", "Vrati kolone"), () =>
            {
                // New lists are assigned, not the default lists themselves, so later edits cannot
                // change LadderStyle.DefaultColumns or DefaultHidden.
                style.Columns = LadderStyle.DefaultColumns.ToList();
                style.Hidden = LadderStyle.DefaultHidden.ToList();
                style.Widths.Clear();
                Changed(rebuild: true);
                return Task.CompletedTask;
            });
        }

        // ===============================================================
        // Aba «Staking» — stake por omissão e tipo, ordens em massa, presets.

        private static string StakeTypeName(StakeType t) => t switch
        {
            StakeType.L => P("Responsabilidade", "Responsabilidad", "Liability", "Odgovornost"),
            StakeType.P => P("Lucro", "Beneficio", "Profit", "Dobit"),
            StakeType.M => P("Misto", "Mixto", "Mix", "Mešovito"),
            _ => "Stake",
        };

        /// <summary>
        /// Builds the staking tab for _target: default stake, stake type chips, mass-order count
        /// and the preset list with a per-preset type.
        /// </summary>
        private void BuildStaking()
        {
            IProfile p = _target;
            LadderStyle style = p.Ladder;
            // Colours are computed once for the whole tab. A colour edit on the Visual tab
            // rebuilds this tab later, so the chips are never painted with old colours.
            LadderColors colors = style.Colors();
            Section("Staking");
            NumberBox(P("Stake por omissão", "Stake por defecto", "Default stake", "Podrazumevani ulog"),
                () => p.LadderStake, v => p.LadderStake = v);
            var types = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // One chip per StakeType member. Only the one equal to the style's current type is
            // drawn filled.
            foreach (StakeType type in Enum.GetValues<StakeType>())
            {
                var chip = StakeChip(type, colors, style.StakeType == type);
                ToolTip.SetTip(chip, StakeTypeName(type));
                // Repaints the chips in place instead of rebuilding, so the tab keeps its focus
                // and scroll. The clicked chip becomes filled and the others turn to outlines.
                chip.Click += (_, _) =>
                {
                    style.StakeType = type;
                    // Each chip's Tag holds its StakeType, set below, so this loop knows which
                    // colour each one needs.
                    foreach (var c in types.Children.OfType<Button>())
                        if (c.Tag is StakeType x)
                            PaintChip(c, x switch { StakeType.L => colors.StakeL, StakeType.P => colors.StakeP, StakeType.M => colors.StakeM, _ => colors.StakeS }, x == type);
                    Changed();
                };
                // The Tag is assigned after the handler; the handler reads it only when clicked,
                // by which time every chip is tagged.
                chip.Tag = type;
                types.Children.Add(chip);
            }
            Row(P("Tipo de stake", "Tipo de stake", "Stake type", "Vrsta uloga"), types);
            Note(P("S = stake · L = responsabilidade (lays) · P = lucro (backs) · M = misto (lucro nos backs, responsabilidade nos lays)",
                   "S = stake · L = responsabilidad (lays) · P = beneficio (backs) · M = mixto",
                   "S = stake · L = liability (lays) · P = profit (backs) · M = mix (profit on backs, liability on lays)",
                   "S = ulog · L = odgovornost (lay) · P = dobit (back) · M = mešovito"));

            // The display is clamped to 2..10, so an out-of-range stored value shows as the
            // nearest bound until the user edits it.
            Stepper(P("Ordens em massa: preços por clique", "Órdenes en masa: precios por clic",
                      "Mass orders: prices per click", "Masovni nalozi: cena po kliku"),
                () => Math.Clamp(style.MassTicks, 2, 10), v => style.MassTicks = (int)v, 2, 10, 1, "0");
            Note(P("Com a tecla das ordens em massa premida (Atalhos), um clique em Back/Lay coloca uma ordem em cada preço, a partir do clicado.",
                   "Con la tecla de órdenes en masa pulsada, un clic en Back/Lay coloca una orden en cada precio, desde el pulsado.",
                   "With the mass-orders key held (Shortcuts), a click on Back/Lay places one order per price, from the one clicked.",
                   "Sa pritisnutim tasterom masovnih naloga, klik na Back/Lay postavlja nalog na svakoj ceni."));

            Section(P("Presets", "Presets", "Presets", "Prečice"));
            Toggle(P("Os presets seguem o tipo de stake ativo", "Los presets siguen el tipo de stake activo",
                     "Presets follow the active stake type", "Prečice prate aktivnu vrstu uloga"),
                () => style.PresetsFollowType, v => style.PresetsFollowType = v);

            // One row per preset amount. Each row's closures capture their own index, which is why
            // removing a preset rebuilds the tab.
            for (int i = 0; i < style.Presets.Count; i++)
            {
                int index = i;
                // PresetType(index) is read both here and at click time, so the chip always cycles
                // from the stored type rather than from the one it was built with.
                var type = style.PresetType(index);
                // Um clique roda o tipo do preset S→L→P→M: o mesmo gesto das células da ladder.
                var chip = StakeChip(type, colors, true);  // sempre a cor cheia
                ToolTip.SetTip(chip, P("Clique: S → L → P → M", "Clic: S → L → P → M", "Click: S → L → P → M", "Klik: S → L → P → M"));
                chip.Click += (_, _) =>
                {
                    // Adds one to the enum's numeric value and wraps at 4, so a type whose value
                    // is 3 goes back to 0.
                    var next = (StakeType)(((int)style.PresetType(index) + 1) % 4);
                    style.SetPresetType(index, next);
                    // Updates the chip's letter and colour directly without a rebuild; Changed
                    // still saves and repaints the ladders.
                    chip.Content = next.ToString();
                    PaintChip(chip, next switch { StakeType.L => colors.StakeL, StakeType.P => colors.StakeP, StakeType.M => colors.StakeM, _ => colors.StakeS }, true);
                    Changed();
                };
                // Amounts must be positive: DecimalBox discards zero, negative and unparsable
                // input and shows the stored amount again.
                var box = DecimalBox(() => style.Presets[index], v => style.Presets[index] = v);
                // Removes the amount and, if it exists, the matching type. PresetTypes can be
                // shorter than Presets, hence the bounds check. A rebuild follows because every
                // later row's captured index is now off by one.
                var remove = SmallButton("✕", () =>
                {
                    style.Presets.RemoveAt(index);
                    if (index < style.PresetTypes.Count) style.PresetTypes.RemoveAt(index);
                    Changed(rebuild: true);
                });
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                row.Children.Add(chip);
                row.Children.Add(box);
                row.Children.Add(remove);
                Row($"Preset {i + 1}", row);
            }

            ActionButton("+  " + P("Adicionar preset", "Añadir preset", "Add preset", "Dodaj prečicu"), () =>
            {
                // A new preset doubles the last one, for example 25 → 50; with no presets it
                // starts at 10.
                style.Presets.Add(style.Presets.Count > 0 ? style.Presets[^1] * 2 : 10m);
                Changed(rebuild: true);
                return Task.CompletedTask;
            });
        }

        /// <summary>Botão de tipo de stake a cor cheia, com a cor do texto o contraste que ela tem
        /// (a luminância de sempre): um amarelo qualquer escreve o «S» a preto no sítio do branco.
        /// Em vez do template, os recursos que o template lê do próprio botão.</summary>
        private static Button StakeChip(StakeType t, LadderColors colors, bool on)
        {
            // Picks the colour for the chip's type, with every value other than L, P and M falling
            // back to the S colour.
            var color = t switch { StakeType.L => colors.StakeL, StakeType.P => colors.StakeP, StakeType.M => colors.StakeM, _ => colors.StakeS };
            var button = new Button { Classes = { "stakechip" }, Content = t.ToString() };
            PaintChip(button, color, on);
            return button;
        }

        /// <summary>
        /// Filled chips take the colour as background and a black or white text for contrast.
        /// Outline chips are transparent with coloured text and border.
        /// </summary>
        private static void PaintChip(Button b, Color color, bool on)
        {
            IBrush chip = on ? new SolidColorBrush(color) : Brushes.Transparent;
            var edge = new SolidColorBrush(color);
            // Luma above 0.6 gives black text. Yellow (255,255,0) gives (0.299·255 +
            // 0.587·255)/255 ≈ 0.886, so it gets black; pure blue (0,0,255) gives 0.114, so it
            // gets white.
            IBrush text = on ? (Luma(color) > 0.6 ? Brushes.Black : Brushes.White) : new SolidColorBrush(color);
            b.Background = chip;
            b.BorderBrush = edge;
            b.Foreground = text;
            // Os estados PointerOver e Pressed do template leem estes recursos do próprio botão.
            foreach (string state in new[] { "PointerOver", "Pressed" })
            {
                // The button's own resources override the theme's hover and pressed brushes, so
                // the chip keeps its colours under the mouse and while pressed instead of
                // switching to the theme's.
                b.Resources["ButtonBackground" + state] = chip;
                b.Resources["ButtonBorderBrush" + state] = edge;
                b.Resources["ButtonForeground" + state] = text;
            }
        }

        /// <summary>
        /// Weighted sum of the RGB channels divided by 255, so the result runs from 0 for black to
        /// 1 for white; the alpha channel is ignored.
        /// </summary>
        private static double Luma(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;

        /// <summary>
        /// Lists one key box per ShortcutAction for _target. The capture itself happens in the
        /// tunnel handlers further down, which store the gesture and rebuild this tab.
        /// </summary>
        private void BuildShortcuts()
        {
            IProfile p = _target;
            Section(P("Atalhos", "Atajos", "Shortcuts", "Prečice"));
            Note(P("Clica na caixa de uma ação e carrega na tecla nova (Backspace apaga, Esc desiste). As ações de runner atuam no último runner por baixo do rato; as de mercado, em todos.",
                   "Pulsa la caja de una acción y pulsa la tecla nueva (Retroceso borra, Esc cancela). Las de runner actúan en el último runner bajo el ratón; las de mercado, en todos.",
                   "Click an action's box and press the new key (Backspace clears, Esc cancels). Runner actions act on the runner last under the mouse; market ones on all of them.",
                   "Kliknite polje akcije i pritisnite novi taster (Backspace briše, Esc odustaje)."));

            Toggle(P("Teclas de cancelar atuam na ladder toda", "Las teclas de cancelar actúan en toda la ladder",
                     "Cancel keys act on the whole ladder", "Tasteri za otkazivanje deluju na celu lestvicu"),
                () => p.CancelKeysWholeLadder, v => p.CancelKeysWholeLadder = v);
            Toggle(P("Pincel de ordens só com o rato (sem tecla)", "Pincel de órdenes solo con el ratón (sin tecla)",
                     "Order brush with the mouse alone (no key)", "Četka naloga samo mišem"),
                () => p.BrushWithoutKey, v => p.BrushWithoutKey = v);

            // Iterates every ShortcutAction value, so a new action automatically gets a row here.
            foreach (ShortcutAction action in Enum.GetValues<ShortcutAction>())
            {
                // Only one action can listen at a time; its box shows the "press a key" prompt and
                // the "listening" class.
                bool listening = _capturing == action;
                // An empty gesture means the action has no key, and its box shows a dash.
                string current = Shortcuts.GestureOf(p, action);
                var box = new Button { Classes = { "keybox" }, Content = listening
                    ? P("Carrega numa tecla…", "Pulsa una tecla…", "Press a key…", "Pritisnite taster…")
                    : current.Length == 0 ? "—" : current };
                if (listening) box.Classes.Add("listening");
                // A click starts listening for this action, or stops if it was already listening.
                // Any modifiers left from an earlier capture are cleared, and the tab re-renders
                // to show the prompt.
                box.Click += (_, _) => { _capturing = _capturing == action ? null : action; _heldMods = KeyModifiers.None; Render(); };
                // Clear stores an empty gesture and ends any capture in progress, even one for
                // another action.
                var clear = SmallButton(P("Limpar", "Borrar", "Clear", "Obriši"), () => { Shortcuts.Set(p, action, ""); _capturing = null; Changed(rebuild: true); });
                var cell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                cell.Children.Add(box);
                cell.Children.Add(clear);
                // Shortcut labels may be long, so they wrap instead of being cut with an ellipsis.
                Row(Shortcuts.Label(action), cell, true);
            }
        }

        // --- Captura da tecla. Um túnel antes de tudo para ela ganhar aos controlos da janela. ---

        /// <summary>Com uma ação à escuta, a tecla premida (com os modificadores) passa a ser o atalho dela;
        /// sem nenhuma, Esc fora de um campo de texto cancela a janela.</summary>
        private void OnKeyDownTunnel(object sender, KeyEventArgs e)
        {
            // Runs in the tunnel phase, so it sees every key before any control does. With no
            // capture running, Esc cancels the whole window, unless focus is in a TextBox. In that
            // case the key is left unhandled so it reaches the field's own KeyDown handler, and
            // DecimalBox uses Esc to restore its value instead.
            // Com a lista de um combo aberta, o Esc é dela: fecha a lista, não a janela.
            if (_capturing is not ShortcutAction action) { if (e.Key == Key.Escape && FocusManager?.GetFocusedElement() is not (TextBox or ComboBox { IsDropDownOpen: true } or ComboBoxItem)) { Cancel(); e.Handled = true; } return; }
            // While capturing, every key is marked handled, so no control of the window reacts to
            // the keys being recorded.
            e.Handled = true;
            // Esc ends the capture and leaves the stored gesture as it was.
            if (e.Key == Key.Escape) { _capturing = null; Render(); return; }
            // A lone Ctrl, Alt or Shift never finishes a capture on key-down. It is only added to
            // _heldMods, so pressing Ctrl and then K yields a Ctrl gesture, while pressing and
            // releasing Ctrl alone is handled by OnKeyUpTunnel.
            // No X11 a própria tecla ainda não vem nos modificadores do seu KeyDown: junta-se à mão.
            if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift)
            { _heldMods |= e.KeyModifiers | (e.Key is Key.LeftCtrl or Key.RightCtrl ? KeyModifiers.Control : e.Key is Key.LeftAlt or Key.RightAlt ? KeyModifiers.Alt : KeyModifiers.Shift); return; }
            // Backspace clears the action. Otherwise Shortcuts.Gesture turns the key and modifiers
            // into a gesture string. When it returns null, the key is ignored and capture goes on,
            // for example a letter with no modifier.
            if (e.Key == Key.Back) Shortcuts.Set(_target, action, "");
            else if (Shortcuts.Gesture(e.Key, e.KeyModifiers) is { } gesture) Shortcuts.Set(_target, action, gesture);
            else return;                    // uma letra sozinha: sem entrar nas teclas de texto
            // Reached only when a gesture was stored or cleared. Capture ends, and the rebuild
            // shows the new key in the box.
            _capturing = null;
            Changed(rebuild: true);
        }

        /// <summary>
        /// Completes captures made of modifiers alone: releasing Ctrl, Alt or Shift with nothing
        /// else pressed can become the gesture, if the action allows it.
        /// </summary>
        private void OnKeyUpTunnel(object sender, KeyEventArgs e)
        {
            // Does nothing unless a capture is running and some modifier was pressed during it.
            if (_capturing is not ShortcutAction action || _heldMods == KeyModifiers.None) return;
            // Only the release of a modifier key counts; releases of other keys pass through.
            if (e.Key is not (Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift)) return;
            e.Handled = true;
            // For example, with Ctrl pressed and released alone, _heldMods is Control. If
            // IsHeldAction accepts the action and ModifiersOnly turns Control into a gesture, that
            // gesture is stored and the capture ends.
            if (Shortcuts.IsHeldAction(action) && Shortcuts.ModifiersOnly(_heldMods) is { } held)
            { Shortcuts.Set(_target, action, held); _capturing = null; Changed(rebuild: true); }
            // Cleared after any modifier release, so the next press starts a fresh combination
            // whether or not a gesture was stored.
            _heldMods = KeyModifiers.None;
        }

        /// <summary>
        /// Builds the sounds tab. The master switch and volume live on _settings, and each event's
        /// choice is stored in _settings.Sounds under the event's name.
        /// </summary>
        private void BuildSounds()
        {
            Section(P("Sons", "Sonidos", "Sounds", "Zvukovi"));
            Toggle(P("Sons ligados", "Sonidos activados", "Sounds on", "Zvukovi uključeni"),
                () => _settings.SoundsOn, v => _settings.SoundsOn = v);
            // Volume runs 0..100 in steps of 10; the format shows 70 as "70%".
            Stepper(P("Volume", "Volumen", "Volume", "Jačina"), () => _settings.SoundVolume,
                v => _settings.SoundVolume = (int)v, 0, 100, 10, "0'%'");
            Note(P("Os sons tocam para as MINHAS ordens: colocada, casada em parte, casada toda, cancelada, recusada. Importa .wav ou .mp3 para usares os teus.",
                   "Los sonidos suenan para MIS órdenes. Importa .wav o .mp3 para usar los tuyos.",
                   "The sounds play for MY orders: placed, partly matched, fully matched, cancelled, rejected. Import .wav or .mp3 to use your own.",
                   "Zvuci se puštaju za MOJE naloge. Uvezite .wav ili .mp3 za svoje."));

            Section(P("Por acontecimento", "Por evento", "Per event", "Po događaju"));
            // A combo and a play button for each event in SoundBoard.Events.
            foreach (var ev in SoundBoard.Events)
            {
                // The choices list is index-aligned with the combo items. Entry 0 is silence (""),
                // then "builtin:" and "file:" entries, and last the import sentinel.
                var choices = new List<string>();
                choices.Add("");        // em silêncio
                choices.AddRange(SoundBoard.Builtins.Select(b => "builtin:" + b));
                choices.AddRange(SoundBoard.Imported().Select(f => "file:" + f));
                // The leading control character keeps the sentinel apart from every real choice,
                // which is empty or starts with "builtin:" or "file:".
                choices.Add("\u0001import");
                var combo = new ComboBox { Classes = { "setcombo" }, Width = 220 };
                foreach (var c in choices) combo.Items.Add(c == "\u0001import" ? P("Importar…", "Importar…", "Import…", "Uvezi…") : SoundBoard.NameOf(c));
                // A stored choice missing from the list, such as a removed file, gives IndexOf −1
                // and shows as silence.
                combo.SelectedIndex = Math.Max(0, choices.IndexOf(SoundBoard.ChoiceFor(_settings, ev)));
                // Async because importing opens a file picker. Events raised during Render are
                // still ignored through _building.
                combo.SelectionChanged += async (_, _) =>
                {
                    if (_building || combo.SelectedIndex < 0) return;
                    string choice = choices[combo.SelectedIndex];
                    if (choice == "\u0001import")
                    {
                        var imported = await ImportSoundAsync();
                        // When the import is cancelled or fails, Render rebuilds the combo, which
                        // then shows the stored choice again instead of "Import…".
                        if (imported is null) { Render(); return; }
                        choice = imported;
                    }
                    // The event's enum name is the dictionary key, so entries survive reordering
                    // of the events.
                    _settings.Sounds[ev.ToString()] = choice;
                    // The new choice is played at the current volume as immediate feedback.
                    SoundBoard.Preview(choice, _settings.SoundVolume);
                    // A rebuild puts a newly imported file into every event's combo, not only this
                    // one.
                    Changed(rebuild: true);
                };
                // Plays whatever is stored for the event now, not the choice the row was built
                // with.
                var play = SmallButton("▶", () => SoundBoard.Preview(SoundBoard.ChoiceFor(_settings, ev), _settings.SoundVolume));
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                row.Children.Add(combo);
                row.Children.Add(play);
                Row(SoundBoard.EventLabel(ev), row);
            }

            // Imports a file without assigning it to any event; the rebuild adds it to every
            // combo.
            ActionButton(P("Importar som…", "Importar sonido…", "Import sound…", "Uvezi zvuk…"), async () =>
            {
                var imported = await ImportSoundAsync();
                if (imported is not null)
                {
                    Notice(P("Importado: " + SoundBoard.NameOf(imported), "Importado: " + SoundBoard.NameOf(imported),
                             "Imported: " + SoundBoard.NameOf(imported), "Uvezeno: " + SoundBoard.NameOf(imported)));
                    Render();
                }
            });
            // Opens the sounds folder with the system launcher, so files can be added or removed
            // by hand.
            ActionButton(P("Abrir a pasta dos sons", "Abrir la carpeta de sonidos", "Open the sounds folder", "Otvori folder zvukova"), async () =>
            {
                // Launcher is null when no top level is found; the action then does nothing.
                var launcher = TopLevel.GetTopLevel(this)?.Launcher;
                if (launcher is not null) await launcher.LaunchDirectoryInfoAsync(new System.IO.DirectoryInfo(AppPaths.Sounds));
            });
        }

        /// <summary>
        /// Asks for one .wav or .mp3, copies it in through SoundBoard.Import and returns that
        /// call's result, which callers store as a choice. It returns null when the picker is
        /// cancelled, the file has no local path or the import fails with one of the three caught
        /// exception types.
        /// </summary>
        private async Task<string> ImportSoundAsync()
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = P("Importar som", "Importar sonido", "Import sound", "Uvezi zvuk"),
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("Sons") { Patterns = ["*.wav", "*.mp3"] }],
            });
            // An empty result means the picker was closed without a choice.
            if (files.Count == 0) return null;
            string path = files[0].TryGetLocalPath();
            // TryGetLocalPath returns null for storage items that are not plain local files.
            if (path is null) return null;
            // IO, access and invalid-operation errors are reported in a dialog with the exception
            // message and yield null; other exception types are not caught here.
            try { return SoundBoard.Import(path); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
            { await Dialogs.Confirm(this, P("Importar som", "Importar sonido", "Import sound", "Uvezi zvuk"), ex.Message, "OK"); return null; }
        }

        /// <summary>
        /// "*" shows as "any sport". A key the catalogue maps is translated through the language
        /// table, and any other key is shown raw.
        /// </summary>
        private static string SportName(string key) =>
            key == "*" ? P("Qualquer desporto", "Cualquier deporte", "Any sport", "Bilo koji sport")
            : Provider.Mm.MmCatalog.SportKey(key) is { } k ? Loc.I[k] : key;

        /// <summary>
        /// Every key not listed, including "*", shows as "any market".
        /// </summary>
        private static string KindName(string key) => key switch
        {
            "Outcomes" => P("Resultado (1X2, vencedor)", "Resultado (1X2, ganador)", "Result (1X2, winner)", "Ishod (1X2, pobednik)"),
            "OverUnder" => P("Mais / menos", "Más / menos", "Over / under", "Više / manje"),
            "Handicap" => "Handicap",
            "CorrectScore" => P("Resultado exato", "Resultado exacto", "Correct score", "Tačan rezultat"),
            "Other" => P("Outros", "Otros", "Other", "Ostalo"),
            _ => P("Qualquer mercado", "Cualquier mercado", "Any market", "Bilo koje tržište"),
        };

        /// <summary>
        /// Lists the main profile and every saved profile with edit, rename, export and delete
        /// buttons, then the automatic rules that choose a profile when a ladder opens.
        /// </summary>
        private void BuildProfiles()
        {
            Section(P("Perfis", "Perfiles", "Profiles", "Profili"));
            Note(P("Um perfil guarda o aspeto e o comportamento de uma ladder: estilo, cores, colunas, presets, stake, interruptores e atalhos. Nunca contas nem chaves.",
                   "Un perfil guarda el aspecto y el comportamiento de una ladder. Nunca cuentas ni claves.",
                   "A profile keeps a ladder's look and behaviour: style, colours, columns, presets, stake, switches and shortcuts. Never accounts or keys.",
                   "Profil čuva izgled i ponašanje lestvice. Nikada naloge ni ključeve."));
            // The names are copied into a list before any row is built, and the main profile's
            // translated name comes first.
            foreach (string name in _settings.Profiles.Select(p => p.Name).Prepend(MainProfileName).ToList())
            {
                // Main is told apart by its display name; the calls to ProfileBook.UniqueName
                // below also pass MainProfileName.
                bool main = name == MainProfileName;
                bool editing = ProfileName(_target) == name;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                // Edit switches _target to the main settings or to the named profile. If the
                // profile is gone, it falls back to the main settings, and then re-renders.
                if (!editing) row.Children.Add(SmallButton(P("Editar", "Editar", "Edit", "Uredi"), () => { _target = main ? _settings : (IProfile)ProfileBook.Find(_settings.Profiles, name) ?? _settings; Render(); }));
                // Rename and delete are offered only for saved profiles; the main profile is the
                // settings object and cannot be renamed or removed.
                if (!main) row.Children.Add(SmallButton(P("Renomear", "Renombrar", "Rename", "Preimenuj"), () => _ = RenameProfileAsync(name)));
                // The click does nothing itself; the flyout attached below opens on click and
                // carries the actual export choices.
                var export = SmallButton(P("Exportar", "Exportar", "Export", "Izvezi"), () => { });
                export.Flyout = ExportMenu(name);
                row.Children.Add(export);
                if (!main) row.Children.Add(SmallButton("✕", () => _ = DeleteProfileAsync(name)));
                var label = Label(name);
                // The profile being edited is shown bold in the accent colour, and it has no Edit
                // button.
                if (editing) { label.FontWeight = FontWeight.SemiBold; Res(label, TextBlock.ForegroundProperty, "Bp.Accent"); }
                AddRow(label, row);
            }
            // The new profile is a copy of whatever profile is being edited now, main or saved,
            // and its name appears in the button.
            ActionButton("+  " + P("Novo perfil a partir de \"" + ProfileName(_target) + "\"", "Nuevo perfil a partir de \"" + ProfileName(_target) + "\"",
                                    "New profile from \"" + ProfileName(_target) + "\"", "Novi profil od \"" + ProfileName(_target) + "\""), NewProfileAsync);
            ActionButton(P("Importar perfil…", "Importar perfil…", "Import profile…", "Uvezi profil…"), ImportProfileAsync);

            Section(P("Perfis automáticos", "Perfiles automáticos", "Automatic profiles", "Automatski profili"));
            Note(P("Ao abrir uma ladder, a primeira regra que bater com o desporto e o tipo de mercado escolhe o perfil. Sem regra: o Principal.",
                   "Al abrir una ladder, la primera regla que coincida con el deporte y el tipo de mercado elige el perfil.",
                   "When a ladder opens, the first rule matching its sport and market kind picks the profile. No rule: Main.",
                   "Pri otvaranju lestvice, prvo pravilo koje odgovara sportu i vrsti tržišta bira profil."));
            // One row per rule, in list order, which is also the order in which rules are tried.
            for (int i = 0; i < _settings.AutoProfiles.Count; i++)
            {
                var rule = _settings.AutoProfiles[i];
                int idx = i;
                // Three equal star columns for sport, kind and profile, with 6-pixel gaps and an
                // Auto column for the remove button.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*,6,*,6,Auto"), Margin = new Thickness(0, 3) };
                // The combo's index maps back into RuleSports; the rule object is changed in
                // place, then SimpleCombo saves.
                var sport = SimpleCombo(RuleSports.Select(SportName).ToArray(), Array.IndexOf(RuleSports, rule.Sport), v => rule.Sport = RuleSports[v]);
                var kind = SimpleCombo(RuleKinds.Select(KindName).ToArray(), Array.IndexOf(RuleKinds, rule.Kind), v => rule.Kind = RuleKinds[v]);
                var names = _settings.Profiles.Select(p => p.Name).ToArray();
                // With no saved profiles the combo shows a lone dash, and the setter ignores it. A
                // rule naming a missing profile shows the first entry without being changed.
                var profile = SimpleCombo(names.Length == 0 ? ["—"] : names, Array.IndexOf(names, rule.Profile), v => { if (names.Length != 0) rule.Profile = names[v]; });
                // Removes by captured index, then rebuilds so the other rows get fresh indices.
                var remove = SmallButton("✕", () => { _settings.AutoProfiles.RemoveAt(idx); Changed(rebuild: true); });
                Grid.SetColumn(kind, 2);
                Grid.SetColumn(profile, 4);
                Grid.SetColumn(remove, 6);
                foreach (var c in new Control[] { sport, kind, profile, remove }) row.Children.Add(c);
                Body.Children.Add(row);
            }
            ActionButton("+  " + P("Adicionar regra", "Añadir regla", "Add rule", "Dodaj pravilo"), () =>
            {
                // A new rule starts with the first saved profile, or an empty name when there is
                // none. Sport and kind are not set here and keep whatever AutoProfileRule defaults
                // to.
                _settings.AutoProfiles.Add(new AutoProfileRule { Profile = _settings.Profiles.FirstOrDefault()?.Name ?? "" });
                Changed(rebuild: true);
                return Task.CompletedTask;
            });
        }

        /// <summary>Um combo já com os items decididos — a escolha inicial põe-se antes de se ouvir
        /// as mudanças.</summary>
        private ComboBox SimpleCombo(string[] items, int selected, Action<int> set)
        {
            // Fills the items and sets the initial index before the handler is attached, so the
            // initial selection never calls the setter.
            var combo = new ComboBox { Classes = { "setcombo" }, HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (string i in items) combo.Items.Add(i);
            // A −1 from a missing value is shown as index 0 and is not written back until the user
            // picks something.
            combo.SelectedIndex = Math.Max(0, selected);
            // Passes the chosen index to the setter and saves, without a rebuild.
            combo.SelectionChanged += (_, _) => { if (_building || combo.SelectedIndex < 0) return; set(combo.SelectedIndex); Changed(); };
            return combo;
        }

        /// <summary>
        /// Suggests "Profile N+1" in the current language; with two saved profiles the English
        /// suggestion is "Profile 3". UniqueName adjusts it if that name is taken.
        /// </summary>
        private async Task NewProfileAsync()
        {
            string suggested = ProfileBook.UniqueName(_settings.Profiles, P("Perfil", "Perfil", "Profile", "Profil") + " " + (_settings.Profiles.Count + 1), MainProfileName);
            string name = await Dialogs.Prompt(this, P("Novo perfil", "Nuevo perfil", "New profile", "Novi profil"),
                P("Nome do perfil:", "Nombre del perfil:", "Profile name:", "Ime profila:"), suggested);
            // A cancelled or blank prompt creates nothing.
            if (string.IsNullOrWhiteSpace(name)) return;
            // The new profile is a snapshot of the current target under a unique version of the
            // typed name.
            var snapshot = ProfileBook.Snapshot(_target, ProfileBook.UniqueName(_settings.Profiles, name, MainProfileName));
            _settings.Profiles.Add(snapshot);
            // The new profile becomes the one being edited, so the next rebuild shows it selected.
            _target = snapshot;
            Notice(P("Perfil \"" + snapshot.Name + "\" criado.", "Perfil \"" + snapshot.Name + "\" creado.",
                     "Profile \"" + snapshot.Name + "\" created.", "Profil \"" + snapshot.Name + "\" napravljen."));
            Changed(rebuild: true);
        }

        /// <summary>
        /// Looks the profile up by the name the row was built with, asks for a new one and keeps
        /// the automatic rules pointing at it.
        /// </summary>
        private async Task RenameProfileAsync(string name)
        {
            var profile = ProfileBook.Find(_settings.Profiles, name);
            if (profile is null) return;
            string value = await Dialogs.Prompt(this, P("Renomear", "Renombrar", "Rename", "Preimenuj"),
                P("Nome do perfil:", "Nombre del perfil:", "Profile name:", "Ime profila:"), profile.Name);
            // No change when the prompt is cancelled, blank or unchanged.
            if (string.IsNullOrWhiteSpace(value) || value == profile.Name) return;
            string old = profile.Name;
            profile.Name = "";      // liberta o nome para o ProfileBook.UniqueName não o devolver estragado
            profile.Name = ProfileBook.UniqueName(_settings.Profiles, value, MainProfileName);
            // Rules that named the old profile are moved to the new name, so renaming does not
            // break automatic selection.
            foreach (var r in _settings.AutoProfiles.Where(r => r.Profile == old)) r.Profile = profile.Name;
            Changed(rebuild: true);
        }

        /// <summary>
        /// Asks for confirmation, then removes the profile, every rule that names it and, if
        /// needed, the editing target.
        /// </summary>
        private async Task DeleteProfileAsync(string name)
        {
            var profile = ProfileBook.Find(_settings.Profiles, name);
            if (profile is null) return;
            string title = P("Apagar perfil", "Borrar perfil", "Delete profile", "Obriši profil");
            if (!await Dialogs.Confirm(this, title,
                P("Apagar o perfil \"" + profile.Name + "\"?", "¿Borrar el perfil \"" + profile.Name + "\"?",
                  "Delete the profile \"" + profile.Name + "\"?", "Obrisati profil \"" + profile.Name + "\"?"),
                title, Loc.I["Cancel"]))
                return;
            _settings.Profiles.Remove(profile);
            // Rules are removed by the profile's name, which is still readable after the list
            // removal above.
            _settings.AutoProfiles.RemoveAll(r => r.Profile == profile.Name);
            // If the deleted profile was being edited, editing returns to the main profile so
            // _target never points outside the settings.
            if (ReferenceEquals(_target, profile)) _target = _settings;
            Changed(rebuild: true);
        }

        /// <summary>Menu de exportação de um perfil: copiar o código ou guardar num ficheiro.</summary>
        private MenuFlyout ExportMenu(string name)
        {
            // Both items build a fresh snapshot at click time, so the export includes edits made
            // after the menu was created.
            var flyout = new MenuFlyout();

            var copy = new MenuItem { Header = P("Copiar código", "Copiar código", "Copy code", "Kopiraj kod") };
            copy.Click += async (_, _) =>
            {
                // ByName falls back to the main settings when the name no longer exists, so an
                // export never fails on lookup.
                var snapshot = ProfileBook.Snapshot(ByName(name), name);
                // Clipboard can be null; the notice is shown in either case.
                if (Clipboard is { } clipboard) await clipboard.SetTextAsync(ProfileBook.ToCode(snapshot));
                Notice(P("Código de \"" + name + "\" copiado.", "Código de \"" + name + "\" copiado.",
                         "\"" + name + "\" code copied.", "Kod \"" + name + "\" kopiran."));
            };
            flyout.Items.Add(copy);

            var save = new MenuItem { Header = P("Guardar ficheiro…", "Guardar archivo…", "Save file…", "Sačuvaj fajl…") };
            save.Click += async (_, _) =>
            {
                var snapshot = ProfileBook.Snapshot(ByName(name), name);
                // The save picker offers the profile name with the .bpprofile extension.
                var target = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    SuggestedFileName = name + ".bpprofile",
                    DefaultExtension = "bpprofile",
                    FileTypeChoices = [new FilePickerFileType("Velvavo profile") { Patterns = ["*.bpprofile"] }],
                });
                // A null result means the dialog was cancelled.
                if (target is null) return;
                // The writer is disposed before the stream, since using declarations dispose in
                // reverse order, so the text is flushed before the file closes.
                await using var stream = await target.OpenWriteAsync();
                await using var writer = new System.IO.StreamWriter(stream);
                await writer.WriteAsync(ProfileBook.ToJson(snapshot));
                Notice(P("Guardado: " + target.Name, "Guardado: " + target.Name, "Saved: " + target.Name, "Sačuvano: " + target.Name));
            };
            flyout.Items.Add(save);
            return flyout;
        }

        /// <summary>
        /// Resolves a row name to the object to export: the main name gives the settings object,
        /// and any other name gives the saved profile or, if none is found, the settings object.
        /// </summary>
        private IProfile ByName(string name) =>
            name == MainProfileName ? _settings : (IProfile)ProfileBook.Find(_settings.Profiles, name) ?? _settings;

        /// <summary>
        /// Takes pasted text or a chosen file, parses it with ProfileBook.Read, gives it a unique
        /// name, adds it and makes it the editing target.
        /// </summary>
        private async Task ImportProfileAsync()
        {
            string title = P("Importar perfil", "Importar perfil", "Import profile", "Uvezi profil");
            // The prompt is opened with the extra true argument and a "File…" button whose
            // callback returns the file's text, or null when the file is cancelled or too long.
            string text = await Dialogs.Prompt(this, title,
                P("Cola o código do perfil (ou escolhe um ficheiro):", "Pega el código del perfil (o elige un archivo):",
                  "Paste the profile code (or choose a file):", "Nalepite kod profila (ili izaberite fajl):"), "",
                true,
                (P("Ficheiro…", "Archivo…", "File…", "Fajl…"), async () =>
                {
                    var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
                    if (files.Count == 0) return null;
                    await using var stream = await files[0].OpenReadAsync();
                    using var reader = new System.IO.StreamReader(stream);
                    string json = await reader.ReadToEndAsync();
                    // Only files of fewer than 1,000,000 characters are returned; longer ones give
                    // null.
                    return json.Length < 1_000_000 ? json : null;   // grande demais para ser um perfil
                }));
            // An empty or whitespace result means the user gave up.
            if (string.IsNullOrWhiteSpace(text)) return;
            // Read returns null for text it cannot turn into a profile; a dialog says so and
            // nothing is added.
            var profile = ProfileBook.Read(text);
            if (profile is null)
            {
                await Dialogs.Confirm(this, title, P("Isto não é um perfil.", "Esto no es un perfil.", "That isn't a profile.", "To nije profil."), "OK");
                return;
            }
            // The imported name is made unique against the saved profiles, so importing the same
            // file twice gives two differently named profiles.
            profile.Name = ProfileBook.UniqueName(_settings.Profiles, profile.Name, MainProfileName);
            _settings.Profiles.Add(profile);
            _target = profile;
            // The English and Portuguese messages include the imported default stake with up to
            // two decimals.
            Notice(P($"Perfil \"{profile.Name}\" importado (stake {profile.LadderStake:0.##}).", "Perfil \"" + profile.Name + "\" importado.",
                     $"Profile \"{profile.Name}\" imported (stake {profile.LadderStake:0.##}).", "Profil \"" + profile.Name + "\" uvezen."));
            Changed(rebuild: true);
        }

        // ===============================================================
        // Aba «Visual»

        private void BuildVisual()
        {
            // Mixes app-wide choices (theme, accent, sign-in text, tooltips) on _settings with
            // ladder look choices on the edited profile's style.
            LadderStyle style = _target.Ladder;

            Section(P("Janela principal", "Ventana principal", "Main window", "Glavni prozor"));
            // The theme is stored as a boolean but offered as the values "dark" and "light".
            Choice(Loc.I.Theme, [("dark", Loc.I["ThemeDark"]), ("light", Loc.I["ThemeLight"])],
                () => _settings.DarkTheme ? "dark" : "light", v => _settings.DarkTheme = v == "dark");
            // Each accent's display name comes from the language table, except one accent that
            // gets a special label when a brand flag is set.
            Choice(Loc.I["AccentColour"], ThemeManager.Accents.Select(a => (a.Id,
                        (a.Id == "orange" && Brand.IsObvidex) ? Loc.I.Pick("Verde Obvidex", "Verde Obvidex", "Obvidex green", "Obvidex zelena") : Loc.I["Accent_" + a.Id])).ToArray(),
                () => _settings.Accent, v => _settings.Accent = v);

            Section(P("Ecrã de entrada", "Pantalla de inicio de sesión", "Sign-in screen", "Ekran za prijavu"));
            // Adds the sign-in screen's font, weight and size rows; see LoginTypeRows.
            LoginTypeRows();

            Section(P("Janelas da app", "Ventanas de la app", "App windows", "Prozori aplikacije"));
            Toggle(P("Mostrar dicas por baixo do rato", "Mostrar sugerencias bajo el ratón", "Show tooltips", "Prikaži savete"),
                () => _settings.ShowTooltips, v => _settings.ShowTooltips = v);
            // Opens the single theme studio window with this window as owner.
            ActionButton("Theme Studio…", () =>
            {
                ThemeStudioWindow.ShowSingle(this);
                return Task.CompletedTask;
            });

            Section(P("Perfil de cores da ladder", "Perfil de colores de la ladder", "Ladder colour profile", "Profil boja lestvice"));
            // The colour profile list is every LadderProfile value, with the enum name as both
            // value and label. A rebuild follows so the colour swatches show the new profile's
            // colours.
            Choice(P("Perfil de cores", "Perfil de colores", "Colour profile", "Profil boja"),
                Enum.GetValues<LadderProfile>().Select(p => (p.ToString(), p.ToString())).ToArray(), () => style.Profile.ToString(),
                v => style.Profile = Enum.Parse<LadderProfile>(v), rebuild: true);

            Section(P("Letras", "Letras", "Fonts", "Slova"));
            // The family list is copied once and used for both the values and the labels.
            string[] families = UiFonts.Families.ToArray();
            Choice(P("Letra da grelha", "Letra de la rejilla", "Grid font", "Font mreže"),
                families.Select(f => (f, f)).ToArray(), () => style.GridFont, v => style.GridFont = v);
            // Six size steppers share one loop. Each tuple holds a label, getter, setter, range
            // and step, and the values are converted between double and decimal.
            foreach (var (label, get, set, min, max, step) in new (string, Func<double>, Action<double>, double, double, decimal)[]
            {
                (P("Tamanho da grelha", "Tamaño de la rejilla", "Grid size", "Veličina mreže"), () => style.GridFontSize, v => style.GridFontSize = v, 8, 24, 0.5m),
                (P("Tamanho dos cabeçalhos", "Tamaño de cabeceras", "Header size", "Veličina zaglavlja"), () => style.HeaderFontSize, v => style.HeaderFontSize = v, 8, 24, 0.5m),
                (P("Tamanho do runner", "Tamaño del runner", "Runner size", "Veličina učesnika"), () => style.RunnerFontSize, v => style.RunnerFontSize = v, 8, 28, 0.5m),
                (P("Tamanho do título", "Tamaño del título", "Title size", "Veličina naslova"), () => style.TitleFontSize, v => style.TitleFontSize = v, 8, 28, 0.5m),
                (P("Altura da linha", "Altura de la fila", "Row height", "Visina reda"), () => style.RowHeight, v => style.RowHeight = v, 12, 40, 1m),
                (P("Deslocação do texto", "Desplazamiento del texto", "Text offset", "Pomeraj teksta"), () => style.CellTextOffset, v => style.CellTextOffset = v, -6, 6, 0.5m),
            })
            {
                // The format "0.#" shows 12.5 as "12.5" and 12 as "12".
                Stepper(label, () => (decimal)get(), v => set((double)v), (decimal)min, (decimal)max, step, "0.#");
            }

            Section(P("Peso da letra por secção", "Grosor de la letra por sección", "Font weight by section", "Težina slova po sekciji"));
            // Weights are stored as numbers but offered as strings, so Choice can compare them;
            // the setter parses them back with the invariant culture.
            var weights = new[] { ("300", P("Leve", "Ligera", "Light", "Lako")), ("400", "Normal"), ("500", P("Médio", "Media", "Medium", "Srednje")),
                ("600", P("Semi-negrito", "Seminegrita", "Semi-bold", "Polu-masno")), ("700", P("Negrito", "Negrita", "Bold", "Masno")), ("800", P("Extra-negrito", "Extranegrita", "Extra bold", "Ekstra masno")) };
            // One weight choice per section listed in LadderStyle.WeightSections, labelled in the
            // current language.
            foreach (var (section, pt, es, en, sr) in LadderStyle.WeightSections)
            {
                Choice(P(pt, es, en, sr), weights,
                    () => style.WeightOf(section).ToString(CultureInfo.InvariantCulture),
                    v => style.SetWeight(section, int.Parse(v, CultureInfo.InvariantCulture)));
            }

            Section(P("Larguras das colunas", "Anchos de las columnas", "Column widths", "Širine kolona"));
            foreach (var c in LadderStyle.DefaultColumns)
            {
                // The stepper shows BaseWidth, whether it is an explicit or an automatic width.
                // Any edit stores an explicit entry in Widths, which a reset removes.
                Stepper(LadderPreview.ColumnName(c), () => (decimal)style.BaseWidth(c), v => style.Widths[c] = (double)v, 24, 200, 2, "0");
            }

            Section(P("Cores", "Colores", "Colours", "Boje"));
            // One swatch row per editable ladder colour, then one per graph colour below.
            foreach (var (name, pt, es, en, sr) in LadderColors.Editable)
                ColourRow(style, name, P(pt, es, en, sr));

            Section(P("Cores do gráfico", "Colores del gráfico", "Graph colours", "Boje grafikona"));
            foreach (var (name, pt, es, en, sr) in LadderColors.EditableGraph)
                ColourRow(style, name, P(pt, es, en, sr));

            // After confirmation, restores the default colour profile, drops colour overrides and
            // resets fonts, sizes, widths and section weights. Columns, presets and behaviour
            // switches are left alone.
            ActionButton(P("Repor o aspeto da ladder", "Restablecer el aspecto de la ladder", "Reset the ladder look", "Vrati izgled lestvice"), async () =>
            {
                var title = P("Repor o aspeto", "Restablecer aspecto", "Reset the look", "Vrati izgled");
                if (!await Dialogs.Confirm(this, title, P("Voltar às letras, tamanhos, larguras e cores de origem deste perfil?", "¿Volver a las letras, tamaños, anchos y colores de origen de este perfil?", "Go back to this profile's original fonts, sizes, widths and colours?", "Vratiti originalna slova, veličine, širine i boje?"), title, Loc.I["Cancel"])) return;
                // A new LadderStyle supplies the defaults, so the reset follows whatever the style
                // class initialises.
                var fresh = new LadderStyle();
                style.Profile = fresh.Profile;
                style.Overrides.Clear();
                style.GridFont = fresh.GridFont;
                style.GridFontSize = fresh.GridFontSize;
                style.HeaderFontSize = fresh.HeaderFontSize;
                style.RunnerFontSize = fresh.RunnerFontSize;
                style.TitleFontSize = fresh.TitleFontSize;
                style.RowHeight = fresh.RowHeight;
                style.CellTextOffset = fresh.CellTextOffset;
                style.Widths.Clear();       // automáticas de novo — como na origem
                // Section weights are copied one by one from the fresh style.
                foreach (var (section, _, _, _, _) in LadderStyle.WeightSections) style.SetWeight(section, fresh.WeightOf(section));
                Changed(rebuild: true);
            });
        }

        /// <summary>Os três que mudam o ecrã de entrada: a letra, o peso e o tamanho.</summary>
        private void LoginTypeRows()
        {
            // Reading creates the "login" entry the first time it is missing, so simply drawing
            // this tab adds an empty entry to ThemeType.
            TypeZoneSetting Login()
            {
                if (!_settings.ThemeType.TryGetValue("login", out var z))
                    _settings.ThemeType["login"] = z = new TypeZoneSetting();
                return z;
            }

            // The extra first choice stands for "no own font": picking it stores null.
            string same = P("Igual à app", "Igual que la app", "Same as the app", "Isto kao aplikacija");
            Choice(P("Letra", "Letra", "Font", "Font"),
                UiFonts.Families.Prepend(same).Select(f => (f, f)).ToArray(),
                () => Login().Family ?? same, v => Login().Family = v == same ? null : v);

            // Weight steps from −3 to +3. Zero is stored as null, and the format shows +2, −1 or
            // 0.
            Stepper(P("Peso (passos)", "Grosor (pasos)", "Weight (steps)", "Težina (koraci)"),
                () => Login().Weight ?? 0, v => Login().Weight = v == 0 ? null : (int)v, -3, 3, 1, "+0;−0;0");
            // Size runs 80..160 % in steps of 5. 100 % is stored as null, and an unset value shows
            // as 100 %.
            Stepper(P("Tamanho da letra (%)", "Tamaño de la letra (%)", "Text size (%)", "Veličina slova (%)"),
                () => (decimal)(Login().Size ?? 100), v => Login().Size = v == 100 ? null : (double)v, 80, 160, 5, "0'%'");
        }

        /// <summary>
        /// One row per editable colour: a swatch opens the picker and a reset glyph removes the
        /// override.
        /// </summary>
        private void ColourRow(LadderStyle s, string name, string label)
        {
            // The colours are read once when the row is built; the picker starts from this value,
            // and a rebuild after every change keeps it current.
            LadderColors old = s.Colors();
            Color current = LadderColors.Over(old.Get(name), old.GridBg);   // só opaca na caixa, nunca na opção
            var swatch = new Button { Classes = { "swatch" }, Background = new SolidColorBrush(current) };
            ToolTip.SetTip(swatch, LadderStyle.Hex(old.Get(name)));
            swatch.Click += async (_, _) =>
            {
                // The picker gets the current colour as hex and the recent colours; null means it
                // was cancelled.
                string chosen = await Dialogs.PickColour(this, label, LadderStyle.Hex(old.Get(name)), _settings.RecentColours);
                if (chosen is null) return;
                s.Overrides[name] = chosen;
                // Recent colours behave as a most-recent-first list without duplicates, kept to
                // 12. Picking a colour already in the list moves it to the front.
                _settings.RecentColours.Remove(chosen);
                _settings.RecentColours.Insert(0, chosen);
                // For example, with 13 entries after the insert, RemoveRange(12, 1) drops the
                // oldest.
                if (_settings.RecentColours.Count > 12) _settings.RecentColours.RemoveRange(12, _settings.RecentColours.Count - 12);
                Changed(rebuild: true);
            };
            var cell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            cell.Children.Add(swatch);
            // The reset glyph is shown only when this colour has an override.
            var reset = new Button { Classes = { "resetglyph" }, Content = "↺", IsVisible = s.Overrides.ContainsKey(name) };
            ToolTip.SetTip(reset, P("Cor de origem", "Color de origen", "Original colour", "Originalna boja"));
            // Removing the override returns to the colour profile's colour, and the rebuild hides
            // the glyph.
            reset.Click += (_, _) => { s.Overrides.Remove(name); Changed(rebuild: true); };
            cell.Children.Add(reset);
            Row(label, cell);
        }

        // ===============================================================
        // Aba «Navegador» — o gestor da navegação esquerda vs. o modo «Grelha».

        private void BuildNavigator()
        {
            // Every option here lives on _settings. The choices store the short value strings
            // shown in each pair, and the labels come from the language table.
            Section(Loc.I["SecView"]);
            Choice(Loc.I["DefaultView"], [("tree", Loc.I["ViewTree"]), ("grid", Loc.I["ViewGrid"])],
                () => _settings.NavigatorGrid ? "grid" : "tree", v => _settings.NavigatorGrid = v == "grid");
            Choice(Loc.I["StartTab"],
                [("Markets", Loc.I.TabMarkets), ("Games", "★ " + Loc.I.TabGames), ("Leagues", "★ " + Loc.I.TabLeagues), ("Live", Loc.I.FilterLive)],
                () => _settings.NavigatorStartTab, v => _settings.NavigatorStartTab = v);
            Choice(Loc.I["StartDay"],
                [("All", Loc.I.FilterAll), ("Today", Loc.I.FilterToday), ("Tomorrow", Loc.I.FilterTomorrow), ("Futures", Loc.I.FilterFutures)],
                () => _settings.NavigatorStartDay, v => _settings.NavigatorStartDay = v);
            Choice(Loc.I["SortBy"],
                [("time", Loc.I["SortTime"]), ("volume", Loc.I["SortVolume"]), ("name", Loc.I["SortName"])],
                () => _settings.NavigatorSort, v => _settings.NavigatorSort = v);
            Toggle(Loc.I["AutoOpenCountries"],
                () => _settings.AutoOpenCountries, v => _settings.AutoOpenCountries = v);

            Section(Loc.I["SecTree"]);
            // Tree font size 11..16 px in steps of 1; the format appends " px".
            Stepper(Loc.I["TreeFont"], () => _settings.TreeFontSize, v => _settings.TreeFontSize = (int)v, 11, 16, 1, "0 'px'");
            Choice(Loc.I["Density"],
                [("compact", Loc.I["DensityCompact"]), ("normal", Loc.I["DensityNormal"]), ("relaxed", Loc.I["DensityRelaxed"])],
                () => _settings.RowDensity, v => _settings.RowDensity = v);
            Toggle(Loc.I["ShowGuides"], () => _settings.ShowGuides, v => _settings.ShowGuides = v);
            Toggle(Loc.I["ShowCounts"], () => _settings.ShowCounts, v => _settings.ShowCounts = v);
            Toggle(Loc.I["ShowVolume"], () => _settings.ShowVolume, v => _settings.ShowVolume = v);

            Section(Loc.I["SecGrid"]);
            // The minimum card width runs from 200 to 480 px in steps of 20.
            Stepper(Loc.I["CardMinWidth"], () => _settings.CardMinWidth, v => _settings.CardMinWidth = (int)v, 200, 480, 20, "0 'px'");
            // Market columns are offered as strings and parsed back with the invariant culture;
            // the value "0" shows as "Auto".
            Choice(Loc.I["CardMarketCols"], [("0", Loc.I["Auto"]), ("1", "1"), ("2", "2")],
                () => _settings.CardMarketColumns.ToString(CultureInfo.InvariantCulture),
                v => _settings.CardMarketColumns = int.Parse(v, CultureInfo.InvariantCulture));
            Section(Loc.I["SecData"]);
            // Catalogue refresh interval from 1 to 15 minutes.
            Stepper(Loc.I["RefreshEvery"], () => _settings.CatalogRefreshMinutes, v => _settings.CatalogRefreshMinutes = (int)v, 1, 15, 1, "0");
        }

        // ===============================================================
        // Aba «Geral»

        private void BuildGeneral()
        {
            // Choosing a language sets _settings.Language. No rebuild is requested here; the
            // window re-renders through OnLanguageChanged if the language object raises
            // PropertyChanged.
            Section(Loc.I.LanguageLabel);
            Choice(Loc.I.LanguageLabel, Loc.Languages.Select(l => (l.Code, l.Name)).ToArray(),
                () => _settings.Language, v => _settings.Language = v);

            Section(Loc.I["SecSignIn"]);
            // Turning "remember me" off also forgets the stored user name, so nothing is kept for
            // the next sign-in.
            Toggle(Loc.I.RememberMe, () => _settings.RememberMe,
                v => { _settings.RememberMe = v; if (!v) _settings.RememberedUsername = null; });

            Section(Loc.I["SecLogs"]);
            // Opens the log folder with the system launcher; nothing happens if no launcher is
            // available.
            ActionButton(Loc.I.OpenLogs, async () =>
            {
                var launcher = TopLevel.GetTopLevel(this)?.Launcher;
                if (launcher is not null) await launcher.LaunchDirectoryInfoAsync(new System.IO.DirectoryInfo(AppPaths.Logs));
            });
        }

        // ===============================================================
        // Rows and controls

        /// <summary>Liga a propriedade a um recurso dinâmico — como o `{DynamicResource}` do XAML.</summary>
        private static T Res<T>(T control, Avalonia.AvaloniaProperty property, string key) where T : Control
        {
            // Binding to the resource observable makes the property follow later resource changes,
            // such as a theme switch, without a rebuild.
            control[!property] = control.GetResourceObservable(key).ToBinding();
            return control;
        }

        private void Section(string title)
        {
            // A section heading is fixed at 17 px semibold with extra space above; only its colour
            // follows the theme.
            Body.Children.Add(Res(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 18, 0, 6) }, TextBlock.ForegroundProperty, "Bp.Text"));
        }

        private void Note(string text)
        {
            // Notes wrap and use the muted text colour, so long explanations fit the body width.
            Body.Children.Add(Res(new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                                                   Margin = new Thickness(0, 0, 0, 8) }, TextBlock.ForegroundProperty, "Bp.Muted"));
        }

        /// <summary>
        /// Label text and font come from the "settings" resources, so the type settings also change
        /// this window. Labels are cut with an ellipsis unless wrap is asked for.
        /// </summary>
        private static TextBlock Label(string text, bool wrap = false)
        {
            var block = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center,
                                         TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                                         TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis };
            Res(block, TextBlock.ForegroundProperty, "Bp.Text");
            Res(block, TextBlock.FontSizeProperty, "Bp.Z.settings.Size");
            Res(block, TextBlock.FontFamilyProperty, "Bp.Z.settings.Font");
            Res(block, TextBlock.FontWeightProperty, "Bp.Z.settings.Weight");
            return block;
        }

        /// <summary>
        /// A labelled row: the label takes the remaining width and the control sits at the right.
        /// </summary>
        private void Row(string label, Control control, bool wrapLabel = false) => AddRow(Label(label, wrapLabel), control);

        /// <summary>
        /// Two-column row: the left control fills the star column, and the right one sits after a
        /// 12 px gap, centred vertically, with a minimum row height of 40.
        /// </summary>
        private void AddRow(Control left, Control right)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,Auto"), MinHeight = 40 };
            grid.Children.Add(left);
            Grid.SetColumn(right, 2);
            right.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(right);
            Body.Children.Add(grid);
        }

        /// <summary>Interruptor verdadeiro: uma caixinha que parece o que indica (a família dos botões com contorno),
        /// com o texto ao lado e o acerto inteiro numa área só — linha simples, tudo na vertical, tudo alinhado.</summary>
        private void Toggle(string label, Func<bool> get, Action<bool> set, string tip = null)
        {
            // A 32×16 track holding a 12×12 knob; which side the knob sits on shows the state.
            var track = new Border { Width = 32, Height = 16, CornerRadius = new CornerRadius(3) };
            var knob = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(2), Margin = new Thickness(2) };
            track.Child = knob;
            // Reads the value through get each time, so the drawing always matches the stored
            // value, not a copy.
            void Paint()
            {
                bool on = get();
                knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                // Rebinding to another resource key switches the colours, and the binding follows
                // theme changes.
                Res(track, Border.BackgroundProperty, on ? "Bp.Primary" : "Bp.FieldBorder");
                Res(knob, Border.BackgroundProperty, on ? "Bp.PrimaryText" : "Bp.Muted");
            }
            Paint();
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            content.Children.Add(track);
            content.Children.Add(Label(label));
            var button = new Button { Classes = { "setrow" }, Content = content };
            if (tip is not null) ToolTip.SetTip(button, tip);
            // The whole row is one button. A click writes the inverse of the stored value,
            // repaints only this toggle and saves without a rebuild.
            button.Click += (_, _) => { set(!get()); Paint(); Changed(); };
            Body.Children.Add(button);
        }

        /// <summary>−/+ à volta de um TextBox estreito; confirma ao perder o foco ou com Enter.</summary>
        private void Stepper(string label, Func<decimal> get, Action<decimal> set, decimal min, decimal max, decimal step, string format)
        {
            // A narrow text box between − and + buttons. Typed values are committed on Enter or on
            // losing focus, and every value passes through Apply.
            var box = new TextBox { Classes = { "field" }, Width = 84, Height = 32, FontSize = 13, Padding = new Thickness(6, 0),
                                     HorizontalContentAlignment = HorizontalAlignment.Center };
            void Show() => box.Text = get().ToString(format, CultureInfo.InvariantCulture);
            void Apply(decimal v)
            {
                // Out-of-range input is clamped, not refused: typing 500 for the footer height
                // (60..400) stores 400.
                v = Math.Clamp(v, min, max);
                // An unchanged value just redraws the text in the format, so no save or repaint
                // happens.
                if (v == get()) { Show(); return; }
                set(v);
                Show();
                Changed();
            }
            void Commit()
            {
                // Fica só com dígitos, sinal e separador; o «−» tipográfico do formato conta como sinal.
                string cleaned = new string((box.Text ?? "").Replace('−', '-').Where(c => char.IsDigit(c) || c is '-' or '.' or ',').ToArray()).Replace(',', '.');
                // Unparsable text restores the stored value in the box.
                if (decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var typed)) Apply(typed);
                else Show();
            }
            Show();
            box.LostFocus += (_, _) => Commit();
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(); e.Handled = true; } };
            Button Item(string glyph, int dir)
            {
                var item = new Button { Classes = { "stepbtn" }, Content = glyph };
                // The buttons add or subtract one step and clamp: with ScrollRows at 10 and a
                // maximum of 10, + gives 10 again, so nothing is saved.
                item.Click += (_, _) => Apply(get() + dir * step);
                return item;
            }
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(Item("−", -1));
            row.Children.Add(box);
            row.Children.Add(Item("+", +1));
            Row(label, row);
        }

        /// <summary>Igual ao Stepper de cima, para valores inteiros.</summary>
        private void Stepper(string label, Func<int> get, Action<decimal> set, decimal min, decimal max, decimal step, string format)
            => Stepper(label, () => (decimal)get(), set, min, max, step, format);

        /// <summary>Campo livre de números decimais positivos, validado ao perder o foco ou com Enter;
        /// Esc repõe o valor guardado.</summary>
        private TextBox DecimalBox(Func<decimal> get, Action<decimal> set)
        {
            // Free field for positive decimals, shown with up to two decimals; for example, 12.50
            // shows as "12.5".
            var box = new TextBox { Classes = { "field" }, Width = 110, Height = 32, FontSize = 13, Padding = new Thickness(8, 0) };
            void Show() => box.Text = get().ToString("0.##", CultureInfo.InvariantCulture);
            void Commit()
            {
                string cleaned = (box.Text ?? "").Replace(',', '.').Trim();
                // Only a positive, parsed and different value is stored. Zero, negative or
                // unreadable input is dropped, and the box shows the stored value again.
                if (decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var typed)
                    && typed > 0 && typed != get()) { set(typed); Changed(); }
                Show();
            }
            Show();
            box.LostFocus += (_, _) => Commit();
            box.KeyDown += (_, e) =>
            {
                // Enter commits; Esc only restores the text and is marked handled, so it does not
                // go on to close the window.
                if (e.Key == Key.Enter) { Commit(); e.Handled = true; }
                else if (e.Key == Key.Escape) { Show(); e.Handled = true; }
            };
            return box;
        }

        /// <summary>Campo decimal numa linha (valores de staking).</summary>
        private void NumberBox(string label, Func<decimal> get, Action<decimal> set)
        {
            Row(label, DecimalBox(get, set));
        }

        /// <summary>ComboBox com largura fixa à direita.</summary>
        private void Choice(string label, (string Value, string Name)[] options, Func<string> get, Action<string> set, bool rebuild = false)
        {
            // Fixed-width combo whose items are the option names; the values are kept apart in the
            // options array.
            var combo = new ComboBox { Classes = { "setcombo" }, Width = 220 };
            foreach (var option in options) combo.Items.Add(option.Name);
            // A stored value not among the options shows as the first option but is not written
            // back.
            combo.SelectedIndex = Math.Max(0, Array.FindIndex(options, o => o.Value == get()));
            combo.SelectionChanged += (_, _) =>
            {
                if (_building || combo.SelectedIndex < 0) return;
                string value = options[combo.SelectedIndex].Value;
                // Picking the value already stored does nothing, so a rebuild that reselects it
                // cannot cause a save.
                if (value == get()) return;
                set(value);
                // Passes rebuild on to Changed for choices that change what the tab shows, such as
                // the currency or colour profile.
                Changed(rebuild);
            };
            Row(label, combo);
        }

        /// <summary>Campo de texto numa linha — confirma ao perder o foco ou com Enter.</summary>
        private void TextField(string label, Func<string> get, Action<string> set)
        {
            // Text field that trims input. Empty text or an unchanged value restores the stored
            // text without saving.
            var box = new TextBox { Classes = { "field" }, Width = 220, Height = 32, FontSize = 13, Text = get() };
            void Commit()
            {
                string value = (box.Text ?? "").Trim();
                if (value.Length == 0 || value == get()) { box.Text = get(); return; }
                set(value);
                box.Text = get();
                Changed();
            }
            box.LostFocus += (_, _) => Commit();
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(); e.Handled = true; } };
            Row(label, box);
        }

        /// <summary>
        /// Wraps a synchronous action; async work started inside it, such as rename or delete, is
        /// not awaited here.
        /// </summary>
        private static Button SmallButton(string text, Action click)
        {
            var button = new Button { Classes = { "smallbtn" }, Content = text };
            button.Click += (_, _) => click();
            return button;
        }

        private void ActionButton(string text, Func<Task> run)
        {
            var button = new Button { Classes = { "outline" }, Content = text,
                                       Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            // An exception from the action is logged by its type name only, and the button stays
            // usable.
            button.Click += async (_, _) => { try { await run(); } catch (Exception ex) { Log.Info("SETTINGS", text + ": " + ex.GetType().Name); } };
            Body.Children.Add(button);
        }

        /// <summary>
        /// Shows a one-line message in the footer notice area until the next notice replaces it.
        /// </summary>
        private void Notice(string text) => NoticeText.Text = text;

        /// <summary>
        /// Every edit ends here. It saves to disk, applies the settings to the app, notifies open
        /// ladders and repaints the preview. With rebuild it also re-renders the window.
        /// </summary>
        private void Changed(bool rebuild = false)
        {
            _settings.Save();
            App.ApplySettings();
            LadderStyle.RaiseChanged();    // as ladders abertas repintam-se
            Preview.InvalidateVisual();
            // The scroll offset is saved before Render and restored after it, so a rebuilding edit
            // keeps the user's place in a long tab.
            if (rebuild) { var scroll = BodyScroll.Offset; Render(); BodyScroll.Offset = scroll; }
        }

        // ---------------------------------------------------------------
        // Chrome (own titlebar, X)

        private void Title_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only the left button starts a window drag from the custom title bar.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
        }

        /// <summary>
        /// Changes are already saved by each edit; saving again and closing makes them the new
        /// state. The snapshot is not updated, and the window closes right after.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Grava-se já, sem depender de quem abriu a janela.
            _settings.Save();
            Log.Info("SETTINGS", "guardado");
            Close();
        }

        /// <summary>
        /// The close button keeps the changes, like Save; only Cancel or Esc restores the snapshot.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Save_Click(sender, e);

        private void Cancel_Click(object sender, RoutedEventArgs e) => Cancel();

        /// <summary>Sai sem guardar: repõe o instantâneo tirado ao abrir e as ladders voltam a ele.</summary>
        private void Cancel()
        {
            // The guard makes a second call, for example Esc while the window is already closing,
            // do nothing.
            if (_cancelled) return;
            _cancelled = true;
            // Copies every value from the opening snapshot back into the live object, so the rest
            // of the app sees the old state.
            _settings.CopyFrom(_snapshot);
            _settings.Save();                 // o ficheiro também, que cada mudança já tinha gravado
            App.ApplySettings();
            LadderStyle.RaiseChanged();
            Log.Info("SETTINGS", "cancelado — valores repostos");
            Close();
        }
    }
}
