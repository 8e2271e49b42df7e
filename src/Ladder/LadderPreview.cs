/*
 * Hosts a ladder built only for preview, showing just the body taken from a LadderWindow made by
 * CreatePreview. Setting Profile or Settings to a different instance queues a rebuild on the UI
 * thread. The rebuild first releases any earlier preview, then builds a new one only once both
 * values are set and the control is in a visual tree. Leaving the tree releases the preview, and
 * attaching again triggers a rebuild. ColumnName supplies the localized header text for each
 * ladder column.
 */
using System;
using Avalonia.Controls;
using CyraVan.App.Infrastructure;

namespace CyraVan.App.Ladder
{
    // Embedded rendering of the ladder, for the settings preview.
    //
    // The preview takes the window that the build created but shows only its
    // body, and releases everything when it leaves the visual tree.
    public sealed class LadderPreview : Decorator
    {
        private IProfile _profile;
        private AppSettings _settings;
        private LadderWindow _ladder;
        private bool _pending;

        public IProfile Profile { get => _profile; set { if (!ReferenceEquals(_profile, value)) { _profile = value; Rebuild(); } } }

        public AppSettings Settings { get => _settings; set { if (!ReferenceEquals(_settings, value)) { _settings = value; Rebuild(); } } }

        public LadderPreview() => ClipToBounds = true;

        // One rebuild, even when the profile and the settings both change at once.
        private void Rebuild()
        {
            // While a rebuild is already queued, later changes return here. The queued callback
            // reads the fields when it runs, so it still sees the newest profile and settings.
            if (_pending)
                return;
            _pending = true;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before building so that a change made from now on can queue
                // another rebuild.
                _pending = false;
                Release();
                // A null VisualRoot means the control is detached. Nothing is built then, and
                // because _ladder stays null, OnAttachedToVisualTree will rebuild later.
                if (_profile == null || _settings == null || VisualRoot == null)
                    return;
                _ladder = LadderWindow.CreatePreview(_settings, _profile);
                Child = _ladder.TakeBody();
                _ladder.StartPreviewAsync();
            });
        }

        private void Release()
        {
            // The body is unhooked from this decorator before the window is released.
            Child = null;
            // A failed release is logged and not rethrown, so _ladder is still cleared and a
            // rebuild can proceed.
            try { _ladder?.ReleasePreview(); }
            catch (Exception ex) { Log.Info("LADDER", $"pré-visualização: {ex.Message}"); }
            _ladder = null;
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Attaching with a preview already built does not queue a second one.
            if (_ladder == null)
                Rebuild();
        }
        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            Release();
        }

        /// <summary>
        /// The default arm covers Chart and any other value. Each Pick call lists its languages in
        /// the same order as the fields of WeightSections.
        /// </summary>
        public static string ColumnName(LadderColumn c) => c switch
        {
            LadderColumn.PL => "P/L",
            LadderColumn.MyBacks => Text.Loc.I.Pick("Meus backs", "Mis backs", "My backs", "Moji backovi"),
            LadderColumn.Back => "Back",
            LadderColumn.Odds => Text.Loc.I.Pick("Odd", "Cuota", "Odds", "Kvota"),
            LadderColumn.Lay => "Lay",
            LadderColumn.MyLays => Text.Loc.I.Pick("Meus lays", "Mis lays", "My lays", "Moji lejevi"),
            LadderColumn.Volume => Text.Loc.I.Pick("Volume", "Volumen", "Volume", "Promet"),
            _ => Text.Loc.I.Pick("Gráfico", "Gráfico", "Chart", "Grafikon"),
        };
    }
}
