/*
 * Edits the app's theme live: each control in the window writes straight into the shared
 * AppSettings, and Changed then saves it, re-applies it app-wide through App.ApplySettings and
 * rebuilds the window from the new values. Render rebuilds the themes bar and the colour, type and
 * per-zone sections, and it sets _building so selection events raised during the rebuild don't
 * write back. Edited clears ThemeName, because the values no longer match a saved theme. Picking,
 * saving and importing go through Changed and leave the name alone. The constructor snapshots the
 * starting theme, its name and TextHinting, and Cancel (button or Escape) writes them back before
 * closing, while Done and the close button just close with the edits kept. ShowSingle keeps one
 * instance in a static field that is cleared on Closed.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CyraVan.App.Infrastructure;
using CyraVan.App.Ladder;
using CyraVan.App.Text;
using CyraVan.App.Theme;

namespace CyraVan.App.Settings;

/// <summary>The theme studio.  Themes can be saved from it (many can be kept) or
/// passed around as a <c>.bptheme</c> file.  Every change writes through to the app,
/// so colours and type show up everywhere as they're edited.  Cancelling restores
/// the theme the studio opened with.</summary>
public sealed partial class ThemeStudioWindow : Window
{
	// Open at most once and brought to the front, so two can't fight over "before".
	private static ThemeStudioWindow? _open;

	/// <summary>
	/// The open studio, or null when none is open.
	/// </summary>
	internal static ThemeStudioWindow? Current => _open;

	/// <summary>Opens the studio, or brings the one already open to the front.</summary>
	public static void ShowSingle(Window owner)
	{
		// A second request only activates the existing window, so its "before" snapshot is never
		// replaced while it is open.
		if (_open is not null) { _open.Activate(); return; }
		// Nothing opens unless the running application is App, since the settings come from it.
		if (Application.Current is not App app) return;
		_open = new ThemeStudioWindow(app.Settings);
		// Clearing the field on Closed lets the next ShowSingle build a fresh window with a fresh
		// snapshot.
		_open.Closed += (_, _) => _open = null;
		_open.Show(owner);
	}

	/// <summary>The palette a control can name.</summary>
	// (key, Portuguese, English), grouped the way the app is built.
	private static readonly (string Key, string Pt, string En)[] ColourKeys =
	[
		("Bp.Background", "Fundo das janelas",       "Window background"),
		("Bp.Panel",      "Fundo do navegador",      "Navigator background"),
		("Bp.Surface",    "Superfícies (cartões, botões)", "Surfaces (cards, buttons)"),
		("Bp.Surface2",   "Superfície escolhida",    "Chosen surface"),
		("Bp.SurfaceHover", "Superfície com o rato", "Surface on hover"),
		("Bp.Border",     "Contornos",               "Borders"),

		("Bp.Text",       "Texto",                   "Text"),
		("Bp.Muted",      "Texto secundário",        "Secondary text"),

		("Bp.Accent",     "Destaque",                "Accent"),
		("Bp.AccentHover","Destaque com o rato",     "Accent on hover"),
		("Bp.Primary",    "Botão principal",         "Primary button"),
		("Bp.PrimaryHover", "Botão principal com o rato", "Primary button on hover"),
		("Bp.PrimaryText", "Texto do botão principal", "Primary button text"),

		("Bp.FieldBackground", "Campos: fundo",      "Fields: background"),
		("Bp.FieldBorder", "Campos: contorno",       "Fields: border"),
		("Bp.FieldBorderHover", "Campos: contorno com o rato", "Fields: border on hover"),
		("Bp.Placeholder", "Campos: texto de ajuda", "Fields: placeholder"),
		("Bp.SegmentTrack", "Segmentos: fundo",      "Segments: track"),
		("Bp.SegmentOn",  "Segmento / chip escolhido", "Chosen segment / chip"),

		("Bp.Guide",      "Árvore: guias",           "Tree: guides"),
		("Bp.Folder",     "Árvore: pastas fechadas", "Tree: closed folders"),
		("Bp.RowOpen",    "Árvore: linha aberta",    "Tree: open row"),

		("Bp.Star",       "Estrelas",                "Stars"),
		("Bp.Live",       "Ao vivo",                 "Live"),
		("Bp.LiveBackground", "Ao vivo: fundo do selo", "Live: badge background"),
		("Bp.LiveBorder", "Ao vivo: contorno do selo", "Live: badge border"),

		("Bp.Ok",         "Sucesso",                 "Success"),
		("Bp.Warn",       "Aviso",                   "Warning"),
		("Bp.Error",      "Erro",                    "Error"),

		("Bp.BrandA",     "Marca: \"velvavo\"",     "Brand: \"velvavo\""),
		("Bp.BrandB",     "Marca: \"portal\" e logótipo", "Brand: \"portal\" and logo"),
		("Bp.LogoBackground", "Logótipo: fundo",     "Logo: background"),
		("Bp.LogoBorder", "Logótipo: contorno",      "Logo: border"),
	];

	/// <summary>The zones a theme can restyle on its own.</summary>
	public static readonly (string Id, string Pt, string En)[] Zones =
	[
		("login",    "Ecrã de entrada",      "Sign-in screen"),
		("header",   "Barra de cima e conta", "Top bar and account"),
		("chips",    "Chips de dia e desporto", "Day and sport chips"),
		("tabs",     "Separadores do navegador", "Navigator tabs"),
		("tree",     "Árvore do navegador",  "Navigator tree"),
		("cards",    "Cartões da grelha",    "Grid cards"),
		("settings", "Definições",           "Settings"),
	];

	/// <summary>
	/// Returns whatever Loc.I.Pick gives for the four texts; every label in the studio goes through
	/// it.
	/// </summary>
	private static string P(string pt, string es, string en, string sr)
		=> Loc.I.Pick(pt, es, en, sr);

	/// <summary>Binds a control to one of the palette brushes.</summary>
	private static T Res<T>(T control, AvaloniaProperty property, string key) where T : Control
	{
		// The property is bound to the resource's observable rather than set once, so a control
		// follows palette changes without being rebuilt.
		control[!property] = control.GetResourceObservable(key).ToBinding();
		return control;
	}

	private readonly AppSettings _settings;
	/// <summary>
	/// The theme as it stood on opening; Cancel applies it back.
	/// </summary>
	private readonly SavedTheme _before;
	/// <summary>
	/// Kept apart from _before because Cancel must restore the exact name, null included.
	/// </summary>
	private readonly string? _beforeName;
	// TextHinting is edited here but is not part of a SavedTheme, so Cancel keeps it apart.
	private readonly string _beforeHinting;

	private readonly StackPanel _body;
	private readonly ScrollViewer _scroll;
	private readonly StackPanel _bar;
	/// <summary>
	/// True only inside Render. Setting SelectedIndex while building fires SelectionChanged, and
	/// without this guard the handlers would write the value back and re-render recursively.
	/// </summary>
	private bool _building;

	private void Render()
	{
		_building = true;
		var offset = _scroll.Offset;    // keep the scroll position across a rebuild
		BuildBar();
		// The sections append to _body in call order, so the order of the three Build calls is the
		// on-screen order.
		_body.Children.Clear();
		BuildColours();
		BuildType();
		BuildZones();
		_scroll.Offset = offset;
		_building = false;
	}

	/// <summary>The themes section at the top: the saved ones, the two bases, and
	/// save / export / import.</summary>
	private void BuildBar()
	{
		_bar.Children.Clear();
		_bar.Children.Add(Small(P("Tema", "Tema", "Theme", "Tema")));

		var names = _settings.SavedThemes.Select(t => t.Name).ToList();
		var saved = new ComboBox { Classes = { "setcombo" }, Width = 200 };
		// Item 0 stands for "no saved theme", so saved theme i sits at combo index i + 1. For
		// example, ThemeName "Night" at position 2 of names selects index 3, while a null or
		// unknown name selects 0.
		saved.Items.Add("—");
		foreach (var n in names) saved.Items.Add(n);
		var current = _settings.ThemeName;
		var pick = current is not null ? names.IndexOf(current) : -1;
		saved.SelectedIndex = pick >= 0 ? pick + 1 : 0;
		saved.SelectionChanged += (_, _) =>
		{
			// Choosing the placeholder does nothing; it neither clears nor changes the theme.
			if (_building || saved.SelectedIndex <= 0) return;
			// Goes through Changed rather than Edited, so ThemeName is not cleared here.
			_settings.SavedThemes[saved.SelectedIndex - 1].ApplyTo(_settings);
			Changed();
		};
		_bar.Children.Add(saved);

		_bar.Children.Add(Small(P("Base", "Base", "Base", "Osnova")));
		var baseCombo = new ComboBox { Classes = { "setcombo" }, Width = 110 };
		baseCombo.Items.Add(Loc.I["ThemeDark"]);
		baseCombo.Items.Add(Loc.I["ThemeLight"]);
		// Index 0 means dark and 1 means light, matching the order the items were added.
		baseCombo.SelectedIndex = _settings.DarkTheme ? 0 : 1;
		baseCombo.SelectionChanged += (_, _) =>
		{
			if (_building) return;
			_settings.DarkTheme = baseCombo.SelectedIndex == 0;
			Edited();
		};
		_bar.Children.Add(baseCombo);

		_bar.Children.Add(Btn(P("Guardar como…", "Guardar como…", "Save as…", "Sačuvaj kao…"), SaveAsAsync));
		_bar.Children.Add(Btn(P("Exportar", "Exportar", "Export", "Izvezi"), ExportAsync));
		_bar.Children.Add(Btn(P("Importar", "Importar", "Import", "Uvezi"), ImportAsync));
		// The delete button appears only when the current name belongs to a saved theme.
		if (current is not null && _settings.SavedThemes.Any(t => t.Name == current))
			_bar.Children.Add(Btn("✕", async () =>
			{
				var del = P("Apagar tema", "Borrar tema", "Delete theme", "Obriši temu");
				if (!await Dialogs.Confirm(this, del,
						P($"Apagar o tema \"{current}\"?", $"¿Borrar el tema \"{current}\"?",
						  $"Delete the theme \"{current}\"?", $"Obrisati temu \"{current}\"?"),
						del, Loc.I["Cancel"])) return;
				// Every entry with that name is removed, and the name is cleared. Changed rebuilds
				// the bar, so this button disappears.
				_settings.SavedThemes.RemoveAll(t => t.Name == current);
				_settings.ThemeName = null;
				Changed();
			}));
	}

	private async Task SaveAsAsync()
	{
		var name = await Dialogs.Prompt(this,
			P("Guardar tema", "Guardar tema", "Save theme", "Sačuvaj temu"),
			P("Nome do tema:", "Nombre del tema:", "Theme name:", "Ime teme:"),
			_settings.ThemeName ?? P("O meu tema", "Mi tema", "My theme", "Moja tema"));
		// A cancelled or blank answer saves nothing.
		if (string.IsNullOrWhiteSpace(name)) return;
		name = name.Trim();
		_settings.SavedThemes.RemoveAll(t => t.Name == name);   // saving back keeps one entry
		// Snapshots the current settings under the trimmed name, which also becomes the active
		// ThemeName.
		_settings.SavedThemes.Add(SavedTheme.From(_settings, name));
		_settings.ThemeName = name;
		Changed();
	}

	private async Task ExportAsync()
	{
		// Export writes the current settings without touching them. An unnamed theme gets the
		// localized word "Theme" as its name and file name.
		var theme = SavedTheme.From(_settings, _settings.ThemeName ?? P("Tema", "Tema", "Theme", "Tema"));
		var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			SuggestedFileName = theme.Name + ".bptheme",
			DefaultExtension = "bptheme",
			FileTypeChoices = [new FilePickerFileType("Velvavo theme") { Patterns = ["*.bptheme"] }]
		});
		// A cancelled save picker gives null, and nothing is written.
		if (file is null) return;
		await using var stream = await file.OpenWriteAsync();
		// Uses default serializer options apart from indentation, the same defaults ImportAsync
		// reads with, so the property names match.
		await JsonSerializer.SerializeAsync(stream, theme, new JsonSerializerOptions { WriteIndented = true });
	}

	private async Task ImportAsync()
	{
		var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			AllowMultiple = false,
			FileTypeFilter = [new FilePickerFileType("Velvavo theme") { Patterns = ["*.bptheme", "*.json"] }]
		});
		// Nothing is done when the picker is dismissed.
		if (picked.Count == 0) return;
		try
		{
			await using var stream = await picked[0].OpenReadAsync();
			// A JSON null is treated like malformed input.
			var theme = await JsonSerializer.DeserializeAsync<SavedTheme>(stream)
				?? throw new JsonException();
			// A theme without a name is rejected, since the name is what identifies a saved theme.
			if (theme.Name is not { Length: > 0 }) throw new JsonException();
			// An imported theme replaces any saved one with the same name, so names stay unique in
			// the list.
			_settings.SavedThemes.RemoveAll(t => t.Name == theme.Name);
			_settings.SavedThemes.Add(theme);
			theme.ApplyTo(_settings);
			Changed();
		}
		catch (Exception e) when (e is JsonException or IOException)
		{
			await Dialogs.Confirm(this, "Theme Studio",
				P("Isto não é um tema.", "Esto no es un tema.", "That isn't a theme.", "To nije tema."),
				"OK", null);
		}
	}

	// =====================================================================
	// Sections
	// =====================================================================

	private void BuildColours()
	{
		Section(P("Cores", "Colores", "Colours", "Boje"));
		Note(P("Por cima do tema base (escuro ou claro) e da cor de destaque. ↺ volta à cor do tema.",
				"Sobre el tema base y el color de acento. ↺ vuelve al color del tema.",
				"Over the base theme (dark or light) and the accent colour. ↺ goes back to the theme's colour.",
				"Preko osnovne teme i boje naglaska. ↺ vraća boju teme."));

		foreach (var (key, pt, en) in ColourKeys)
		{
			// Start from whatever the colour currently is, overrides included.
			var current = Application.Current?.Resources[key] is ISolidColorBrush b ? b.Color : Colors.Magenta;
			// Each iteration captures its own current colour. Magenta is shown when the key's
			// resource is missing or isn't a solid colour brush.
			var swatch = new Button { Classes = { "swatch" }, Background = new SolidColorBrush(current) };
			ToolTip.SetTip(swatch, LadderStyle.Hex(current));
			// Colours carry only Portuguese and English labels, so every other language gets the
			// English one.
			var label = Loc.I.Language == "pt" ? pt : en;
			swatch.Click += async (_, _) =>
			{
				// The picker returns a hex string, or null when cancelled.
				var hex = await Dialogs.PickColour(this, label, LadderStyle.Hex(current), _settings.RecentColours);
				if (hex is null) return;
				_settings.ThemeColors[key] = hex;
				// Moves the colour to the front without duplicating it, then caps the list at 12.
				// For example, a new colour added to a full list of 12 makes 13, and
				// RemoveRange(12, 1) drops the oldest.
				_settings.RecentColours.Remove(hex);
				_settings.RecentColours.Insert(0, hex);
				if (_settings.RecentColours.Count > 12) _settings.RecentColours.RemoveRange(12, _settings.RecentColours.Count - 12);
				Edited();
			};

			// The reset glyph shows only while the key has an override. Removing the override lets
			// the base theme's colour show again.
			var reset = new Button { Classes = { "resetglyph" }, Content = "↺", IsVisible = _settings.ThemeColors.ContainsKey(key) };
			reset.Click += (_, _) => { _settings.ThemeColors.Remove(key); Edited(); };

			Row(label, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { swatch, reset } });
		}
	}

	/// <summary>
	/// A fresh array on each call, so index lookups are made against the same list the combo shows.
	/// </summary>
	private static string[] Fonts() => UiFonts.Families.ToArray();

	private void BuildType()
	{
		var fonts = Fonts();

		Section(P("Letra — todas as janelas", "Letra — todas las ventanas", "Type — every window", "Slova — svi prozori"));
		// A family that isn't in the list gives -1, which Combo turns into 0. The first font is
		// then shown, but it isn't written until the user picks one.
		Combo(P("Família", "Familia", "Family", "Porodica"), fonts, Array.IndexOf(fonts, _settings.UiFontFamily),
			i => _settings.UiFontFamily = fonts[i]);
		// Entry 0 means "same as the text" and is stored as null; the fonts follow it.
		var numbers = new[] { P("Igual ao texto", "Igual que el texto", "Same as the text", "Isto kao tekst") }.Concat(fonts).ToArray();
		Combo(P("Números", "Números", "Numbers", "Brojevi"), numbers,
			_settings.UiNumericFamily is null ? 0 : Array.IndexOf(numbers, _settings.UiNumericFamily),
			i => _settings.UiNumericFamily = i == 0 ? null : numbers[i]);
		// Scale runs from 0.8 to 1.5 in steps of 0.05, kept in decimal so repeated steps land
		// exactly. For example, 1.00 plus one step shows "1.05×".
		Stepper(P("Escala", "Escala", "Scale", "Razmera"), () => (decimal)_settings.UiFontScale,
			v => _settings.UiFontScale = (double)v, 0.8m, 1.5m, 0.05m, "0.00×");

		// Weight runs from −2 to +2 in whole steps, and WeightText labels each value.
		Row(P("Peso (−2 … +2)", "Peso (−2 … +2)", "Weight (−2 … +2)", "Težina (−2 … +2)"),
			StepperControl(() => _settings.UiFontWeight,
				v => _settings.UiFontWeight = (int)v, -2, 2, 1,
				v => UiFonts.WeightText((int)v)));

		Section(P("Suavização do texto", "Suavizado del texto", "Text smoothing", "Uglađivanje teksta"));
		// The order of this array matches the three display items, so the combo index maps
		// straight to the stored mode.
		var modes = new[] { "antialias", "subpixel", "alias" };
		Combo(P("Modo", "Modo", "Mode", "Režim"),
			[P("Tons de cinzento", "Escala de grises", "Grey-scale", "Nijanse sive"), "ClearType (subpixel)", P("Sem suavização", "Sin suavizado", "None", "Bez uglađivanja")],
			Array.IndexOf(modes, _settings.TextRendering), i => _settings.TextRendering = modes[i]);
		var hints = new[] { "none", "light", "strong" };
		Combo(P("Ajuste ao píxel (hinting)", "Ajuste al píxel (hinting)", "Pixel fitting (hinting)", "Poravnanje na piksel (hinting)"),
			[P("Nenhum — formas suaves", "Ninguno — formas suaves", "None — smooth shapes", "Bez — glatki oblici"), P("Leve", "Ligero", "Light", "Blago"), P("Forte", "Fuerte", "Strong", "Jako")],
			Math.Max(0, Array.IndexOf(hints, _settings.TextHinting)), i => _settings.TextHinting = hints[i]);

		Section(P("Formas", "Formas", "Shapes", "Oblici"));
		// Corner radius runs from 0 to 12 px in whole pixels.
		Stepper(P("Raio dos cantos (botões, campos, chips)",
				  "Radio de las esquinas", "Corner radius (buttons, fields, chips)", "Poluprečnik uglova"),
			() => (decimal)_settings.CornerRadius, v => _settings.CornerRadius = (double)v,
			0, 12, 1, "0 'px'");
	}

	private void BuildZones()
	{
		var fonts = Fonts();
		// Entry 0 means the zone uses the app's family and is stored as null.
		var families = fonts.Prepend(P("Da app", "De la app", "App's", "Iz aplikacije")).ToArray();

		Section(P("Letra — por zona", "Letra — por zona", "Type — by zone", "Slova — po zoni"));
		Note(P("Tipo de letra, passos de peso e tamanho (%) por cima da letra de cima.",
				"Tipo de letra, pasos de grosor y tamaño (%) sobre la letra de arriba.",
				"Font, weight steps and size (%) on top of the above.",
				"Font, koraci težine i veličina (%) preko gornjih slova."));

		foreach (var (id, pt, en) in Zones)
		{
			// Returns the stored zone, or a new TypeZoneSetting that isn't stored until Change
			// runs.
			TypeZoneSetting Zone() => _settings.ThemeType.TryGetValue(id, out var z) ? z : new TypeZoneSetting();
			// Applies an edit, then stores the zone, or removes its entry when the zone reports
			// IsDefault. ThemeType therefore holds only zones that differ.
			void Change(Action<TypeZoneSetting> change)
			{
				var zone = Zone();
				change(zone);
				if (zone.IsDefault) _settings.ThemeType.Remove(id);
				else _settings.ThemeType[id] = zone;
			}

			var fam = new ComboBox { Classes = { "setcombo" }, Width = 190 };
			foreach (var f in families) fam.Items.Add(f);
			var current = Zone().Family;
			// A family that isn't found falls back to "App's".
			fam.SelectedIndex = current is null ? 0 : Math.Max(0, Array.IndexOf(families, current));
			fam.SelectionChanged += (_, _) =>
			{
				if (_building || fam.SelectedIndex < 0) return;
				Change(z => z.Family = fam.SelectedIndex == 0 ? null : families[fam.SelectedIndex]);
				Edited();
			};

			var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
			line.Children.Add(fam);
			line.Children.Add(Small(P("peso", "grosor", "weight", "težina")));
			// Zone weight runs from −3 to +3. Zero is stored as null, so it adds no step of its
			// own.
			line.Children.Add(StepperControl(() => Zone().Weight ?? 0,
				v => Change(z => z.Weight = v == 0 ? null : (int)v), -3, 3, 1,
				v => UiFonts.WeightText((int)v), 30));
			line.Children.Add(Small(P("tamanho", "tamaño", "size", "veličina")));
			// Size is a percentage where 100 is stored as null. The sign-in zone can't go below 80
			// and the others stop at 60; all stop at 160. For example, one press of − at 100 gives
			// 95%.
			line.Children.Add(StepperControl(() => (decimal)(Zone().Size ?? 100),
				v => Change(z => z.Size = v == 100 ? null : (double)v),
				id == "login" ? 80 : 60, 160, 5, v => v.ToString("0", CultureInfo.InvariantCulture) + "%", 44));

			Row(Loc.I.Language == "pt" ? pt : en, line);
		}
	}

	// =====================================================================
	// Building blocks
	// =====================================================================

	private static TextBlock Small(string text)
		=> Res(new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, "Bp.Muted");

	/// <summary>
	/// Wraps an async action for a click handler. A failure logs only the exception's type name and
	/// leaves the window open.
	/// </summary>
	private Button Btn(string text, Func<Task> run)
	{
		var b = new Button { Classes = { "smallbtn" }, Content = text, VerticalAlignment = VerticalAlignment.Center };
		b.Click += async (_, _) =>
		{
			// Keep the window up on a failure rather than dying unhandled.
			try { await run(); } catch (Exception e) { Log.Info("THEME", text + ": " + e.GetType().Name); }
		};
		return b;
	}

	private void Section(string title)
		=> _body.Children.Add(Res(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 18, 0, 6) }, TextBlock.ForegroundProperty, "Bp.Text"));

	private void Note(string text)
		=> _body.Children.Add(Res(new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) }, TextBlock.ForegroundProperty, "Bp.Muted"));

	private void Row(string label, Control control)
	{
		// The label takes the remaining width and trims with an ellipsis. A fixed 12-pixel gap
		// separates it from the control, which sizes to its content.
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,Auto"), MinHeight = 40 };
		grid.Children.Add(Res(new TextBlock { Text = label, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
			TextBlock.ForegroundProperty, "Bp.Text"));
		Grid.SetColumn(control, 2);
		control.VerticalAlignment = VerticalAlignment.Center;
		grid.Children.Add(control);
		_body.Children.Add(grid);
	}

	/// <summary>
	/// Builds a labelled combo whose index is handed to set and then saved through Edited.
	/// </summary>
	private void Combo(string label, string[] items, int selected, Action<int> set)
	{
		var combo = new ComboBox { Classes = { "setcombo" }, Width = 240 };
		foreach (var i in items) combo.Items.Add(i);
		// A missing selection (-1) shows the first item instead of none.
		combo.SelectedIndex = Math.Max(0, selected);
		combo.SelectionChanged += (_, _) =>
		{
			if (_building || combo.SelectedIndex < 0) return;
			set(combo.SelectedIndex);
			Edited();
		};
		Row(label, combo);
	}

	private void Stepper(string label, Func<decimal> get, Action<decimal> set, decimal min, decimal max, decimal step, string format)
		=> Row(label, StepperControl(get, set, min, max, step, v => v.ToString(format, CultureInfo.InvariantCulture)));

	/// <summary>
	/// Builds a − value + control that reads through get on each press, so it always steps from the
	/// live setting and not from a cached copy.
	/// </summary>
	private StackPanel StepperControl(Func<decimal> get, Action<decimal> set, decimal min, decimal max, decimal step,
		Func<decimal, string> text, double width = 64)
	{
		var value = Res(new TextBlock { FontSize = 13, Width = width, TextAlignment = Avalonia.Media.TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
			TextBlock.ForegroundProperty, "Bp.Text");
		// Formats the current value through the caller's text function, for example a percentage
		// or a weight label.
		void Show() => value.Text = text(get());
		Show();

		Button Step(string glyph, int dir)
		{
			var b = new Button { Classes = { "stepbtn" }, Content = glyph };
			b.Click += (_, _) =>
			{
				// Clamp keeps the value within min and max. For example, scale at 1.50 plus 0.05
				// clamps to 1.50, which equals the current value, so the early return skips saving
				// and rebuilding.
				var next = Math.Clamp(get() + dir * step, min, max);
				if (next == get()) return;
				set(next);
				Show();
				Edited();
			};
			return b;
		}

		return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Step("−", -1), value, Step("+", 1) } };
	}

	/// <summary>
	/// Lets int settings use the decimal stepper by widening the getter.
	/// </summary>
	private void Stepper(string label, Func<int> get, Action<decimal> set, decimal min, decimal max, decimal step, string format)
		=> Stepper(label, () => (decimal)get(), set, min, max, step, format);

	// =====================================================================
	// Edit plumbing
	// =====================================================================

	/// <summary>The current colours / type no longer match any saved theme.</summary>
	private void Edited() { _settings.ThemeName = null; Changed(); }

	/// <summary>
	/// Saves first, applies app-wide second, and rebuilds last, so the rebuilt controls read
	/// colours that have already been applied.
	/// </summary>
	private void Changed()
	{
		_settings.Save();
		App.ApplySettings();
		Render();
	}

	/// <summary>
	/// Restores the snapshot, the exact original name and the hinting that SavedTheme doesn't
	/// carry. It then saves and applies the settings before closing.
	/// </summary>
	private void Cancel()
	{
		_before.ApplyTo(_settings);
		_settings.ThemeName = _beforeName;
		_settings.TextHinting = _beforeHinting;
		_settings.Save();
		App.ApplySettings();
		Close();
	}

	// =====================================================================
	// Window chrome
	// =====================================================================

	/// <summary>The chrome: a title bar to drag, the themes bar, the scrolled sections and
	/// Cancel / Done. What the studio opened with is kept for Cancel.</summary>
	private ThemeStudioWindow(AppSettings settings)
	{
		_settings = settings;
		// The snapshot must be taken before Render or any edit runs.
		_before = SavedTheme.From(settings, settings.ThemeName ?? "");
		_beforeName = settings.ThemeName;
		_beforeHinting = settings.TextHinting;
		Title = P("Estúdio de temas", "Estudio de temas", "Theme studio", "Studio tema");
		Width = 900;
		Height = 760;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		// The window draws its own title bar, and OnTitlePointerPressed provides dragging.
		WindowChrome.Borderless(this);
		Res(this, BackgroundProperty, "Bp.Background");

		var title = Res(new TextBlock { Text = Title, FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, "Bp.Text");
		var close = new Button { Classes = { "icon", "danger" }, Width = 26, Height = 26, Content = new PathIcon { Width = 10, Height = 10, Data = WcIcons.Close } };
		close.Click += OnCloseClick;
		var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Background = Brushes.Transparent, Margin = new Thickness(16, 10, 10, 8), Children = { title, close } };
		Grid.SetColumn(close, 1);
		top.PointerPressed += OnTitlePointerPressed;

		_bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 0, 16, 10) };
		_body = new StackPanel { Spacing = 6, Margin = new Thickness(16, 0, 16, 16) };
		_scroll = new ScrollViewer { Content = _body };

		var cancel = new Button { Classes = { "outline" }, Content = Loc.I["Cancel"] };
		cancel.Click += OnCancelClick;
		var done = new Button { Classes = { "primary" }, Content = P("Concluído", "Listo", "Done", "Gotovo") };
		done.Click += OnDoneClick;
		var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(16, 10), Children = { cancel, done } };

		var root = new DockPanel();
		DockPanel.SetDock(top, Dock.Top);
		DockPanel.SetDock(_bar, Dock.Top);
		DockPanel.SetDock(footer, Dock.Bottom);
		root.Children.Add(top);
		root.Children.Add(_bar);
		root.Children.Add(footer);
		// The scroll viewer is added last, so the DockPanel gives it all the space left after the
		// top bars and the footer.
		root.Children.Add(_scroll);
		Content = Res(new Border { BorderThickness = new Thickness(1), Child = root }, Border.BorderBrushProperty, "Bp.Border");

		KeyDown += OnWindowKeyDown;
		Render();
	}

	/// <summary>
	/// Closing this way keeps every edit, the same as Done.
	/// </summary>
	private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

	private void OnTitlePointerPressed(object? sender, PointerPressedEventArgs e)
	{
		// Only a left-button press starts a window drag.
		if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
			BeginMoveDrag(e);
	}

	/// <summary>
	/// Edits are already saved and applied, so Done just closes.
	/// </summary>
	private void OnDoneClick(object? sender, RoutedEventArgs e) => Close();

	private void OnCancelClick(object? sender, RoutedEventArgs e) => Cancel();

	private void OnWindowKeyDown(object? sender, KeyEventArgs e)
	{
		// Escape cancels unless a TextBox has focus.
		if (e.Key == Key.Escape && FocusManager?.GetFocusedElement() is not TextBox)
		{
			Cancel();
			e.Handled = true;
		}
	}
}
