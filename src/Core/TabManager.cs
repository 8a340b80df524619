using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Sellelix.Core;

/// <summary>All open tabs, downloads and spaces.</summary>
public sealed class TabManager : ObservableObject
{
    public ObservableCollection<BrowserTab> Tabs { get; } = new();
    public ObservableCollection<DownloadItem> Downloads { get; } = new();
    public ObservableCollection<Space> Spaces { get; } = new();

    /// <summary>The live view over <see cref="Tabs"/>, filtered to the current space.</summary>
    public ListCollectionView Visible { get; }

    private readonly Panel _host;
    private BrowserTab? _active;
    private Space? _space;                               // the space you're looking at right now
    private BrowserTab? _pendingStart;                   // background session restore — see ActivatePending
    private readonly Stack<SessionTab> _closed = new();

    /// <summary>Fires once per page navigation. Tabs funnel page events through here so the address
    /// bar updates in one place without every tab knowing who's watching.</summary>
    public event EventHandler<BrowserTab>? TabNavigated;

    /// <summary>Page web messages, funnelled the same way as <see cref="TabNavigated"/>.</summary>
    public event EventHandler<(BrowserTab Tab, CoreWebView2WebMessageReceivedEventArgs Args)>? WebMessage;

    public event EventHandler<bool>? FullScreenChanged;      // fires only for the active tab
    public event EventHandler<DownloadItem>? DownloadAdded;
    public event EventHandler? LayoutChanged;                // the visible set or the tab order changed

    public TabManager(Panel host)
    {
        _host = host;
        _space = new Space { Name = "Основное", Icon = "🏠", IsCurrent = true };
        Spaces.Add(_space);

        Visible = new ListCollectionView(Tabs) { Filter = o => o is BrowserTab t && IsVisibleHere(t) };
    }

    /// <summary>Pinned browser-wide only when sharing is on; open tabs stay strictly per space.</summary>
    private static bool GlobalPin(BrowserTab t) => t.IsPinned && App.Settings.PinsShared;

    private bool IsVisibleHere(BrowserTab t) => GlobalPin(t) || t.SpaceId == _space!.Id;
    private List<BrowserTab> VisibleTabs() => Tabs.Where(IsVisibleHere).ToList();

    /// <summary>Re-evaluate visibility after any change that isn't a collection operation.</summary>
    private void RefreshView() { Visible.Refresh(); LayoutChanged?.Invoke(this, System.EventArgs.Empty); }

    public BrowserTab? Active
    {
        get => _active;
        private set => Set(ref _active, value);
    }

    public Space? ActiveSpace
    {
        get => _space;
        private set => Set(ref _space, value);
    }

    /// <summary>The 'reopen last closed' list — closing takes a tab out along with all its DOM,
    /// so this is the only thing left to bring it back from.</summary>
    public IEnumerable<SessionTab> RecentlyClosed => _closed;

    public BrowserTab NewTab(string? url = null, bool activate = true, int? index = null,
                             string? title = null, bool restored = false, string? spaceId = null, bool pinned = false)
    {
        // A space id this window doesn't have (a tab moved from another window) falls back to the
        // current space.
        var space = Spaces.FirstOrDefault(s => s.Id == spaceId) ?? _space!;
        var sid = space.Id;
        var tab = new BrowserTab(url ?? UrlHelper.NewTabUrl, title, restored)
        {
            SpaceId = sid, IsPrivate = space.IsPrivate, IsPinned = pinned && !space.IsPrivate
        };
        Hook(tab);

        // Out-of-range or negative indexes fall back to appending instead of throwing.
        if (index is >= 0 && index <= Tabs.Count) Tabs.Insert(index.Value, tab);
        else Tabs.Add(tab);
        RefreshView();

        if (activate) _ = ActivateAsync(tab);
        return tab;
    }

    private void Hook(BrowserTab tab)
    {
        tab.NewWindowRequested += (_, uri) =>
            NewTab(uri, index: Tabs.IndexOf(tab) + 1, spaceId: tab.IsPinned ? _space!.Id : tab.SpaceId).OpenerId = tab.Id;

        tab.DownloadStarted += (_, op) =>
        {
            var d = new DownloadItem(op);
            Downloads.Insert(0, d);
            DownloadAdded?.Invoke(this, d);
        };

        // Forward rather than let the tab grow its own event for this — see TabNavigated.
        tab.Navigated += (_, _) => TabNavigated?.Invoke(this, tab);
        tab.WebMessage += (_, e) => WebMessage?.Invoke(this, (tab, e));

        tab.FullScreenChanged += (_, fs) =>
        {
            // Only the tab you're on may switch the window in or out of fullscreen.
            if (ReferenceEquals(tab, Active)) FullScreenChanged?.Invoke(this, fs);
        };
    }

    // --------------------------------------------------------------- activation

    public async Task ActivateAsync(BrowserTab tab, bool countUse = true)
    {
        if (!Tabs.Contains(tab)) return;

        // A tab from another space switches to that space first. Pinned tabs live everywhere and never force a switch.
        if (!GlobalPin(tab) && tab.SpaceId != _space!.Id)
            if (Spaces.FirstOrDefault(s => s.Id == tab.SpaceId) is Space follow) SetCurrentSpace(follow);

        var prev = Active;
        if (prev != null && !ReferenceEquals(prev, tab))
        {
            prev.IsActive = false; prev.LastActive = System.DateTime.Now;
            prev.SetVisible(false);
            prev.SetMemoryTarget(true);
        }

        Active = tab;
        tab.IsActive = true;
        if (countUse) tab.RegisterUse();
        tab.LastActive = System.DateTime.Now;

        // The tab is marked active before its web view exists; anything reading Active during the
        // await sees a tab that may not be created yet.
        await tab.EnsureCreatedAsync(_host);
        // A later activation has taken over; waking and showing this tab now would put two pages
        // in view.
        if (!ReferenceEquals(Active, tab)) return;   // switched away while it was still booting

        tab.Wake();
        tab.SetMemoryTarget(false);
        tab.SetVisible(true);
        tab.FocusPage();
        FullScreenChanged?.Invoke(this, tab.Core?.ContainsFullScreenElement ?? false);
    }

    /// <summary>Runs the active tab through a full activation again, without counting it as a use.</summary>
    public Task ReshowActiveAsync()
    {
        if (Active == null) return Task.CompletedTask;
        // Clearing Active makes prev null inside ActivateAsync, so the tab is not hidden and put
        // to sleep as if leaving.
        var tab = Active; Active = null;        // pretend it's someone else, so ActivateAsync treats it as new
        return ActivateAsync(tab, countUse: false);
    }

    /// <summary>The active tab should always be created, awake and in view.</summary>
    public void EnsureActiveAwake()
    {
        var t = Active;
        if (t == null) return;
        if (!t.IsCreated) { _ = ReshowActiveAsync(); return; }
        if (t.IsSleeping || t.Core?.IsSuspended == true) t.Wake();
        if (t.View != null && t.View.Visibility != System.Windows.Visibility.Visible) t.SetVisible(true);
    }

    // --------------------------------------------------------------- closing / reopening

    public void Close(BrowserTab tab)
    {
        int idx = Tabs.IndexOf(tab);
        if (idx < 0) return;

        if (!tab.IsNewTab && !tab.IsPrivate)
        {
            // New-tab pages and private tabs never enter the reopen list, so private browsing
            // leaves nothing to bring back.
            _closed.Push(new SessionTab { Url = tab.PersistUrl, Title = tab.Title, Space = tab.SpaceId, Pinned = tab.IsPinned });
            while (_closed.Count > 25) TrimClosed();
        }

        Tabs.RemoveAt(idx);
        bool wasActive = ReferenceEquals(Active, tab);
        tab.Dispose();
        RefreshView();

        // Picked after removal and refresh, so the list covers only what this space still shows;
        // pinned tabs count when pins are shared.
        var visible = VisibleTabs();
        if (visible.Count == 0)
        {
            Active = null;
            // A space is never left empty: closing its last tab opens a fresh new-tab page there.
            NewTab();
            return;
        }
        if (wasActive)
        {
            Active = null;
            // Prefer the tab that slid into the closed one's slot, else the last visible one.
            // Closing index 3 of 5 activates whatever is now at index 3 or later.
            var next = visible.FirstOrDefault(t => Tabs.IndexOf(t) >= idx) ?? visible[^1];
            _ = ActivateAsync(next);
        }
    }

    private void TrimClosed()
    {
        // Stack<T> can't remove from the bottom, so this rebuilds keeping the 20 most recent.
        var keep = _closed.Take(20).Reverse().ToList();
        _closed.Clear();
        foreach (var s in keep) _closed.Push(s);
    }

    public void CloseOthers(BrowserTab keep)
    {
        foreach (var t in VisibleTabs().Where(t => !ReferenceEquals(t, keep) && !t.IsPinned).ToList()) Close(t);
    }

    public void CloseToTheRight(BrowserTab keep)
    {
        var vis = VisibleTabs();
        int i = vis.IndexOf(keep);
        if (i < 0) return;
        foreach (var t in vis.Skip(i + 1).Where(t => !t.IsPinned).ToList()) Close(t);
    }

    public void ReloadAll()
    {
        foreach (var t in VisibleTabs()) if (t.IsCreated) t.Reload();
    }

    public BrowserTab? ReopenClosed()
    {
        if (_closed.Count == 0) return null;
        var s = _closed.Pop();
        var spaceId = Spaces.Any(x => x.Id == s.Space) ? s.Space : _space!.Id;
        return NewTab(s.Url, title: s.Title, spaceId: spaceId, pinned: s.Pinned);
    }

    public void Cycle(int direction)
    {
        var vis = VisibleTabs();
        if (vis.Count < 2 || Active == null) return;
        // Adding Count before the modulo keeps the result non-negative for direction -1. With 4
        // tabs and the active at 0, (0 - 1 + 4) % 4 = 3 wraps to the last. An active tab missing
        // from the list gives IndexOf -1, so the step starts from -1.
        int next = (vis.IndexOf(Active) + direction + vis.Count) % vis.Count;
        _ = ActivateAsync(vis[next]);
    }

    /// <summary>An index outside the visible tabs means the last tab.</summary>
    public void ActivateIndex(int index)
    {
        var vis = VisibleTabs();
        if (vis.Count == 0) return;
        if (index < 0 || index >= vis.Count) index = vis.Count - 1;
        _ = ActivateAsync(vis[index]);
    }

    /// <summary>Reorder within the shared <see cref="Tabs"/> list — the view follows automatically.</summary>
    public void Move(BrowserTab tab, int newIndex)
    {
        int idx = Tabs.IndexOf(tab);
        if (idx < 0 || newIndex < 0 || newIndex >= Tabs.Count || idx == newIndex) return;
        Tabs.Move(idx, newIndex);
        RefreshView();
    }

    public void Navigate(string input, string searchUrl)
    {
        var url = UrlHelper.FromInput(input, searchUrl);
        if (Active == null) NewTab(url);
        else Active.Navigate(url);
    }

    /// <summary>Drop the web view of an open tab.</summary>
    public bool Discard(BrowserTab tab) => tab.Discard();

    public void RefreshVisible() => RefreshView();

    public void SetPinned(BrowserTab tab, bool pinned)
    {
        if (tab.IsPinned == pinned || (pinned && tab.IsPrivate)) return;
        tab.IsPinned = pinned;
        // Pinning adopts the current space, so the pin stays with the space being viewed if
        // sharing is later turned off.
        if (pinned) tab.SpaceId = _space!.Id;       // pins live in one place — normalise as we go

        // Pinned tabs stick to the front, everything else stays after them.
        int firstUnpinned = Tabs.Count(t => t.IsPinned && !ReferenceEquals(t, tab));
        int idx = Tabs.IndexOf(tab);
        // Pinning moves to the end of the pinned block; unpinning keeps its place unless that lies
        // inside the block, then moves just past it.
        int target = pinned ? System.Math.Min(firstUnpinned, Tabs.Count - 1) : System.Math.Max(firstUnpinned, System.Math.Min(idx, Tabs.Count - 1));
        if (idx != target && target >= 0 && target < Tabs.Count) Tabs.Move(idx, target);
        RefreshView();
    }

    // --------------------------------------------------------------- spaces

    public Space AddSpace(string name, string icon, bool isPrivate = false)
    {
        var s = new Space { Name = name, Icon = icon, IsPrivate = isPrivate };
        Spaces.Add(s);
        return s;
    }

    public void RenameSpace(Space s, string name, string icon) { s.Name = name; s.Icon = icon; }

    /// <summary>Tabs of a removed space move to the first remaining one of the same kind instead of being lost.</summary>
    public bool RemoveSpace(Space s)
    {
        // The last space can never be removed, nor the last non-private one, which Snapshot saves
        // as the active space when a private one is shown.
        if (Spaces.Count < 2 || (!s.IsPrivate && !Spaces.Any(x => !x.IsPrivate && !ReferenceEquals(x, s)))) return false;
        // Tabs go to a space of the same kind when one remains; otherwise they cross the
        // public/private line as in MoveToSpace, and the web view has to go.
        var target = Spaces.FirstOrDefault(x => !ReferenceEquals(x, s) && x.IsPrivate == s.IsPrivate) ?? Spaces.First(x => !ReferenceEquals(x, s));
        foreach (var t in Tabs.Where(t => t.SpaceId == s.Id))
        {
            t.SpaceId = target.Id;
            if (t.IsPrivate != target.IsPrivate) { t.Discard(force: true); t.IsPrivate = target.IsPrivate; }
        }
        bool wasCurrent = ReferenceEquals(s, _space);
        Spaces.Remove(s);
        if (wasCurrent) SwitchSpace(target);
        else RefreshView();
        return true;
    }

    private void SetCurrentSpace(Space s)
    {
        foreach (var x in Spaces) x.IsCurrent = ReferenceEquals(x, s);
        ActiveSpace = s;
        RefreshView();
    }

    /// <summary>Tabs of the space you're leaving go to sleep when the setting asks for it, or when they
    /// have seen little use. The most recently active tab of the new space is then activated.</summary>
    public void SwitchSpace(Space s)
    {
        // A switch to the space already shown is a no-op only while its active tab is actually
        // visible; otherwise it still runs to pick a tab.
        if (ReferenceEquals(s, _space) && Active != null && IsVisibleHere(Active)) return;

        var old = _space;
        SetCurrentSpace(s);

        // Collected with ToList before sleeping so the loop does not enumerate Tabs while tabs
        // change. The active tab is skipped, since ActivateAsync hides it.
        foreach (var t in Tabs.Where(t => !GlobalPin(t) && t.SpaceId == old!.Id && !ReferenceEquals(t, Active)).ToList())
            if (App.Settings.SleepOnSpaceSwitch || t.UsageScore() < 2.0)
                _ = t.SleepAsync();

        var pick = Tabs.Where(t => t.SpaceId == s.Id)
                       .OrderByDescending(t => t.LastActive)
                       .FirstOrDefault() ?? VisibleTabs().OrderByDescending(t => t.LastActive).FirstOrDefault();

        if (pick != null) _ = ActivateAsync(pick);
        else NewTab(spaceId: s.Id);
    }

    public void MoveToSpace(BrowserTab tab, Space s)
    {
        // A shared pin shows in every space, so it is unpinned first or the move would have no
        // visible effect.
        if (tab.IsPinned && App.Settings.PinsShared) SetPinned(tab, false);   // pins are browser-wide
        tab.SpaceId = s.Id;
        if (tab.IsPrivate != s.IsPrivate)
        {
            // Crossing the public/private line — the web view has to go, profiles can't be swapped under it.
            tab.Discard();
            tab.IsPrivate = s.IsPrivate;
        }
        RefreshView();

        // Moving the active tab out of view hands activation to another tab here, or to a new one
        // if none is left.
        if (ReferenceEquals(tab, Active) && !ReferenceEquals(s, _space))
        {
            var next = VisibleTabs().FirstOrDefault(t => !ReferenceEquals(t, tab));
            Active = null;
            if (next != null) _ = ActivateAsync(next);
            else NewTab();
        }
    }

    /// <summary>Called once the window has actually been shown: activates the tab a background session
    /// restore set aside.</summary>
    public void ActivatePending()
    {
        // Nothing to do if something else already activated a tab while the window was still hidden.
        if (Active != null || _pendingStart == null) return;
        var t = _pendingStart;
        _pendingStart = null;
        // The pending tab may have been closed while the window was still hidden.
        if (Tabs.Contains(t)) _ = ActivateAsync(t, countUse: true);
    }

    // --------------------------------------------------------------- session

    public void Restore(SessionData session, bool activate = true)
    {
        if (session.Spaces.Count > 0)
        {
            // Saved spaces replace the default one only if the session has any; otherwise restored
            // tabs land in the current space.
            Spaces.Clear();
            foreach (var s in session.Spaces) Spaces.Add(s);
            var cur = Spaces.FirstOrDefault(s => s.Id == session.ActiveSpace) ?? Spaces[0];
            SetCurrentSpace(cur);
        }

        // session.Active indexes the saved list, so its entry is taken before any is dropped.
        var activeEntry = session.Active >= 0 && session.Active < session.Tabs.Count ? session.Tabs[session.Active] : null;
        BrowserTab? active = null;
        // Entries with a blank URL are dropped before anything else.
        var tabs = session.Tabs.Where(t => !string.IsNullOrWhiteSpace(t.Url)).ToList();
        if (tabs.Count == 0)
        {
            NewTab();
            return;
        }

        // A local file should only come back as at most one tab, however many copies the
        // saved session recorded.
        var seenFiles = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var unique = new List<SessionTab>();
        foreach (var st in tabs)
        {
            var u = st.Url;
            // Compared after normalising and ignoring case, so spellings that differ only in
            // that form count as one file.
            var n = UrlHelper.Normalize(u);
            // A bare Windows path normalises to file:, so only local files are deduplicated, not
            // remote pages whose address ends in .html.
            if (n.StartsWith("file:", System.StringComparison.OrdinalIgnoreCase))
            {
                if (!seenFiles.Add(n)) continue;
            }
            unique.Add(st);
        }

        foreach (var st in unique)
        {
            // Tabs never come back into a private space or into one that no longer exists; they
            // land in the current space.
            var spaceId = Spaces.Any(s => s.Id == st.Space && !s.IsPrivate) ? st.Space! : _space!.Id;
            var t = NewTab(st.Url, activate: false, title: st.Title, restored: true, spaceId: spaceId, pinned: st.Pinned);
            t.RestoreScroll(st.Scroll);
            t.RestoreUsage(st.Uses);
            if (st == activeEntry) active = t;
        }
        RefreshView();

        var pick = active != null && IsVisibleHere(active) ? active : VisibleTabs().FirstOrDefault();

        if (!activate)
        {
            // Background session restore: the window is shown first;
            // ActivatePending then runs the tab's normal activation.
            _pendingStart = pick;
            return;
        }
        if (pick != null) _ = ActivateAsync(pick);
        else NewTab();
    }

    public SessionData Snapshot() => new()
    {
        Tabs = Tabs.Where(t => !t.IsPrivate).Select(t => new SessionTab
        {
            Url = t.PersistUrl, Title = t.Title, Space = t.SpaceId,
            Pinned = t.IsPinned, Scroll = t.ScrollY, Uses = System.Math.Round(t.UsageScore(), 2)
        }).ToList(),
        Active = Active == null || Active.IsPrivate ? 0 : System.Math.Max(0, Tabs.Where(t => !t.IsPrivate).ToList().IndexOf(Active)),
        Spaces = Spaces.Where(s => !s.IsPrivate).ToList(),
        ActiveSpace = _space!.IsPrivate ? Spaces.First(s => !s.IsPrivate).Id : _space.Id
    };

    public void DisposeAll()
    {
        foreach (var t in Tabs) t.Dispose();
    }
}
