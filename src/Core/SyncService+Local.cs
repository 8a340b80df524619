/*
 * Local moves data between the sync document and the app's bookmark library, tabs and spaces, game
 * profiles and password vault. Read builds a Doc from local collections for the enabled
 * categories. Apply writes a merged Doc back by adding, updating and removing local entries, and
 * returns the number of edits. Categories switched off in Categories are neither read nor touched.
 */
using System.Windows;

namespace Sellelix.Core;

public static partial class SyncService
{
    /// <summary>
    /// Доступ к локальным данным — только из UI-потока.
    /// </summary>
    public sealed class Local(Library library, TabManager tabs, PasswordVault vault, SellelixSettings s, State state)
    {
        /// <summary>The id Read files this device's tabs under.</summary>
        public string DeviceId => state.DeviceId;

        /// <summary>
        /// Entries that cannot sync are filtered out: bookmarks without a URL, private spaces and
        /// tabs, games with no pages, and internal pages.
        /// </summary>
        public Doc Read(Categories c)
        {
            var doc = new Doc();
            if (c.Bookmarks) doc.Bookmarks = [.. library.Bookmarks.Where(b => !string.IsNullOrWhiteSpace(b.Url))
                .Select(b => new SyncBookmark { Url = b.Url, Title = b.Title })];
            if (c.Spaces) doc.Spaces = [.. tabs.Spaces.Where(x => !x.IsPrivate)
                .Select(x => new SyncSpace { Id = x.Id, Name = x.Name, Icon = x.Icon })];
            if (c.Games) doc.Games = [.. s.Games.Where(g => g.Pages.Count > 0)
                .Select(g => new SyncGame { Process = g.Process, Name = g.Name, Pages = [.. g.Pages] })];
            if (c.Pins)
            {
                // order rises while the Select runs, so pins get 0, 1, 2 in tab order. The
                // collection expression enumerates once, so the numbering happens once.
                int order = 0;
                doc.Pins = [.. tabs.Tabs.Where(t => t.IsPinned && !t.IsPrivate && !UrlHelper.IsInternal(t.PersistUrl))
                    .Select(t => new SyncPin { Url = t.PersistUrl, Title = t.Title, Order = order++ })];
            }
            // Each password is taken in plain text through vault.Reveal, because the whole Doc is
            // encrypted later.
            if (c.Passwords) doc.Passwords = [.. vault.Items.Select(e => new SyncPassword
                { Host = e.Host, User = e.Username, Pass = vault.Reveal(e) })];
            // Only this device's entry is filled here, capped at its first 300 qualifying tabs.
            if (c.Tabs)
                doc.Devices[state.DeviceId] = new DeviceDoc
                {
                    Tabs = [.. tabs.Tabs.Where(t => !t.IsPrivate && !UrlHelper.IsInternal(t.PersistUrl))
                        .Take(300).Select(t => new DeviceTab { Url = t.PersistUrl, Title = t.Title, Pinned = t.IsPinned })],
                };
            return doc;
        }

        /// <summary>true, пока записывается объединённое состояние.</summary>
        public bool Applying { get; private set; }

        /// <summary>Записывает объединённое состояние. Возвращает число изменений.</summary>
        public int Apply(Doc m, Categories c)
        {
            // The finally resets Applying even when ApplyCore throws.
            Applying = true;
            try { return ApplyCore(m, c); }
            finally { Applying = false; }
        }

        int ApplyCore(Doc m, Categories c)
        {
            int changed = 0;

            // Bookmarks come first, so changed counts only bookmark edits when SaveBookmarks is
            // decided below.
            if (c.Bookmarks)
            {
                // ToDictionary throws if two merged bookmarks share a URL; MergeList keys by URL,
                // so they are unique. Bookmarks without a URL were never read, so they stay.
                var want = m.Bookmarks.ToDictionary(b => b.Url, b => b);
                // ToList copies the matches before removal, so the collection is not changed while
                // it is being enumerated.
                foreach (var b in library.Bookmarks.Where(b => !string.IsNullOrWhiteSpace(b.Url) && !want.ContainsKey(b.Url)).ToList())
                    { library.Bookmarks.Remove(b); changed++; }
                foreach (var b in m.Bookmarks)
                {
                    if (!library.IsBookmarked(b.Url))
                    {
                        library.Bookmarks.Add(new PageEntry { Title = b.Title, Url = b.Url });
                        changed++;
                    }
                    else
                    {
                        var cur = library.Bookmarks.First(x => x.Url == b.Url);
                        if (cur.Title != b.Title) { cur.Title = b.Title; changed++; }
                    }
                }
                if (changed > 0) library.SaveBookmarks();
            }

            if (c.Spaces)
            {
                foreach (var sp in m.Spaces)
                {
                    var existing = tabs.Spaces.FirstOrDefault(x => x.Id == sp.Id);
                    if (existing == null)
                    {
                        tabs.Spaces.Add(new Space { Id = sp.Id, Name = sp.Name, Icon = sp.Icon });
                        changed++;
                    }
                    else if (existing.Name != sp.Name || existing.Icon != sp.Icon)
                    {
                        tabs.RenameSpace(existing, sp.Name, sp.Icon);
                        changed++;
                    }
                }
                var keep = m.Spaces.Select(x => x.Id).ToHashSet();
                // Missing non-private spaces are removed only when the merged list has at least
                // one space. An empty merged list removes nothing, and a removal counts only when
                // RemoveSpace returns true.
                foreach (var space in tabs.Spaces.Where(x => !x.IsPrivate && !keep.Contains(x.Id)).ToList())
                    if (m.Spaces.Count > 0 && tabs.RemoveSpace(space)) changed++;
            }

            if (c.Games)
            {
                foreach (var g in m.Games)
                {
                    // The match ignores case, in line with SyncGame.Key lowercasing Process.
                    var existing = s.Games.FirstOrDefault(x =>
                        string.Equals(x.Process, g.Process, StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                    {
                        s.Games.Add(new GameProfile { Process = g.Process, Name = g.Name, Pages = [.. g.Pages] });
                        changed++;
                    }
                    else if (!existing.Pages.SequenceEqual(g.Pages) || existing.Name != g.Name)
                    {
                        existing.Name = g.Name;
                        existing.Pages = [.. g.Pages];
                        changed++;
                    }
                }
                // у профилей, которых нет в объединённом состоянии, страницы очищаются
                var keep = m.Games.Select(g => g.Key).ToHashSet();
                // keep holds lowercased keys, so Process is lowercased before the check. For
                // example, "Game.EXE" matches the key "game.exe".
                foreach (var g in s.Games.Where(x => x.Pages.Count > 0 && !keep.Contains(x.Process.ToLowerInvariant())).ToList())
                    { g.Pages.Clear(); changed++; }
            }

            if (c.Pins)
            {
                // This snapshot is taken before any change, so the unpin loop below looks only at
                // tabs that were pinned at the start of the pass.
                var pinnedNow = tabs.Tabs.Where(t => t.IsPinned && !t.IsPrivate).ToList();
                foreach (var p in m.Pins)
                {
                    if (pinnedNow.Any(t => t.PersistUrl == p.Url)) continue;
                    var open = tabs.Tabs.FirstOrDefault(t => !t.IsPrivate && t.PersistUrl == p.Url);
                    if (open != null) tabs.SetPinned(open, true);
                    else tabs.NewTab(p.Url, false, null, p.Title, true, null, true);
                    changed++;
                }
                var want = m.Pins.Select(p => p.Url).ToHashSet();
                // Internal pinned tabs are never unpinned, since Read never sent them.
                foreach (var t in pinnedNow.Where(t => !UrlHelper.IsInternal(t.PersistUrl) && !want.Contains(t.PersistUrl)))
                { tabs.SetPinned(t, false); changed++; }
                // Pinned tabs are moved into merged order one index at a time. For example, with
                // merged [A, B] and tabs [B, A], i=0 moves A to 0, and at i=1 B is already in
                // place.
                for (int i = 0; i < m.Pins.Count; i++)
                {
                    var wantedTab = tabs.Tabs.FirstOrDefault(t => t.IsPinned && !t.IsPrivate && t.PersistUrl == m.Pins[i].Url);
                    if (wantedTab != null && tabs.Tabs.IndexOf(wantedTab) != i && i < tabs.Tabs.Count)
                        tabs.Move(wantedTab, i);
                }
            }

            if (c.Passwords)
            {
                // Any result other than Same counts as an edit.
                foreach (var e in m.Passwords)
                    if (vault.Remember(e.Host, e.User, e.Pass) != PasswordVault.SaveResult.Same) changed++;
                var keep = m.Passwords.Select(e => e.Key).ToHashSet();
                // The key is rebuilt as lowercased host|user to match SyncPassword.Key. Vault
                // entries absent from the merge are removed.
                foreach (var e in vault.Items.Where(e => !keep.Contains((e.Host + "|" + e.Username).ToLowerInvariant())).ToList())
                    { vault.Remove(e); changed++; }
            }

            // RunAsync adds this count up across retry attempts.
            return changed;
        }
    }
}
