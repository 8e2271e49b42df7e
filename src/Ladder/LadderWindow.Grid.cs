using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CyraVan.App.Provider.Mm;
using CyraVan.App.Text;

namespace CyraVan.App.Ladder;

// As peças de cada runner: o estado do painel, o ponto do histórico e a grelha de preços pintada.
public sealed partial class LadderWindow
{
    /// <summary>One recorded trade print: when, at what odds, and how much traded since the last one.</summary>
    internal readonly record struct PricePoint(DateTime T, decimal Odds, decimal TradedVol);

    /// <summary>The window's body; the painted parts find their window through it, also when
    /// the settings preview has taken it.</summary>
    public sealed class LadderBody : Decorator
    {
        internal LadderBody(LadderWindow window) => Window = window;
        public LadderWindow? Window { get; }
    }

    /// <summary>One runner's column: its stake box, its book, my offers on it and its P/L.</summary>
    internal sealed class RunnerPane
    {
        private readonly LadderWindow _window;
        private readonly List<PricePoint> _history = new();
        private decimal? _volume;

        internal RunnerPane(LadderWindow window, string id, string name)
        {
            _window = window;
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; set; }
        public RunnerBook? Runner { get; set; }
        /// <summary>The shown columns at their widths.</summary>
        public double Width
        {
            get
            {
                var look = _window.CurrentLook;
                return look.Visible.Sum(c => look.Width(c));
            }
        }
        public IEnumerable<MmOffer> Mine { get; set; } = Array.Empty<MmOffer>();
        /// <summary>Index into the graph's spans (15m, 1h, 4h, all).</summary>
        public int GraphSpan { get; set; } = 1;
        public IReadOnlyList<PricePoint> History => _history;
        /// <summary>Volume traded at each price since the window opened: what the book's runner
        /// volume grew by, put at its last traded price.</summary>
        public Dictionary<decimal, decimal> Traded { get; } = new();
        public StakeType Type { get; set; }
        /// <summary>The amount in the stake box, in the display currency; the type says what it means.</summary>
        public decimal Stake { get; set; }
        public string StakeText { get; set; } = "";
        public bool Editing { get; set; }
        public bool BetsOn { get; set; } = true;
        public decimal MarketIfWin { get; set; }
        public decimal? WhatIf { get; set; }
        public decimal IfLose { get; set; }
        /// <summary>This runner's own matched book: if it wins, if it loses.</summary>
        public decimal OwnWin { get; set; }
        public decimal OwnLose { get; set; }
        /// <summary>Tick index of the top row, and whether the grid has been centred yet.</summary>
        public int Top { get; set; }
        public bool Centred { get; set; }
        public PriceGrid? Grid { get; set; }

        public void SetStake(decimal v)
        {
            Stake = v;
            StakeText = v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal void Record(RunnerBook rb, DateTime now)
        {
            // A primeira leitura só fixa o volume: o que já estava negociado não tem preço.
            var traded = _volume is { } before ? Math.Max(0, rb.Volume - before) : 0m;
            _volume = rb.Volume;
            if (rb.Ltp is not { } odds) return;
            if (traded > 0) Traded[odds] = Traded.GetValueOrDefault(odds) + traded;
            if (_history.Count == 0 || _history[^1].Odds != odds || traded > 0)
                _history.Add(new PricePoint(now, odds, traded));
            if (_history.Count > 5000) _history.RemoveRange(0, _history.Count - 5000);
        }
    }

    /// <summary>
    /// The price grid: a header row, then one row per tick from 1.01 to 1000, the highest at the
    /// top, scrolled by the wheel and centred on the best prices.
    /// </summary>
    internal sealed class PriceGrid : PaintedPart
    {
        private readonly RunnerPane _pane;
        private string? _armed;
        private bool _scrolling;
        /// <summary>A brush stroke under way: its side and the ticks passed, in order.</summary>
        private (string Kind, List<int> Cells)? _stroke;
        /// <summary>A header drag while the columns are being edited: an edge (width) or a column (order).</summary>
        private (string Kind, int Index, double From, double At)? _columnDrag;
        public event Action<string>? Released;

        internal PriceGrid(RunnerPane pane) => _pane = pane;
        internal RunnerPane Pane => _pane;

        protected override Size MeasureOverride(Size availableSize) => new(_pane.Width, 0);

        private static double HeaderH(LadderStyle s) => Math.Round(s.HeaderFontSize + 10);
        private static double RowH(LadderStyle s) => Math.Max(8, s.RowHeight);
        private int Rows(LadderStyle s) => Math.Max(1, (int)Math.Ceiling((Bounds.Height - HeaderH(s)) / RowH(s)));

        /// <summary>The back or lay cell under the pointer, with its tick index.</summary>
        internal (bool Back, int Index)? HoveredCell =>
            Hover is { } h && CellOf(h) is { Kind: "b" or "l" } cell ? (cell.Kind == "b", cell.Index) : null;

        internal void HoverCell(string id)
        {
            Hover = id;
            InvalidateVisual();
        }

        /// <summary>Places on release: the cell pressed, which the release must land on.</summary>
        internal void Arm(string id) => _armed = id;

        private void SetTop(int top, LadderStyle s) =>
            _pane.Top = Math.Clamp(top, Math.Min(Rows(s) - 1, Ticks.All.Length - 1), Ticks.All.Length - 1);

        /// <summary>Puts the middle of the spread (or the last traded price) on the middle row.</summary>
        internal void Centre()
        {
            Recentre();
            InvalidateVisual();
        }

        private void Recentre()
        {
            if (_pane.Runner is not { } r || Owner is not { } w) return;
            int? mid = r.BestBack is { } b && r.BestLay is { } l ? (Ticks.IndexOf(b) + Ticks.IndexOf(l) + 1) / 2
                : (r.Ltp ?? r.BestBack ?? r.BestLay) is { } one ? Ticks.IndexOf(one) : null;
            if (mid is { } m) SetTop(m + Rows(w.CurrentLook) / 2, w.CurrentLook);
            _pane.Centred = true;
        }

        internal void BeginStroke(string kind, int idx) => _stroke = (kind, new List<int> { idx });

        internal void BeginColumnDrag(string kind, int index, double x) => _columnDrag = (kind, index, x, x);

        /// <summary>A press on the scrollbar, and the drag that follows it: the high odds at the top of the track.</summary>
        internal void ScrollTo(double y)
        {
            if (Owner is not { } w) return;
            _scrolling = true;
            var s = w.CurrentLook;
            double f = Math.Clamp((y - HeaderH(s)) / Math.Max(1, Bounds.Height - HeaderH(s)), 0, 1);
            SetTop((int)Math.Round((Ticks.All.Length - 1) * (1 - f)) + Rows(s) / 2, s);
            InvalidateVisual();
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (Owner is not { } w) return;
            SetTop(_pane.Top + Math.Sign(e.Delta.Y) * Math.Max(1, w.CurrentLook.ScrollRows), w.CurrentLook);
            e.Handled = true;
            InvalidateVisual();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var pos = e.GetPosition(this);
            if (_scrolling) ScrollTo(pos.Y);
            else if (_columnDrag is { } d)
            {
                _columnDrag = d with { At = pos.X };
                InvalidateVisual();
            }
            else if (_stroke is { } st && HoveredCell is { } cell && (cell.Back ? "b" : "l") == st.Kind) Stroke(st.Cells, cell.Index);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            var armed = _armed;
            _armed = null;
            _scrolling = false;
            var pos = e.GetPosition(this);
            if (_stroke is { } st) Owner?.OnStroke(_pane, st.Kind == "b", st.Cells);
            if (_columnDrag is { } d && Owner is { } w) DropColumn(w.CurrentLook, d.Kind, d.Index, d.At - d.From, pos.X);
            _stroke = null;
            _columnDrag = null;
            // Só conta se o botão for largado na mesma célula em que foi premido.
            if (armed != null && Hits.FindLast(h => h.Rect.Contains(pos)).Id == armed) Released?.Invoke(armed);
        }

        /// <summary>
        /// Ends a header drag: an edge gives its column the width dragged to (24 at least); a
        /// column takes the place of the column it was dropped on (past the last one, the end).
        /// Every ladder on the style follows.
        /// </summary>
        private static void DropColumn(LadderStyle s, string kind, int index, double dx, double x)
        {
            var shown = s.Visible;
            if (index >= shown.Count) return;
            var col = shown[index];
            if (kind == "edge") s.Widths[col] = Math.Max(24, Math.Round(s.BaseWidth(col) + dx));
            else
            {
                double right = 0;
                int at = shown.Count;
                for (int i = 0; i < shown.Count; i++)
                    if (x < (right += s.Width(shown[i]))) { at = i; break; }
                // Move põe a coluna antes da que está no lugar: para a direita, antes da seguinte.
                s.Move(col, at > index ? at + 1 : at);
            }
            LadderStyle.RaiseChanged();
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            if (Owner is { } w && w._profile.AutoCentreOnLeave) Centre();
        }

        protected override void Unhandled(PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed) Owner?.BodyMenu(this);
        }

        public override void Render(DrawingContext ctx)
        {
            Hits.Clear();
            if (Owner is not { } w) return;
            var s = w.CurrentLook;
            var c = s.Colors();
            var settings = w.Settings;
            if (!_pane.Centred && _pane.Runner != null && Bounds.Height > 0) Recentre();
            double rh = RowH(s), hh = HeaderH(s), width = Bounds.Width, size = s.GridFontSize;
            int rows = Rows(s);
            var face = Face(s, s.GridWeight);
            var oddsFace = Face(s, s.OddsWeight);
            var headFace = Face(s, s.HeaderWeight);
            // A grelha só pinta cores sólidas: uma cor com alpha mistura-se com o fundo da grelha.
            IBrush Solid(Color col) => new SolidColorBrush(LadderColors.Over(col, c.GridBg));

            ctx.FillRectangle(new SolidColorBrush(c.GridLine), new Rect(Bounds.Size));
            var xs = new Dictionary<LadderColumn, (double X, double W)>();
            double x = 0;
            foreach (var col in s.Visible)
            {
                xs[col] = (x, s.Width(col));
                x += s.Width(col);
            }
            int ci = 0;
            foreach (var (col, (cx, cw)) in xs)
            {
                var cell = new Rect(cx, 0, cw - 1, hh - 1);
                ctx.FillRectangle(Solid(c.HeaderBg), cell);
                DrawIn(ctx, LadderText.ColumnLabel(col), headFace, s.HeaderFontSize, cell, c.HeaderText);
                if (w.EditingColumns)
                {
                    // A editar: o cabeçalho arrasta a coluna, a borda direita a largura.
                    var n = (ci++).ToString(CultureInfo.InvariantCulture);
                    Hit("col:" + n, cell);
                    Hit("edge:" + n, new Rect(cell.Right - 4, 0, 8, hh));
                    ctx.DrawRectangle(null, new Pen(new SolidColorBrush(c.Active), 1), cell.Deflate(0.5));
                    ctx.FillRectangle(new SolidColorBrush(c.Active), new Rect(cell.Right - 1, 0, 3, hh));
                }
            }
            if (_columnDrag is { } drag)
                ctx.FillRectangle(new SolidColorBrush(c.Active), new Rect(Math.Clamp(drag.At, 0, width) - 1, 0, 2, Bounds.Height));

            var rb = _pane.Runner;
            var none = new Dictionary<decimal, decimal>();
            // Each column shows the side HeaderHoldsBacks gives it: a column that holds backs shows the runner's back book.
            Dictionary<decimal, decimal> Depth(LadderColumn col) => rb == null ? none : s.HeaderHoldsBacks(col) ? rb.Back : rb.Lay;
            var backDepth = Depth(LadderColumn.Back);
            var layDepth = Depth(LadderColumn.Lay);
            Dictionary<decimal, decimal> Mine(bool back) => _pane.Mine.Where(o => o.IsUnmatched && o.IsBack == back)
                .GroupBy(o => o.Odds).ToDictionary(g => g.Key, g => g.Sum(o => o.Remaining));
            var myBacks = Mine(true);
            var myLays = Mine(false);
            // Ao vivo, as minhas ordens ainda à espera do atraso mostram os segundos que faltam em vez do valor.
            int fallback = (int)Math.Ceiling((w.Book?.InPlayDelayMs ?? 0) / 1000.0);
            var waiting = _pane.Mine.Where(o => o.IsUnmatched && o.DelayLeft(fallback) != null)
                .GroupBy(o => (o.IsBack, o.Odds)).ToDictionary(g => g.Key, g => g.Max(o => o.DelayLeft(fallback)!.Value));
            string MyLabel(bool back, decimal price, decimal amount) => waiting.TryGetValue((back, price), out var left)
                ? left.ToString(CultureInfo.InvariantCulture) + "s" : LadderText.Money(amount, s.RoundAmounts, settings);
            var shown = Enumerable.Range(0, rows).Select(r => _pane.Top - r)
                .Where(i => i >= 0 && i < Ticks.All.Length).Select(i => Ticks.All[i]).ToList();
            decimal Most(Dictionary<decimal, decimal> d) => Math.Max(1m, shown.Select(pr => d.GetValueOrDefault(pr)).DefaultIfEmpty().Max());
            decimal mostBack = Most(backDepth), mostLay = Most(layDepth), mostTraded = Most(_pane.Traded);
            bool position = _pane.OwnWin != 0 || _pane.OwnLose != 0;
            // Sem «pintar todas», o vazio só se pinta do lado do livro a que a coluna pertence.
            bool Tinted(Dictionary<decimal, decimal> d, decimal price) => s.TintAllEmpty
                || d.Count > 0 && (ReferenceEquals(d, rb?.Back) ? price <= d.Keys.Max() : price >= d.Keys.Min());

            for (int r = 0; r < rows; r++)
            {
                int idx = _pane.Top - r;
                if (idx < 0 || idx >= Ticks.All.Length) continue;
                var price = Ticks.All[idx];
                string at = idx.ToString(CultureInfo.InvariantCulture);
                double y = hh + r * rh;
                foreach (var (col, (cx, cw)) in xs)
                {
                    var cell = new Rect(cx, y, cw - 1, rh - 1);
                    var text = new Rect(cell.X + 3, cell.Y + s.CellTextOffset, cell.Width - 6, cell.Height);
                    switch (col)
                    {
                        case LadderColumn.Back or LadderColumn.Lay:
                        {
                            bool back = col == LadderColumn.Back;
                            var depth = back ? backDepth : layDepth;
                            var amount = depth.GetValueOrDefault(price);
                            Color fill = back ? c.Back : c.Lay;
                            Hit((back ? "b:" : "l:") + at, cell);
                            if (amount > 0)
                            {
                                ctx.FillRectangle(Solid(fill), cell);
                                if (s.DepthBars)
                                {
                                    // A barra nasce do lado das odds e mede-se pelo maior valor à vista.
                                    double bw = cell.Width * (double)(amount / (back ? mostBack : mostLay));
                                    ctx.FillRectangle(new SolidColorBrush(LadderColors.Over(back ? c.BackDepth : c.LayDepth, LadderColors.Over(fill, c.GridBg))),
                                        back ? new Rect(cell.Right - bw, cell.Y, bw, cell.Height) : new Rect(cell.X, cell.Y, bw, cell.Height));
                                }
                                DrawIn(ctx, LadderText.Money(amount, s.RoundAmounts, settings), face, size, text, back ? c.BackText : c.LayText);
                            }
                            else ctx.FillRectangle(Solid(Tinted(depth, price) ? back ? c.BackEmpty : c.LayEmpty : c.GridBg), cell);
                            // Sem a coluna «meus», as minhas por casar ficam num selo dentro da célula.
                            var mine = (back ? myBacks : myLays).GetValueOrDefault(price);
                            if (mine > 0 && !xs.ContainsKey(back ? LadderColumn.MyBacks : LadderColumn.MyLays))
                            {
                                var label = MyLabel(back, price, mine);
                                double tw = Math.Min(cell.Width / 2, Measure(label, face, size - 2) + 8);
                                var chip = Hit((back ? "xb:" : "xl:") + at, back
                                    ? new Rect(cell.X + 1, cell.Y + 2, tw, cell.Height - 4)
                                    : new Rect(cell.Right - 1 - tw, cell.Y + 2, tw, cell.Height - 4));
                                Round(ctx, chip, 3, back ? c.MyBack : c.MyLay);
                                DrawIn(ctx, label, face, size - 2, chip, back ? c.MyBackText : c.MyLayText);
                            }
                            break;
                        }
                        case LadderColumn.MyBacks or LadderColumn.MyLays:
                        {
                            bool back = col == LadderColumn.MyBacks;
                            var mine = (back ? myBacks : myLays).GetValueOrDefault(price);
                            ctx.FillRectangle(Solid(mine > 0 ? back ? c.MyBack : c.MyLay : c.GridBg), cell);
                            if (mine <= 0) break;
                            Hit((back ? "mb:" : "ml:") + at, cell);
                            DrawIn(ctx, MyLabel(back, price, mine), face, size, text, back ? c.MyBackText : c.MyLayText);
                            break;
                        }
                        case LadderColumn.Odds:
                        {
                            bool ltp = rb?.Ltp == price;
                            Color fill = ltp ? c.Ltp : c.Odd, ink = ltp ? c.LtpText : c.OddText;
                            ctx.FillRectangle(Solid(fill), cell);
                            if (s.ShowCents)
                            {
                                // A probabilidade que a odd diz, nos 26 px que a coluna ganha com ela.
                                DrawIn(ctx, Math.Round(100m / price).ToString(CultureInfo.InvariantCulture) + "%", oddsFace, Math.Max(6, size - 3),
                                    new Rect(cell.Right - 26, text.Y, 24, text.Height), LadderText.Blend(fill, ink, 0.6), 1);
                                text = text.WithWidth(text.Width - 24);
                            }
                            DrawIn(ctx, LadderText.Odds(price), oddsFace, size, text, ink);
                            break;
                        }
                        case LadderColumn.Volume:
                        {
                            ctx.FillRectangle(Solid(c.GridBg), cell);
                            var traded = _pane.Traded.GetValueOrDefault(price);
                            if (traded <= 0) break;
                            ctx.FillRectangle(Solid(c.Volume), cell.WithWidth(cell.Width * (double)(traded / mostTraded)));
                            DrawIn(ctx, LadderText.Money(traded, true, settings), face, size, text, c.VolumeText, 1);
                            break;
                        }
                        case LadderColumn.PL:
                        {
                            ctx.FillRectangle(Solid(c.GridBg), cell);
                            if (!position) break;
                            // O que fica, ganhe ou perca, fechando a este preço.
                            var v = PnL.CloseAt(_pane.OwnWin, _pane.OwnLose, price);
                            DrawIn(ctx, LadderText.Money(v, s.RoundAmounts, settings), face, size, text,
                                LadderText.Shade(v, settings, c.Win, c.Lose, c.CellText));
                            break;
                        }
                        default:
                            ctx.FillRectangle(Solid(c.GridBg), cell);
                            break;
                    }
                }
            }

            if (xs.TryGetValue(LadderColumn.Chart, out var chart)) Chart(ctx, c, chart.X, chart.W, hh, rh);

            var area = new Rect(0, hh, width, Math.Max(0, Bounds.Height - hh));
            var book = w.Book;
            bool runnerOut = rb != null && !rb.Status.Equals("open", StringComparison.OrdinalIgnoreCase)
                             && !rb.Status.Equals("active", StringComparison.OrdinalIgnoreCase);
            if (book != null && (runnerOut || book.Status.Equals("closed", StringComparison.OrdinalIgnoreCase)))
            {
                ctx.FillRectangle(new SolidColorBrush(c.Closed), area);
                DrawIn(ctx, runnerOut ? rb!.Status.ToUpperInvariant() : Loc.I.Pick("FECHADO", "CERRADO", "CLOSED", "ZATVORENO"),
                    headFace, s.HeaderFontSize + 2, area, c.CellText);
            }
            else if (book is { IsOpen: false }) ctx.FillRectangle(new SolidColorBrush(c.Suspended), area);

            if (s.HoverHighlight && HoveredCell != null && Hits.FindLast(h => h.Id == Hover) is { Id: not null } over)
                ctx.DrawRectangle(null, new Pen(new SolidColorBrush(c.Active), 2), over.Rect.Deflate(1));

            if (s.ShowScrollbar && area.Height > 0)
            {
                var track = Hit("scroll", new Rect(width - 7, hh, 7, area.Height));
                ctx.FillRectangle(new SolidColorBrush(LadderText.Blend(c.GridBg, c.GridLine, .25)), track);
                int n = Ticks.All.Length;
                double th = Math.Max(12, area.Height * rows / n);
                double ty = hh + (area.Height - th) * Math.Clamp((n - 1 - _pane.Top) / (double)Math.Max(1, n - rows), 0, 1);
                Round(ctx, new Rect(track.X + 1, ty, 5, th), 2, LadderText.Blend(c.GridBg, c.CellText, .5));
            }
        }

        /// <summary>
        /// The chart column: the last traded price over the last 15 minutes, time across and the
        /// price on its row, each move coloured by its direction.
        /// </summary>
        private void Chart(DrawingContext ctx, LadderColors c, double x, double w, double hh, double rh)
        {
            var from = DateTime.UtcNow.AddMinutes(-15);
            var pts = _pane.History.Where(h => h.T >= from).ToList();
            double Y(decimal odds) => hh + (_pane.Top - Ticks.IndexOf(odds)) * rh + rh / 2;
            double X(DateTime t) => x + 2 + (w - 5) * (t - from).TotalSeconds / (15 * 60);
            using var clip = ctx.PushClip(new Rect(x, hh, w - 1, Math.Max(0, Bounds.Height - hh)));
            var still = new Pen(new SolidColorBrush(LadderText.Blend(c.GridBg, c.CellText, .5)), 1.5);
            for (int i = 0; i < pts.Count; i++)
            {
                double x0 = X(pts[i].T), x1 = i + 1 < pts.Count ? X(pts[i + 1].T) : x + w - 3;
                var pen = i == 0 || pts[i].Odds == pts[i - 1].Odds ? still
                    : new Pen(new SolidColorBrush(pts[i].Odds < pts[i - 1].Odds ? c.ChartDown : c.ChartUp), 1.5);
                if (i > 0) ctx.DrawLine(pen, new Point(x0, Y(pts[i - 1].Odds)), new Point(x0, Y(pts[i].Odds)));
                ctx.DrawLine(pen, new Point(x0, Y(pts[i].Odds)), new Point(x1, Y(pts[i].Odds)));
            }
        }
    }
}
