/*
 * Snapshot mode: when VELVAVO_SNAPSHOT names a folder, TryStart adjusts the settings from other
 * VELVAVO_SNAPSHOT_* variables, then picks one of several capture scenarios chosen by
 * VELVAVO_SNAPSHOT_ONLY. Each scenario builds or opens a window, sets it as the desktop
 * MainWindow, and does its work in that window's Opened handler. The handler waits fixed delays so
 * layout and rendering can settle, writes PNGs through Save, and ends by calling desktop.Shutdown.
 * The ladder-only and theme-timing scenarios log diagnostics along the way. When
 * VELVAVO_SNAPSHOT_ONLY is unset or unknown, the default walk runs: login, main list and grid,
 * ladder, every settings tab and the theme studio.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.VisualTree;
using CyraVan.App.Ladder;
using CyraVan.App.Login;
using CyraVan.App.Main;
using CyraVan.App.Theme;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CyraVan.App.Infrastructure;

/// <summary>
/// Modo de snapshots, acionado por VELVAVO_SNAPSHOT=<pasta>: grava PNGs das janelas
/// e encerra. Serve para iterar aparência sem olhar a tela.
/// </summary>
public static class Snapshot
{
    /// <summary>
    /// Returns false when VELVAVO_SNAPSHOT is unset or blank, and normal startup goes on. Returns
    /// true once a snapshot window is the main window; that path closes the app itself.
    /// </summary>
    public static bool TryStart(IClassicDesktopStyleApplicationLifetime desktop, AppSettings settings)
    {
        // The variable holds the output folder; a null, empty or whitespace value means snapshot
        // mode is off.
        var dir = Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT");
        if (string.IsNullOrWhiteSpace(dir))
        {
            return false;
        }

        // CreateDirectory also creates missing parent folders and does nothing if the folder
        // already exists.
        Directory.CreateDirectory(dir);
        // These settings changes apply to every scenario below. The navigator grid is on only when
        // VELVAVO_SNAPSHOT_GRID is exactly "1", and sounds are always off.
        settings.ReadOnly = true;
        settings.NavigatorGrid = Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_GRID") == "1";
        settings.SoundsOn = false;

        // Sondagem da fonte do login.
        var loginFont = Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_LOGINFONT");
        // The font override replaces the whole "login" zone with a new one holding only the
        // family. ThemeManager.Apply then runs right away so the new family is in effect.
        if (!string.IsNullOrEmpty(loginFont))
        {
            settings.ThemeType["login"] = new TypeZoneSetting { Family = loginFont };
            CyraVan.App.Theme.ThemeManager.Apply(settings);
        }

        // The scale is parsed with the invariant culture, so "1.25" means 1.25 on any machine
        // locale. It is applied after the font step, so the two overrides can combine on the same
        // zone.
        if (double.TryParse(
            Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_LOGINSCALE"),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var loginScale))
        {
            // When neither a font override nor saved settings created a "login" zone, an empty one
            // is added so Size has an object to land on.
            if (!settings.ThemeType.TryGetValue("login", out var zone))
            {
                settings.ThemeType["login"] = zone = new TypeZoneSetting();
            }
            zone.Size = loginScale;
        }

        // Sondagem da fonte da grelha da janela de linhas.
        var ladderFont = Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_LADDERFONT");
        if (!string.IsNullOrEmpty(ladderFont))
        {
            settings.Ladder.GridFont = ladderFont;
        }

        // Só a janela de linhas (dispensa o login).
        if (Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_ONLY") == "ladder")
        {
            // This tiny transparent window only serves as the main window and as owner of the
            // ladder and settings windows. The ladder opens only after the holder's Opened event
            // fires.
            var holder = new Window { Width = 10, Height = 10, ShowInTaskbar = false, Opacity = 0 };
            desktop.MainWindow = holder;
            holder.Opened += async (_, _) =>
            {
                LadderWindow.Open(holder, new DemoLadderSource(), "e", "m", "Arsenal v Liverpool", "Match Odds");
                await Task.Delay(2500);
                // VELVAVO_SNAPSHOT_HOLD counts seconds in this scenario, so "3" adds 3000 ms.
                // Zero, negative or unparsable values add nothing.
                if (int.TryParse(Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_HOLD"), out var hold) && hold > 0)
                {
                    await Task.Delay(hold * 1000);
                }
                // The ladder is read back through LadderWindow.Last after Open; when it is null,
                // both ladder captures are skipped.
                var ladder = LadderWindow.Last;
                if (ladder is not null)
                {
                    Save(ladder, Path.Combine(dir, "ladder.png"));
                    // The second capture, ladder-acoes.png, shows the window after
                    // ExerciseForSnapshotAsync. The 600 ms wait lets that result draw first.
                    await ladder.ExerciseForSnapshotAsync();
                    await Task.Delay(600);
                    Save(ladder, Path.Combine(dir, "ladder-acoes.png"));
                }
                // The settings window is looked up afterwards through SettingsWindow.Current and
                // only its Ladder tab is captured.
                CyraVan.App.Settings.SettingsWindow.ShowSingle(holder);
                await Task.Delay(1500);
                var settingsWindow = CyraVan.App.Settings.SettingsWindow.Current;
                if (settingsWindow is not null)
                {
                    settingsWindow.ShowTab("Ladder");
                    await Task.Delay(900);
                    Save(settingsWindow, Path.Combine(dir, "settings-ladder.png"));
                }
                Log.Info("SNAPSHOT", "ladder gravada em " + dir);
                desktop.Shutdown();
            };
            return true;
        }

        // Troca de tema com a janela principal ABERTA (com dados), e mede.
        if (Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_ONLY") == "theme")
        {
            // The theme-timing scenario uses a real MainWindow with its first path opened, so the
            // switches are measured on a populated visual tree.
            var main = new MainWindow();
            desktop.MainWindow = main;
            main.Opened += async (_, _) =>
            {
                await Task.Delay(1500);
                if (main.DataContext is NavigatorViewModel vm)
                {
                    await vm.OpenFirstPathForSnapshotAsync();
                }
                await Task.Delay(800);

                // The descendant list is taken once, before any switch. The log records the total
                // visual count and the Border elements with class "gamecard".
                var visuals = main.GetVisualDescendants().ToList();
                Log.Info("THEME-SWITCH", $"{visuals.Count} visuais; cartões realizados: {visuals.OfType<Border>().Count(b => b.Classes.Contains("gamecard"))}");
                foreach (var sv in visuals.OfType<ScrollViewer>())
                {
                    // Diagnóstico para snapshot: expõe layout interno para localizar falha de renderização/layout.
                    Log.Info("THEME-SWITCH", $"scroll {sv.Name}/{sv.TemplatedParent?.GetType().Name}: viewport {sv.Viewport}, extent {sv.Extent}, bounds {sv.Bounds}, visível {sv.IsEffectivelyVisible}");
                }
                var host = main.FindControl<ItemsControl>("CardsHost");
                if (host is not null)
                {
                    Log.Info("THEME-SWITCH", $"CardsHost painel {host.ItemsPanelRoot?.GetType().FullName} filhos {host.ItemsPanelRoot?.Children.Count}, ItemsPanel {host.ItemsPanel?.GetType().Name}");
                }
                foreach (var vsp in visuals.OfType<VirtualizingStackPanel>())
                {
                    Log.Info("THEME-SWITCH", $"VSP: {vsp.Children.Count} filhos, bounds {vsp.Bounds}");
                }

                // Six toggles is an even count, so DarkTheme ends on the value it started with.
                // For example, starting light gives dark, light, dark, light, dark, light.
                for (var i = 0; i < 6; i++)
                {
                    var sw = Stopwatch.StartNew();
                    settings.DarkTheme = !settings.DarkTheme;
                    // With VELVAVO_THEME_FULL=1 the full settings apply is timed instead of the
                    // theme alone.
                    if (Environment.GetEnvironmentVariable("VELVAVO_THEME_FULL") == "1")
                    {
                        App.ApplySettings();
                    }
                    else
                    {
                        App.ApplyTheme();
                    }
                    // "apply" covers only the synchronous ApplySettings or ApplyTheme call.
                    // Awaiting an empty action at Background priority lets work already queued at
                    // higher priority, such as layout and render, run first. The second reading
                    // therefore approximates the time until the switch is drawn.
                    var apply = sw.ElapsedMilliseconds;
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
                    Log.Info("THEME-SWITCH", $"{(settings.DarkTheme ? "escuro" : "claro")}: aplicar {apply} ms, até desenhado {sw.ElapsedMilliseconds} ms");
                    await Task.Delay(400);
                }
                desktop.Shutdown();
            };
            return true;
        }

        // Grelha de fontes x estilos, para escolher a família.
        if (Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_ONLY") == "cells")
        {
            // Teste micro: o rodapé de célula em fontes/pesos/tons, sobre os fundos da seleção.
            var rows = new StackPanel { Margin = new Thickness(10), Spacing = 4, Background = Brushes.White };
            // The grid has 4 families × 4 (weight, alpha) pairs = 16 rows. Each row has a label
            // and two sample cells, one per background/foreground pair.
            foreach (var f in new[] { "Cascadia Code", "Inter", "Roboto Mono", "Cairo" })
            {
                foreach (var (weight, alpha) in new[] { (400, 1.0), (300, 1.0), (400, 0.85), (400, 0.75) })
                {
                    var r = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 2 };
                    // The label names the combination; for example, Inter at weight 300 and alpha
                    // 1.0 reads "Inter 300 a1.00".
                    r.Children.Add(new TextBlock { Text = $"{f} {weight} a{alpha:0.00}", Width = 170, FontSize = 11, Foreground = Brushes.Gray });
                    foreach (var (bg, color) in new[] { ("#418080", "#FFFFFF"), ("#FFBBDD", "#000000") })
                    {
                        r.Children.Add(new Border
                        {
                            Background = Brush.Parse(bg), Width = 90, Height = 18,
                            Child = new TextBlock
                            {
                                Text = "1,3K 161 185", FontSize = 12, FontFamily = UiFonts.Get(f), FontWeight = (FontWeight)weight,
                                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(color), alpha),
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                            }
                        });
                    }
                    rows.Children.Add(r);
                }
            }
            // The width is fixed at 420 while SizeToContent.Height grows the window to fit all 16
            // rows.
            var cw = new Window { Width = 420, SizeToContent = SizeToContent.Height, Content = rows };
            desktop.MainWindow = cw;
            cw.Opened += async (_, _) =>
            {
                await Task.Delay(1200);
                Save(cw, Path.Combine(dir, "cells.png"));
                desktop.Shutdown();
            };
            return true;
        }

        // Sondagem: grelha de hinting x renderização x fonte (procurar letras moles).
        if (Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_ONLY") == "hinting")
        {
            // The rows cover 2 rendering modes × 3 hinting modes × 1 baseline alignment = 6 rows.
            // Each row has a label and the same sample text in 4 families.
            var rows = new StackPanel { Margin = new Thickness(10), Spacing = 2, Background = Brushes.Black };
            foreach (Avalonia.Media.TextRenderingMode rm in new[] { Avalonia.Media.TextRenderingMode.Antialias, Avalonia.Media.TextRenderingMode.SubpixelAntialias })
            {
                foreach (Avalonia.Media.TextHintingMode hm in new[] { Avalonia.Media.TextHintingMode.Unspecified, Avalonia.Media.TextHintingMode.None, Avalonia.Media.TextHintingMode.Strong })
                {
                    foreach (Avalonia.Media.BaselinePixelAlignment pa in new Avalonia.Media.BaselinePixelAlignment[] { Avalonia.Media.BaselinePixelAlignment.Unspecified })
                    {
                        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 14 };
                        // The TextOptions values are attached to the row, so its TextBlock
                        // children render with them.
                        Avalonia.Media.TextOptions.SetTextHintingMode(row, hm);
                        Avalonia.Media.TextOptions.SetBaselinePixelAlignment(row, pa);
                        Avalonia.Media.TextOptions.SetTextRenderingMode(row, rm);
                        row.Children.Add(new TextBlock { Text = $"{rm}/{hm}", Width = 190, FontSize = 11, Foreground = Brushes.Gray });
                        foreach (var f in new[] { "Exo 2", "Cairo", "Inter", "Segoe UI" })
                        {
                            row.Children.Add(new TextBlock
                            {
                                Text = "Premier League 2.04 €1.250",
                                FontFamily = CyraVan.App.Theme.UiFonts.Get(f),
                                FontSize = 12,
                                Foreground = Brushes.White
                            });
                        }
                        rows.Children.Add(row);
                    }
                }
            }
            var w = new Window { Width = 1000, SizeToContent = SizeToContent.Height, Content = rows, Background = Brushes.Black };
            desktop.MainWindow = w;
            w.Opened += async (_, _) =>
            {
                await Task.Delay(1200);
                Save(w, Path.Combine(dir, "hinting.png"));
                // Here the HOLD value is passed to Task.Delay as milliseconds, not seconds, and
                // becomes 0 when it cannot be parsed.
                await Task.Delay(int.TryParse(Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_HOLD"), out var held) ? held : 0);
                desktop.Shutdown();
            };
            return true;
        }

        // Amostra das letras em cada família.
        if (Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_ONLY") == "fonts")
        {
            // FontSpecimen builds the whole window before it opens; the handler only waits, saves
            // fonts.png and shuts down.
            var specimen = FontSpecimen();
            desktop.MainWindow = specimen;
            specimen.Opened += async (_, _) =>
            {
                await Task.Delay(1500);
                Save(specimen, Path.Combine(dir, "fonts.png"));
                Log.Info("SNAPSHOT", "amostra das letras gravada em " + dir);
                desktop.Shutdown();
            };
            return true;
        }

        // The default scenario starts from the login window. Its handler wraps every step in
        // try/finally, so the app shuts down after a failure and after the early login-only
        // return.
        var login = new LoginWindow(settings);
        desktop.MainWindow = login;
        login.Opened += async (_, _) =>
        {
            try
            {
                await Task.Delay(1200);
                Save(login, Path.Combine(dir, "login.png"));

                // The return still runs the finally block, so ONLY=login yields just login.png and
                // then exits.
                if (Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_ONLY") == "login")
                {
                    return;
                }

                var main = new MainWindow();
                // MainWindow is reassigned to the new main window before it is shown, and it
                // becomes the owner of the later ladder and settings windows.
                desktop.MainWindow = main;
                main.Show();
                await Task.Delay(800);
                if (main.DataContext is NavigatorViewModel vm)
                {
                    await vm.OpenFirstPathForSnapshotAsync();
                    await Task.Delay(800);
                    Save(main, Path.Combine(dir, "main.png"));

                    // The first path is opened again after switching to grid view, so grid.png
                    // shows loaded content rather than an empty view.
                    vm.IsGridView = true;
                    await Task.Delay(600);
                    await vm.OpenFirstPathForSnapshotAsync();
                    await Task.Delay(800);
                    Save(main, Path.Combine(dir, "grid.png"));

                    CyraVan.App.Ladder.LadderWindow.Open(
                        main,
                        new CyraVan.App.Ladder.DemoLadderSource(),
                        "e", "m", "Arsenal v Liverpool", "Match Odds");
                    await Task.Delay(2500);
                    var ladder = CyraVan.App.Ladder.LadderWindow.Last;
                    if (ladder is not null)
                    {
                        Save(ladder, Path.Combine(dir, "ladder.png"));
                        // Unlike the ladder-only scenario, the ladder is closed after one capture
                        // so it does not cover the settings captures.
                        ladder.Close();
                    }

                    // As abas das definições, para validar o visual.
                    CyraVan.App.Settings.SettingsWindow.ShowSingle(main);
                    await Task.Delay(700);
                    var settingsWindow = CyraVan.App.Settings.SettingsWindow.Current;
                    if (settingsWindow is not null)
                    {
                        // Each of the eight tabs is selected and saved under its lowercased name;
                        // for example, "Shortcuts" becomes settings-shortcuts.png.
                        foreach (var tab in new[] { "Ladder", "Staking", "Shortcuts", "Sounds", "Profiles", "Visual", "Navigator", "General" })
                        {
                            settingsWindow.ShowTab(tab);
                            await Task.Delay(450);
                            Save(settingsWindow, Path.Combine(dir, "settings-" + tab.ToLowerInvariant() + ".png"));
                        }

                        CyraVan.App.Settings.ThemeStudioWindow.ShowSingle(settingsWindow);
                        await Task.Delay(700);
                        var studio = CyraVan.App.Settings.ThemeStudioWindow.Current;
                        if (studio is not null)
                        {
                            Save(studio, Path.Combine(dir, "theme-studio.png"));
                            var scroll = studio.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
                            if (scroll is not null)
                            {
                                // The offset scrolls near the bottom while keeping 120 DIP of
                                // room, clamped at 0. For example, an extent of 2000 and a
                                // viewport of 600 give an offset of 1280.
                                scroll.Offset = new Vector(0, Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height - 120));
                                await Task.Delay(400);
                                Save(studio, Path.Combine(dir, "theme-studio-letra.png"));
                            }
                        }
                    }
                }

                Log.Info("SNAPSHOT", "gravado em " + dir);
            }
            catch (Exception ex)
            {
                // Failures are logged with the full exception text, and the finally block below
                // still shuts the app down.
                Log.Info("SNAPSHOT", $"falhou: {ex}");
            }
            finally
            {
                desktop.Shutdown();
            }
        };
        return true;
    }

    /// Um retrato do tipo: cada família instalada em linha com pesos variados.
    /// Serve para escolher a fonte dos ecrãs de leitura.
    static Window FontSpecimen()
    {
        // The specimen has one row per entry in UiFonts.Families. Each row holds the family name
        // and five samples built from the weight offsets −2 to 2, which go through UiFonts.Weight
        // with base 400 and UiFonts.WeightText.
        var panel = new StackPanel { Margin = new Thickness(12), Spacing = 2 };
        foreach (var family in UiFonts.Families)
        {
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 14 };
            row.Children.Add(new TextBlock { Text = family, Width = 190, FontSize = 12, Foreground = Brushes.Gray });
            foreach (var weight in new[] { -2, -1, 0, 1, 2 })
            {
                row.Children.Add(new TextBlock
                {
                    Text = $"{UiFonts.WeightText(weight)} Back 2.04 €1.250",
                    FontFamily = UiFonts.Get(family), FontWeight = UiFonts.Weight(400, weight), FontSize = 15,
                    Foreground = Brushes.White
                });
            }
            panel.Children.Add(row);
        }
        // Only the height follows content; the width stays at 1180 whatever the number of
        // families.
        return new Window { Width = 1180, SizeToContent = SizeToContent.Height, Background = Brushes.Black, Content = panel, Title = "fonts" };
    }

    /// <summary>
    /// Save renders the window's visual tree into an off-screen bitmap and writes it to path,
    /// overwriting any file already there.
    /// </summary>
    static void Save(Window w, string path)
    {
        // The window's own scaling is used unless VELVAVO_SNAPSHOT_SCALE holds a positive number.
        var scale = w.RenderScaling;
        if (double.TryParse(Environment.GetEnvironmentVariable("VELVAVO_SNAPSHOT_SCALE"), NumberStyles.Number, CultureInfo.InvariantCulture, out var requested) && requested > 0)
        {
            scale = requested;
        }

        using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(
            new Avalonia.PixelSize(Math.Max(1, (int)(w.Bounds.Width * scale)), Math.Max(1, (int)(w.Bounds.Height * scale))),
            new Vector(96 * scale, 96 * scale));
        bmp.Render(w);
        bmp.Save(path);
    }
}
