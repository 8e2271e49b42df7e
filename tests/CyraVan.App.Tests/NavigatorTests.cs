/*
 * Drives the NavigatorViewModel of a MainWindow built without a session, taken from its
 * DataContext, through day chips, the live and favourite filters, search, sort, tabs and grid
 * cards. Results are read back from the flat Rows list as country, league, event and market rows,
 * or from the grid's CardRows. One test renders TreeGuides into a bitmap to check that drawing
 * survives reattachment. The last test closes the window and builds a second one to check that the
 * filter, day and tab come back.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CyraVan.App.Main;
using Xunit;

namespace CyraVan.App.Tests;

/// The navigator over the demo catalogue, through the real main window.
public class NavigatorTests
{
    static NavigatorViewModel Open() => Open(out _);

    static NavigatorViewModel Open(out MainWindow main)
    {
        // Settings are reset before the window is built, so it starts from default filters, sort
        // and tab rather than state left by an earlier test.
        TestApp.FreshSettings();
        main = new MainWindow();
        main.Show();
        return (NavigatorViewModel)main.DataContext!;
    }

    /// <summary>
    /// Only event rows are kept. Country, league and market rows in the same list are skipped, and
    /// the events stay in the tree's order.
    /// </summary>
    static IEnumerable<string> Events(NavigatorViewModel nav) => nav.Rows.OfType<EventRow>().Select(r => r.Info.Name);

    /// The games the grid view shows, one card each.
    static IEnumerable<string> Cards(NavigatorViewModel nav) => nav.CardRows.SelectMany(r => r.Cards).Select(c => c.Info.Name);

    [AvaloniaFact]
    public void Day_chip_keeps_the_countries_with_games_that_day()
    {
        var nav = Open();
        nav.SelectDayCommand.Execute("Tomorrow");
        Assert.Equal(new[] { "England", "Serbia", "Spain" }, nav.Rows.OfType<CountryRow>().Select(r => r.Title));
        Assert.True(nav.DayChips.Single(c => c.Key == "Tomorrow").IsSelected);
    }

    [AvaloniaFact]
    public void Live_filter_and_search_narrow_the_events()
    {
        var nav = Open();
        nav.FilterLiveOnly = true;
        // Both sides are sorted, so this checks which games are listed, not their order.
        Assert.Equal(new[] { "Sporting CP v FC Porto", "Crvena Zvezda v Partizan" }.Order(), Events(nav).Order());
        nav.SearchText = "porto";
        Assert.Equal(new[] { "Sporting CP v FC Porto" }, Events(nav));
        // The live filter is switched off first, so the empty result comes from the search alone.
        nav.FilterLiveOnly = false;
        nav.SearchText = "no such thing";
        Assert.True(nav.IsEmpty);
    }

    [AvaloniaFact]
    public void Favourite_league_filter_and_volume_sort()
    {
        var nav = Open();
        nav.SetSort("volume");
        nav.FilterFavorites = true;
        // Nothing is starred in fresh settings, so the favourites filter starts out empty.
        Assert.True(nav.IsEmpty);
        nav.FilterFavorites = false;
        // Portugal is expanded so its league row is in Rows before it is starred.
        nav.Rows.OfType<CountryRow>().Single(r => r.Title == "Portugal").Activate.Execute(null);
        nav.Rows.OfType<LeagueRow>().Single(r => r.Title == "Liga Portugal").IsFavorite = true;
        nav.FilterFavorites = true;
        // Both Liga Portugal games, the busier one first (by start time Sporting would lead).
        Assert.Equal(new[] { "SL Benfica v SC Braga", "Sporting CP v FC Porto" }, Events(nav));
    }

    [AvaloniaFact]
    public void Market_star_is_saved_and_shown_in_tree_and_cards()
    {
        var nav = Open();
        nav.SearchText = "Arsenal";
        // Activating the only matching event expands it and adds its market rows.
        nav.Rows.OfType<EventRow>().Single().Activate.Execute(null);
        nav.Rows.OfType<MarketRow>().First(m => m.Market.Name == "Half Time").IsFavorite = true;
        // Reading the settings here shows the star was written at once, not only when the window
        // closes.
        var settings = TestApp.Settings();
        Assert.Contains("Half Time", settings.FavoriteMarketNames);
        nav.IsGridView = true;
        var card = nav.CardRows.SelectMany(r => r.Cards).Single();
        // Toggle opens the card's market list, which must show the star set in the tree.
        card.Toggle.Execute(null);
        Assert.True(card.Markets.Single(m => m.Name == "Half Time").IsFavorite);
    }

    [AvaloniaFact]
    public void Tabs_list_the_starred_games_the_starred_leagues_and_the_live_games()
    {
        var nav = Open(out var main);
        nav.SelectTabCommand.Execute("Games");
        Assert.True(nav.IsEmpty);
        Assert.Equal(Text.Loc.I.NoGames, nav.EmptyText);
        nav.SelectTabCommand.Execute("Markets");
        nav.SearchText = "Arsenal";
        // Pending UI jobs are run so the tree's visual rows exist before the test searches them
        // for the star toggle.
        Dispatcher.UIThread.RunJobs();
        // The star on the game's row in the tree, as a click sets it.
        main.GetVisualDescendants().OfType<ToggleButton>().Single(t => t.DataContext is EventRow).IsChecked = true;
        // Clearing the search lets the grid show every game, so a pt1 card can be found.
        nav.SearchText = "";
        nav.IsGridView = true;
        // Starring a card stars its league: the Games tab then lists only Arsenal, and the Leagues
        // tab lists both pt1 games.
        nav.CardRows.SelectMany(r => r.Cards).First(c => c.Info.CompetitionId == "pt1").IsFavorite = true;
        nav.SelectTabCommand.Execute("Games");
        Assert.Equal(new[] { "Arsenal v Liverpool" }, Cards(nav));
        nav.SelectTabCommand.Execute("Leagues");
        Assert.Equal(new[] { "SL Benfica v SC Braga", "Sporting CP v FC Porto" }, Cards(nav).Order());
        nav.SelectTabCommand.Execute("Live");
        Assert.Equal(new[] { "Sporting CP v FC Porto", "Crvena Zvezda v Partizan" }.Order(), Cards(nav).Order());
    }

    [AvaloniaFact]
    public void Tree_guides_still_draw_their_row_after_leaving_and_rejoining_the_window()
    {
        var row = Open().Rows.OfType<CountryRow>().First();
        // The brush and size are fixed, so any non-zero pixel can only come from the guides' own
        // drawing.
        var guides = new TreeGuides { DataContext = row, FolderBrush = Brushes.White, Width = 40, Height = 30 };
        var host = new Window { Content = guides };
        host.Show();
        // Taken out and put back with the same row: no DataContext change comes.
        host.Content = null;
        // The case under test is re-adding the same instance while its DataContext stays the same.
        host.Content = guides;
        // Layout is forced so the guides are arranged at 40 × 30 before rendering.
        host.UpdateLayout();
        using var bitmap = new RenderTargetBitmap(new PixelSize(40, 30));
        bitmap.Render(guides);
        var pixels = new byte[40 * 30 * 4];
        // CopyPixels takes a raw address, so the array is pinned. The buffer is 40 × 30 pixels at
        // 4 bytes each, which is 4800 bytes, with a stride of 40 × 4 = 160.
        var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        bitmap.CopyPixels(new PixelRect(0, 0, 40, 30), pinned.AddrOfPinnedObject(), pixels.Length, 40 * 4);
        pinned.Free();
        // The country's folder marker is drawn.
        Assert.Contains(pixels, b => b != 0);
        host.Close();
    }

    [AvaloniaFact]
    public void State_saved_on_close_is_restored_on_the_next_start()
    {
        var nav = Open(out var main);
        nav.FilterLiveOnly = true;
        nav.SelectDayCommand.Execute("Today");
        nav.SelectTabCommand.Execute("Leagues");
        // Closing the window is what saves the navigator state.
        main.Close();
        // The second window is never shown and settings are not reset again, so its view model can
        // only get these values from the state saved when the first window closed.
        var again = (NavigatorViewModel)new MainWindow().DataContext!;
        Assert.True(again.FilterLiveOnly);
        Assert.True(again.DayChips.Single(c => c.Key == "Today").IsSelected);
        Assert.True(again.IsTabLeagues);
    }
}
