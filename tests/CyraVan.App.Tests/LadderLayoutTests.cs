/*
 * Exercises ladder windows in a headless Avalonia app. Every test starts from
 * TestApp.FreshSettings, and most open a demo ladder through OpenDemo. The windows load books,
 * layouts and menus asynchronously, so the tests poll with TestApp.Until before asserting. The
 * checks then compare what a window shows against the settings it read from or wrote back. They
 * cover a LadderSlot restored on open and saved on close, and the profile picked from a slot name,
 * the auto-profile rules or the settings themselves. They also cover the graph history built from
 * runner books, the settings preview, and workspaces saved, restored and deleted through the main
 * window's tables menu.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using CyraVan.App.Infrastructure;
using CyraVan.App.Ladder;
using CyraVan.App.Main;
using CyraVan.App.Provider.Mm;
using Xunit;

namespace CyraVan.App.Tests;

/// Ladder windows: slots, tables, the profile a window picks, and the graph's record.
public class LadderLayoutTests
{
    /// <summary>
    /// The static Open leaves the new window in LadderWindow.Last, which is read right after the
    /// call. The wait on Book hands every caller a window whose demo book has arrived, which the
    /// pane and history checks rely on.
    /// </summary>
    static async Task<LadderWindow> OpenDemo(Window owner, string market = "Match Odds", string? sportKey = null)
    {
        LadderWindow.Open(owner, new DemoLadderSource(), "e", "m", "Arsenal v Liverpool", market, sportKey: sportKey);
        var w = LadderWindow.Last!;
        await TestApp.Until(() => w.Book != null);
        return w;
    }

    static Window Owner()
    {
        LadderWindow.CloseAll();
        var owner = new Window();
        owner.Show();
        return owner;
    }

    [AvaloniaFact]
    public async Task A_window_opens_as_its_slot_says_and_writes_the_slot_back_on_close()
    {
        var s = TestApp.FreshSettings();
        var scalp = new Profile { Name = "Scalp" };
        s.Profiles.Add(scalp);
        var layout = new LadderSlot
        {
            Bounds = [40, 50, 700, 600], TopMost = true, Compact = true, GraphOn = true, TimelineOn = false, Profile = "Scalp",
            // Graph spans in minutes: 4h, 15m and all.
            Columns = [new() { Stake = "7", StakeType = 1, Bets = false, GraphSpan = 240 },
                       new() { Stake = "2.5", StakeType = 2, Bets = true, GraphSpan = 15 },
                       new() { Stake = "1", StakeType = 0, Bets = true, GraphSpan = 0 }],
        };
        var owner = Owner();
        // The slot is in the settings before the window opens, so the window takes it as slot 0
        // and reads its bounds, flags, profile and columns.
        s.LadderSlots.Add(layout);
        var w = await OpenDemo(owner);
        Assert.Equal(0, w.Slot);
        Assert.Same(scalp.Ladder, w.CurrentLook);
        Assert.True(w.Compact && w.GraphOn && !w.TimelineOn && w.Topmost);
        // The third Bounds entry, 700, is the width, and it is polled for rather than read at
        // once.
        await TestApp.Until(() => w.Bounds.Width == 700);
        w.Close();
        // Serializing both slots compares every field at once, showing that closing wrote back an
        // equal slot. The NotSame check shows the list now holds a new object, not the one added
        // above.
        Assert.Equal(JsonSerializer.Serialize(layout), JsonSerializer.Serialize(s.LadderSlots[0]));
        Assert.NotSame(layout, s.LadderSlots[0]);
    }

    [AvaloniaFact]
    public async Task The_profile_is_the_slots_else_the_first_rule_for_the_sport_and_kind_else_the_main_one()
    {
        var s = TestApp.FreshSettings();
        Profile Add(string name) { var p = new Profile { Name = name }; s.Profiles.Add(p); return p; }
        var slotted = Add("Slot");
        var goals = Add("Goals");
        var scores = Add("Scores");
        s.AutoProfiles.AddRange([
            new AutoProfileRule { Sport = "tennis", Profile = "Slot" },
            new AutoProfileRule { Sport = "football", Kind = "OverUnder", Profile = "Goals" },
            new AutoProfileRule { Sport = "football", Profile = "Gone" },
            new AutoProfileRule { Kind = "CorrectScore", Profile = "Scores" },
        ]);
        // The slot's profile name wins over the football OverUnder rule, and "slot" finds the
        // profile named Slot despite the lower case.
        Assert.Same(slotted, LadderWindow.ProfileFor(s, "slot", "SportSoccer", "OverUnder"));
        // A slot name with no profile falls through to the rules; the CorrectScore rule names no
        // sport, so it matches basketball too.
        Assert.Same(scores, LadderWindow.ProfileFor(s, "missing", "SportBasketball", AutoProfileRule.KindOf("Correct Score")));
        // "football" is the exchange's "soccer"; a rule naming a missing profile is passed over.
        Assert.Same(s, LadderWindow.ProfileFor(s, null, "SportSoccer", AutoProfileRule.KindOf("Match Odds")));
        Assert.Equal(["OverUnder", "Outcomes", "Handicap", "Other"],
            new[] { "Total Points", "Moneyline", "Asian Handicap", "Set Betting" }.Select(AutoProfileRule.KindOf));

        // Opened from the catalog with its sport, the window takes the rule's profile; settings
        // restored by Cancel hold new profile objects, and the window follows them by name.
        var w = await OpenDemo(Owner(), "Over/Under 2.5 Goals", "SportSoccer");
        Assert.Same(goals.Ladder, w.CurrentLook);
        // Cloning and copying back gives the settings new profile objects, and ApplySettings makes
        // the window look its profile up again. Profiles[1] is now the copy of Goals, the second
        // profile added.
        s.CopyFrom(s.Clone());
        App.ApplySettings();
        Assert.Same(s.Profiles[1].Ladder, w.CurrentLook);
        Assert.NotSame(goals.Ladder, w.CurrentLook);
        LadderWindow.CloseAll();
    }

    [AvaloniaFact]
    public async Task The_graph_records_the_books_trades_and_a_span_pill_picks_its_range()
    {
        TestApp.FreshSettings();
        var w = await OpenDemo(Owner());
        w.ApplyLayout(new LadderSlot { GraphOn = true });
        var strip = w.GetVisualDescendants().OfType<GraphStrip>().First();
        var pane = strip.Pane!;
        // The demo trades at the fair price every second: the graph and the volume column fill.
        await TestApp.Until(() => pane.History.Count >= 2);
        Assert.Equal(2.04m, pane.History[^1].Odds);
        Assert.True(pane.History[^1].TradedVol > 0 && pane.Traded[2.04m] > 0);

        // "All" is the pill at the top right; the slot keeps it as 0 minutes, and 0 reads back as all.
        w.MouseDown(strip.TranslatePoint(new Point(strip.Bounds.Width - 12, 12), w)!.Value, MouseButton.Left);
        Assert.Equal(3, pane.GraphSpan);
        w.SaveLayout();
        Assert.Equal(0, TestApp.Settings().LadderSlots[0].Columns![0].GraphSpan);
        // SpanOf maps stored minutes to a pill index, and 1 minute gives index 0.
        Assert.Equal((3, 0), (GraphStrip.SpanOf(0), GraphStrip.SpanOf(1)));

        // The first read only fixes the volume; a point comes with a new price or with new volume.
        var p = new LadderWindow.RunnerPane(w, "r", "R");
        var t = DateTime.UtcNow;
        p.Record(new RunnerBook { Ltp = 2m, Volume = 100 }, t);
        p.Record(new RunnerBook { Ltp = 2m, Volume = 100 }, t.AddSeconds(1));
        p.Record(new RunnerBook { Ltp = 2.02m, Volume = 100 }, t.AddSeconds(2));
        p.Record(new RunnerBook { Ltp = 2.02m, Volume = 130 }, t.AddSeconds(3));
        Assert.Equal([(2m, 0m), (2.02m, 0m), (2.02m, 30m)], p.History.Select(h => (h.Odds, h.TradedVol)));
        Assert.Equal(30m, p.Traded[2.02m]);
        LadderWindow.CloseAll();
    }

    [AvaloniaFact]
    public async Task The_settings_preview_follows_the_edited_profile_and_lets_go_when_it_leaves()
    {
        var s = TestApp.FreshSettings();
        var edited = new Profile { Name = "Edited" };
        var preview = new LadderPreview { Settings = s, Profile = edited };
        var host = new Window { Content = preview };
        host.Show();
        // The wait is for a runner head whose pane already has a runner, since the preview fills
        // its panes asynchronously.
        await TestApp.Until(() => preview.GetVisualDescendants().OfType<RunnerHead>().Any(h => h.Pane?.Runner != null));
        var pane = preview.GetVisualDescendants().OfType<RunnerHead>().First().Pane!;
        // What the Staking tab edits reaches the preview with the change notice.
        edited.LadderStake = 9;
        edited.Ladder.StakeType = StakeType.L;
        // The check right after RaiseChanged shows the stake and type reached the pane without any
        // wait.
        LadderStyle.RaiseChanged();
        Assert.Equal((9m, StakeType.L), (pane.Stake, pane.Type));
        // Taking the preview out of its host empties its Child.
        host.Content = null;
        Assert.Null(preview.Child);
        host.Close();
    }

    /// Answers the dialog the owner opened last with its first button (OK, or yes), typing the text first.
    static async Task Answer(Window owner, int before, string? text = null)
    {
        // The before count must be taken ahead of the action that opens the dialog, so the wait
        // ends on the new dialog and not on one already owned.
        await TestApp.Until(() => owner.OwnedWindows.Count > before);
        var dialog = owner.OwnedWindows[^1];
        if (text != null) dialog.GetLogicalDescendants().OfType<TextBox>().First().Text = text;
        dialog.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [AvaloniaFact]
    public async Task A_table_saved_from_the_main_window_puts_the_ladder_back_as_it_was()
    {
        var s = TestApp.FreshSettings();
        LadderWindow.CloseAll();
        var main = new MainWindow();
        main.Show();
        // The tables menu is built on each click; its items are caught as they load.
        ContextMenu? menu = null;
        // Each MenuItem that loads reports its parent, and an item whose parent is not a
        // ContextMenu leaves menu as it was. Disposing the handler at the end of the test removes
        // it.
        using var caught = Control.LoadedEvent.AddClassHandler<MenuItem>((item, _) => menu = item.Parent as ContextMenu ?? menu);
        async Task<ContextMenu> Tables()
        {
            // Cleared first so the wait below ends only on the menu built for this click.
            menu = null;
            main.FindControl<Button>("TablesButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await TestApp.Until(() => menu != null);
            return menu!;
        }
        static void Click(object? item) => ((MenuItem)item!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        var w = await OpenDemo(main);
        // Compact is switched on so the saved table carries a value the test can later undo and
        // see restored.
        w.ToggleCompact();
        int owned = main.OwnedWindows.Count;
        // The first item saves a table through a name dialog, which Answer types into and
        // confirms.
        Click((await Tables()).Items[0]);
        await Answer(main, owned, "Scalping");
        await TestApp.Until(() => s.Workspaces.Count == 1);
        Assert.Equal("Scalping", s.Workspaces[0].Name);
        Assert.True(s.Workspaces[0].Slots[0].Compact);

        w.ToggleCompact();
        Assert.False(w.Compact);
        // Here Items[2] is the entry for the saved table; choosing it reapplies its slot, so
        // Compact comes back on.
        Click((await Tables()).Items[2]);
        Assert.True(w.Compact);

        // The last item is a submenu whose first entry deletes the table after a confirmation. The
        // owned count is taken afresh so Answer waits for that dialog.
        var delete = (MenuItem)(await Tables()).Items[^1]!;
        owned = main.OwnedWindows.Count;
        Click(delete.Items[0]);
        await Answer(main, owned);
        await TestApp.Until(() => s.Workspaces.Count == 0);
        Assert.Empty(s.Workspaces);
        LadderWindow.CloseAll();
        main.Close();
    }
}
