using System;
using System.Collections.Generic;
using System.Threading;

namespace SydeFen.Library.UI.Theming
{
    /// <summary>
    /// Central coordinator for theme switching. Exposes events and a single <see cref="Palette"/>.
    /// Marshals to the UI thread automatically when a <see cref="SynchronizationContext"/> is captured.
    /// </summary>
    public sealed class ThemeManager : IDisposable
    {
        private readonly SynchronizationContext _ui; // captured on creation (UI thread when constructed in UI)
        private int _applyVersion;
        private readonly List<ThemePalette> _pendingDispose = new List<ThemePalette>();

        public ThemePalette Palette { get; private set; }

        public event EventHandler ThemeApplying; // before applying to visuals
        public event EventHandler ThemeApplied;  // after applying to visuals
        public event EventHandler ThemeChanged;  // convenience that fires after apply (for decoupled listeners)

        private readonly List<IThemedStyler> _stylers = new List<IThemedStyler>();

        public ThemeManager(ThemePalette initial)
        {
            Palette = initial ?? throw new ArgumentNullException(nameof(initial));
            // When created on a thread with no synchronization context (null), every apply runs on
            // the thread pool instead.
            _ui = SynchronizationContext.Current; // may be null for non-UI contexts
        }

        /// <summary>
        /// Toggle between Dark/Light using the default base font size.
        /// </summary>
        public void ToggleTheme()
        {
            var newKind = Palette.Kind == ThemeKind.Dark ? ThemeKind.Light : ThemeKind.Dark;
            // A toggle always builds a new palette; Create currently ignores baseFontPt anyway.
            ApplyTheme(ThemePalette.Create(newKind, baseFontPt: 9f));
        }

        /// <summary>
        /// Applies a new palette, dispose the old one and notifies listeners.
        /// If called from a non-UI thread, the application is marshaled to the UI thread.
        /// </summary>
        public void ApplyTheme(ThemePalette palette)
        {
            if (palette == null) throw new ArgumentNullException(nameof(palette));
            var old = Palette;
            // Palette is swapped at once, before stylers run, so readers see the new palette right
            // away.
            Palette = palette;

            // Snapshot stylers to avoid collection-modified during iteration
            IThemedStyler[] stylersSnapshot;
            lock (_stylers)
            {
                stylersSnapshot = _stylers.ToArray();
            }

            // Increment version for this apply invocation
            var myVersion = Interlocked.Increment(ref _applyVersion);

            if (_ui != null)
            {
                // Post to captured UI context so all visual changes happen on the UI thread
                _ui.Post(async state =>
                {
                    try
                    {
                        // Abort if a newer apply was started
                        if (myVersion != Volatile.Read(ref _applyVersion)) return;

                        try { ThemeApplying?.Invoke(this, EventArgs.Empty); } catch { }

                        // Apply stylers on UI thread but stagger application slightly to reduce repaint bursts/flicker
                        foreach (var s in stylersSnapshot)
                        {
                            if (myVersion != Volatile.Read(ref _applyVersion)) break;
                            // Stylers read the Palette property at apply time, so a superseded
                            // apply may already see a newer palette.
                            try { s.Apply(Palette); } catch { }
                            // Yield to UI between applications so all visuals update smoothly and don't flash progressively
                            await System.Threading.Tasks.Task.Yield();
                        }

                        try { ThemeChanged?.Invoke(this, EventArgs.Empty); } catch { }
                        try { ThemeApplied?.Invoke(this, EventArgs.Empty); } catch { }
                    }
                    catch { }
                    finally
                    {
                        // Dispose the previous palette off the UI thread to avoid blocking UI
                        DisposeOldPalette(old, myVersion);
                    }
                }, null);
            }
            else
            {
                // Non-UI context: run application off-thread
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        if (myVersion != Volatile.Read(ref _applyVersion)) return;

                        try { ThemeApplying?.Invoke(this, EventArgs.Empty); } catch { }

                        foreach (var s in stylersSnapshot)
                        {
                            if (myVersion != Volatile.Read(ref _applyVersion)) break;
                            try { s.Apply(Palette); } catch { }
                        }

                        try { ThemeChanged?.Invoke(this, EventArgs.Empty); } catch { }
                        try { ThemeApplied?.Invoke(this, EventArgs.Empty); } catch { }
                    }
                    catch { }
                    finally
                    {
                        // schedule palette disposal on a background thread
                        DisposeOldPalette(old, myVersion);
                    }
                });
            }
        }

        /// <summary>
        /// Queues an old palette and disposes all queued palettes once the latest apply has finished,
        /// since visuals may still use palettes from superseded applies.
        /// </summary>
        private void DisposeOldPalette(ThemePalette old, int version)
        {
            ThemePalette[] toDispose;
            lock (_pendingDispose)
            {
                if (old != null) _pendingDispose.Add(old);
                if (version != Volatile.Read(ref _applyVersion)) return;
                toDispose = _pendingDispose.ToArray();
                _pendingDispose.Clear();
            }

            _ = System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var p in toDispose)
                {
                    try { p.Dispose(); } catch { }
                }
            });
        }

        /// <summary>
        /// Registers a styler that will be invoked when the theme changes and immediately on registration.
        /// </summary>
        public void Register(IThemedStyler styler)
        {
            // Null and duplicate registrations are ignored; a new styler gets the current palette
            // straight away.
            if (styler == null) return;
            lock (_stylers)
            {
                if (_stylers.Contains(styler)) return;
                _stylers.Add(styler);
            }

            // Ensure Apply runs on UI thread if available
            if (_ui != null)
                _ui.Post(_ => { try { styler.Apply(Palette); } catch { } }, null);
            else
                try { styler.Apply(Palette); } catch { }
        }

        /// <summary>
        /// Removes a styler from the collection.
        /// </summary>
        public void Unregister(IThemedStyler styler)
        {
            if (styler == null) return;
            lock (_stylers)
            {
                _stylers.Remove(styler);
            }
        }

        /// <summary>
        /// Stylers are owned: Dispose disposes every registered styler and the current palette.
        /// Applies still queued may then run against disposed objects.
        /// </summary>
        public void Dispose()
        {
            IThemedStyler[] toDispose;
            lock (_stylers)
            {
                toDispose = _stylers.ToArray();
                _stylers.Clear();
            }

            foreach (var d in toDispose)
            {
                try { d?.Dispose(); } catch { }
            }

            try { Palette?.Dispose(); } catch { }
        }
    }
}
