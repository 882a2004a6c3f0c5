/*
 * Draws the map pages of the workshop panel: the map home page, the lobby map card with its action
 * buttons, and the sorting and filtering helpers behind both. DrawMapHome reads MapsAll and
 * rebuilds the featured, popular, newest and updated lists and the category tiles in _mapHomeView
 * only when the cache reports stale. Any "see all" link or category tile goes through BrowseMaps,
 * which resets _mapFilter and switches to the browse page, where MapMatches applies that filter.
 * LbbCard picks its buttons from the tuple it is given and from the map's position in
 * LobbyPlaylist, and runs every click inside a delegate passed to Later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport
{
internal sealed partial class WorkshopPanel : MonoBehaviour
{
    private void LbbCard(Rect r, WorkshopLibrary.Entry e, (LbMapUse, Color, string, LbbAction) u, bool showMode, bool create, string lobbyRoot)
    {
        // Selection compares by reference against the entry stored in _lbMapEntry, so only that
        // exact entry object counts as chosen.
        bool selected = e == _lbMapEntry;
        bool hot = Hot(r);
        // A selected card gets the accent colour at 12% alpha plus a 70% accent outline; otherwise
        // the fill switches between the card and hover colours.
        Fill(r, selected ? new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.12f) : (hot ? Ws.CardHover : Ws.Card), 12f);
        if (selected)
        {
            Stroke(r, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.7f), 1.5f, 12f);
        }

        // The preview is 16:9 over the inner width and capped at 150 px: for a 300 px card, 284 *
        // 9 / 16 = 159.75, rounded to 160, then clamped to 150.
        Rect preview = new Rect(r.x + 8f, r.y + 8f, r.width - 16f, Mathf.Round((r.width - 16f) * 9f / 16f));
        if (preview.height > 150f)
        {
            preview.height = 150f;
        }

        // Maps whose use value is LbMapUse.No have their image dimmed to 45% opacity, and their
        // title is drawn muted further down.
        Image(preview, MapImage(e), 9f, ScaleMode.ScaleAndCrop, u.Item1 == LbMapUse.No ? 0.45f : 1f);
        // Each badge call returns a value that is added to badgeX along with a 6 px gap, so the
        // origin, selected and show badges line up left to right.
        float badgeX = preview.x + 8f;
        string origin = LbbOrigin(e);
        if (origin == "online")
        {
            badgeX += Badge(badgeX, preview.y + 8f, OnlineLabel, Ws.Blue, true, 11) + 6f;
        }
        else if (origin == "download")
        {
            badgeX += IconBadge(badgeX, preview.y + 8f, DownloadedLabel, Ws.Green, Icon.Check) + 6f;
        }

        if (selected)
        {
            badgeX += Badge(badgeX, preview.y + 8f, Loc.Tr("GEWÄHLT", "SELECTED"), Ws.Accent, true, 11) + 6f;
        }

        // -1 means "not in the show". While creating, or when the playlist is empty, the lookup is
        // skipped. Every later use of showIndex tests for >= 0, so -1 turns off all show badges and
        // buttons.
        int showIndex = (create || LobbyPlaylist.List.Count == 0) ? -1 : LobbyPlaylist.IndexOf(LobbyRel(e, lobbyRoot));
        if (showIndex >= 0)
        {
            string showBadge = string.Format("SHOW #{0}", showIndex + 1);
            float badgeY = preview.y + 8f;
            // If the show badge would run past the preview's right inset, it wraps to a second row
            // 24 px lower, starting again at the left inset.
            if (badgeX + BadgeWidth(showBadge, 11) > preview.xMax - 8f)
            {
                badgeX = preview.x + 8f;
                badgeY += 24f;
            }

            Badge(badgeX, badgeY, showBadge, Ws.Green, true, 11);
        }

        float textX = r.x + 14f;
        float textW = r.width - 28f;
        float textY = preview.yMax + 10f;
        // The title falls back to the Id, is clipped to 40 characters and is escaped before it is
        // drawn.
        Label(new Rect(textX, textY, textW, 22f), TerminalText.Esc(Clip(e.Title ?? e.Id, 40)), St(F.Body, 15, u.Item1 == LbMapUse.No ? Ws.Muted : Ws.Text, TextAnchor.MiddleLeft, bold: true));
        textY += 24f;
        string modeLine = LbbModeName(e.Mode) + " · " + LbbLineupName(e.Lineup);
        string players = LbbPlayers(e);
        if (players != null)
        {
            modeLine = modeLine + " · " + players;
        }

        Label(new Rect(textX, textY, textW, 18f), TerminalText.Esc(modeLine), St(F.Body, 12, Ws.Accent, TextAnchor.MiddleLeft));
        textY += 20f;
        if (!string.IsNullOrEmpty(e.Author))
        {
            Label(new Rect(textX, textY, textW, 16f), Loc.Tr("von " + TerminalText.Esc(e.Author), "by " + TerminalText.Esc(e.Author)), St(F.Body, 11, Ws.Muted, TextAnchor.MiddleLeft));
            textY += 18f;
        }

        // The button row is pinned 44 px above the card bottom. The wrapped hint text in u.Item3
        // fills the space between the text block and the buttons, and is never shorter than 14 px.
        float buttonY = r.yMax - 44f;
        GUIStyle st = St(F.Body, 11, u.Item2, TextAnchor.UpperLeft, wrap: true);
        Label(new Rect(textX, textY, textW, Mathf.Max(14f, buttonY - textY - 4f)), u.Item3, st);
        Rect buttonRect = new Rect(r.x + 10f, buttonY, r.width - 20f, 34f);
        bool running = LobbyPlaylist.Running;
        // The split layout, with a narrower main button and an 86 px show button beside it, is
        // used only by the lobby host outside create mode, and only for the Choose and Download
        // actions.
        bool sideButton = !create && _lobbyHost && (u.Item4 == LbbAction.Choose || u.Item4 == LbbAction.Download);
        // In show mode, a map already in the playlist (and not waiting to be published) gets only
        // a remove button. That button is disabled while the show is running, and the return skips
        // the switch below.
        if (showMode && showIndex >= 0 && u.Item4 != LbbAction.Publish)
        {
            int idx = showIndex;
            if (Button(buttonRect, running ? Loc.Tr(string.Format("In der Show (#{0})", idx + 1), string.Format("In the show (#{0})", idx + 1)) : Loc.Tr(string.Format("In der Show (#{0}) – entfernen", idx + 1), string.Format("In the show (#{0}) – remove", idx + 1)), Btn.Secondary, Icon.Check, !running, 12))
            {
                Later(delegate {
                    LobbyPlaylist.RemoveAt(idx);
                });
            }
            return;
        }

        switch (u.Item4)
        {
            case LbbAction.Choose:
                if (showMode)
                {
                    if (Button(buttonRect, Loc.Tr("Zur Show hinzufügen", "Add to the show"), Btn.Primary, Icon.Plus, LobbyPlaylist.CanAdd, 13))
                    {
                        WorkshopLibrary.Entry entry = e;
                        Later(delegate {
                            // Add returns false when the show cannot take the map, and only then
                            // is the error shown; the message gives 12 as the limit.
                            if (!LobbyPlaylist.Add(LobbyRel(entry), entry.Title))
                            {
                                Say(Loc.Tr("Show ist voll (höchstens 12 Karten).", "The show is full (12 maps at most)."), error: true);
                            }
                        });
                    }
                    break;
                }

                {
                    // The main button gives up 92 px: 86 for the side button and 6 as a gap.
                    Rect mainRect = (sideButton ? new Rect(buttonRect.x, buttonRect.y, buttonRect.width - 92f, buttonRect.height) : buttonRect);
                    // Once the map is selected, the button reads "Selected" and is disabled, so
                    // choosing the same map twice does nothing.
                    if (Button(mainRect, selected ? Loc.Tr("Gewählt", "Selected") : Loc.Tr("Wählen", "Choose"), Btn.Primary, selected ? Icon.Check : Icon.Select, !selected, 13))
                    {
                        WorkshopLibrary.Entry pick = e;
                        Later(() => PickLobbyMap(pick));
                    }

                    if (sideButton)
                    {
                        Rect sideRect = new Rect(buttonRect.xMax - 86f, buttonRect.y, 86f, buttonRect.height);
                        // A map that is already in the show gets a green "Show #n" label instead
                        // of an add button.
                        if (showIndex >= 0)
                        {
                            Label(sideRect, Loc.Tr(string.Format("Show #{0}", showIndex + 1), string.Format("Show #{0}", showIndex + 1)), St(F.Body, 12, Ws.Green, TextAnchor.MiddleCenter, wrap: false, bold: true));
                        }
                        else if (Button(sideRect, Loc.Tr("Show", "Show"), Btn.Secondary, Icon.Plus, LobbyPlaylist.CanAdd, 12))
                        {
                            WorkshopLibrary.Entry entry = e;
                            Later(delegate {
                                if (LobbyPlaylist.Add(LobbyRel(entry), entry.Title))
                                {
                                    Say(Loc.Tr("„" + entry.Title + "“ an die Show gehängt.", "“" + entry.Title + "” added to the show."));
                                }
                            });
                        }
                    }
                    break;
                }
            case LbbAction.Publish:
                // Publishing is disabled when _lobbyOnly is set.
                if (Button(buttonRect, Loc.Tr("Veröffentlichen", "Publish"), Btn.Secondary, Icon.Upload, !_lobbyOnly, 12))
                {
                    WorkshopLibrary.Entry go = e;
                    Later(delegate {
                        OpenLobbyMapPublish(go);
                    });
                }
                break;
            case LbbAction.Download:
                {
                    // Finds the newest unfinished download job whose reference Id matches this
                    // remote map, ignoring case. Maps without a Remote never match and always get
                    // null.
                    DownloadJob downloadJob = ((e.Remote == null) ? null : MapDownloader.Jobs.LastOrDefault((DownloadJob j) => j.Ref != null && !j.Finished && string.Equals(j.Ref.Id, e.Remote.Id, StringComparison.OrdinalIgnoreCase)));
                    if (downloadJob != null)
                    {
                        // While that job runs, a disabled button shows its progress as a rounded
                        // percentage; a Fraction01 of 0.374 shows as 37 %.
                        Button(buttonRect, Loc.Tr(string.Format("Lädt … {0} %", Mathf.RoundToInt(downloadJob.Fraction01 * 100f)), string.Format("Downloading … {0} %", Mathf.RoundToInt(downloadJob.Fraction01 * 100f))), Btn.Blue, Icon.Download, enabled: false, 13);
                    }
                    else if (showMode)
                    {
                        if (Button(buttonRect, Loc.Tr("Laden & zur Show", "Download & add to show"), Btn.Blue, Icon.Download, e.Remote != null && LobbyPlaylist.CanAdd, 13))
                        {
                            OnlineCatalog.Remote rem = e.Remote;
                            Later(delegate {
                                _pendingShowId = rem.Id;
                                StartRemoteDownload(rem, forLobby: false);
                            });
                        }
                    }
                    else
                    {
                        Rect mainRect = (sideButton ? new Rect(buttonRect.x, buttonRect.y, buttonRect.width - 92f, buttonRect.height) : buttonRect);
                        if (Button(mainRect, Loc.Tr("Laden & wählen", "Download & choose"), Btn.Blue, Icon.Download, e.Remote != null, 13))
                        {
                            OnlineCatalog.Remote rem = e.Remote;
                            Later(delegate {
                                StartRemoteDownload(rem, forLobby: true);
                            });
                        }

                        if (sideButton && Button(new Rect(buttonRect.xMax - 86f, buttonRect.y, 86f, buttonRect.height), Loc.Tr("Show", "Show"), Btn.Secondary, Icon.Plus, e.Remote != null && LobbyPlaylist.CanAdd, 12))
                        {
                            OnlineCatalog.Remote rem = e.Remote;
                            Later(delegate {
                                _pendingShowId = rem.Id;
                                StartRemoteDownload(rem, forLobby: false);
                            });
                        }
                    }
                    break;
                }
            default:
                // Any other action value, LbbAction.None among them, ends in a muted "not
                // available" label instead of a button.
                Label(buttonRect, Loc.Tr("nicht wählbar", "not available"), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleCenter));
                break;
        }
    }

    IEnumerable<WorkshopLibrary.Entry> SortMaps(IEnumerable<WorkshopLibrary.Entry> src, Sort sort)
    {
        // Each case returns a deferred LINQ ordering that is only evaluated when enumerated.
        // Popular and any unlisted value sort by Score, then MapShowcase, then Modified.
        // MostPlayed treats a map without a Remote as having 0 plays.
        return sort switch
        {
            Sort.MostPlayed => src.OrderByDescending((WorkshopLibrary.Entry e) => e.Remote?.Plays ?? 0).ThenByDescending((WorkshopLibrary.Entry e) => Score(e.Average, e.VoteCount)).ThenByDescending((WorkshopLibrary.Entry e) => e.Modified), 
            Sort.MostVotes => from e in src
                                             orderby e.VoteCount descending, Score(e.Average, e.VoteCount) descending
                                             select e, 
            Sort.Newest => src.OrderByDescending((WorkshopLibrary.Entry e) => e.Created), 
            Sort.Updated => src.OrderByDescending((WorkshopLibrary.Entry e) => e.Modified), 
            Sort.Name => src.OrderBy((WorkshopLibrary.Entry e) => e.Title, StringComparer.OrdinalIgnoreCase), 
            _ => src.OrderByDescending((WorkshopLibrary.Entry e) => Score(e.Average, e.VoteCount)).ThenByDescending(MapShowcase).ThenByDescending((WorkshopLibrary.Entry e) => e.Modified), 
        };
    }

    static bool MapHasThumb(WorkshopLibrary.Entry e)
    {
        // A local thumbnail or a non-zero ThumbStamp is enough. Otherwise the remote HasThumb flag
        // decides, and a map without a Remote counts as having no thumbnail.
        if (!(e.Thumb != null) && e.ThumbStamp == 0)
        {
            return e.Remote?.HasThumb == true;
        }

        return true;
    }

    static bool MapLooksTest(WorkshopLibrary.Entry e)
    {
        // The TestWord pattern is tried on the title first and then on the Id. A null in either is
        // treated as an empty string.
        if (!TestWord.IsMatch(e.Title ?? ""))
        {
            return TestWord.IsMatch(e.Id ?? "");
        }

        return true;
    }

    static int MapShowcase(WorkshopLibrary.Entry e)
    {
        // The score ranges from -2 to 3. A downloaded map with a thumbnail and a 25-character
        // description, but with a title that matches TestWord, scores 2 + 1 - 2 = 1.
        int score = 0;
        if (e.OnlineOnly || e.Downloaded || e.Online != null || e.Remote != null)
        {
            score += 2;
        }

        if (MapHasThumb(e) && (e.Description ?? "").Trim().Length >= 20)
        {
            score++;
        }

        if (MapLooksTest(e))
        {
            score -= 2;
        }

        return score;
    }

    private static bool MapOwnOnline(WorkshopLibrary.Entry e)
    {
        // True only for a map kept in a local folder (not online-only, not downloaded, Dir set)
        // that also has an Online record.
        if (!e.OnlineOnly && !e.Downloaded && e.Dir != null)
        {
            return e.Online != null;
        }

        return false;
    }

    private string DownloadedLabel
    {
        get
        {
            return Loc.Tr("HERUNTERGELADEN", "DOWNLOADED");
        }
    }

    bool MapMatches(WorkshopLibrary.Entry e)
    {
        // Each filter set only takes effect when it is non-empty. Excluded categories are checked
        // first, so an exclusion wins over an inclusion of the same category.
        FilterState mapFilter = this._mapFilter;
        if (mapFilter.CatOut.Count > 0 && InCat(mapFilter.CatOut, e))
        {
            return false;
        }

        if (mapFilter.Cat.Count > 0 && !InCat(mapFilter.Cat, e))
        {
            return false;
        }

        if (mapFilter.Diff.Count > 0 && !mapFilter.Diff.Contains(e.Difficulty))
        {
            return false;
        }

        // Tag filtering is an AND: the map needs every selected tag, compared without regard to
        // case.
        if (mapFilter.Tags.Count > 0 && !mapFilter.Tags.All((string t) => e.Tags.Contains(t, StringComparer.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (mapFilter.Origins.Count > 0)
        {
            // Each map falls into exactly one origin. A local map with an Online record also
            // passes an "online" filter through MapOwnOnline.
            string origin = (e.OnlineOnly ? "online" : (e.Downloaded ? "download" : MapLocal));
            if (!mapFilter.Origins.Contains(origin) && !(mapFilter.Origins.Contains("online") && MapOwnOnline(e)))
            {
                return false;
            }
        }

        string query = _search.Trim();
        // The trimmed query is a case-insensitive substring match on title, author, description,
        // raw and display category, Id or any tag. An empty query lets every map through.
        if (query.Length > 0 && !Has(e.Title, query) && !Has(e.Author, query) && !Has(e.Description, query) && !Has(e.Category, query) && !Has(WorkshopLibrary.DisplayCategory(e.Category), query) && !Has(e.Id, query) && !e.Tags.Any((string t) => Has(t, query)))
        {
            return false;
        }

        return true;
    }

    static bool InCat(ICollection<string> set, WorkshopLibrary.Entry e)
    {
        // Biome maps also match the BiomeCat pseudo-category, whatever their own Category is.
        return set.Contains(e.Category) || (e.IsBiome && set.Contains(BiomeCat));
    }

    static bool Has(string s, string q)
    {
        // Null or empty fields never match.
        return !string.IsNullOrEmpty(s) && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    void BrowseMaps(Action<FilterState> setup)
    {
        // The filter is cleared before setup runs, so each browse link starts from just its own
        // sort or category. History is pushed before the section, page, selection and scroll
        // change.
        Later(delegate
        {
            _mapFilter.Clear();
            setup?.Invoke(_mapFilter);
            PushHistory();
            _section = Section.Maps;
            _page = Page.Browse;
            _map = null;
            _asset = null;
            _scroll = Vector2.zero;
        });
    }

    float DrawMapHome(float x, float y, float w)
    {
        // Returns the y just below the last element drawn, so the caller can stack further content
        // under the page.
        y += OnlineStatusLine(x, y, w, "map");
        List<WorkshopLibrary.Entry> mapsAll = MapsAll;
        if (mapsAll.Count == 0)
        {
            // The empty state offers the create-map button only when Workshop and CanDepart are
            // set and GuestView is not; otherwise a null label is passed.
            y += Empty(x, y, w, Icon.Map, Loc.Tr("Noch keine Karten", "No maps yet"), Workshop ? Loc.Tr("Leg deine erste Karte an – der Assistent fragt nur das Nötigste und bringt dich danach direkt in den Editor.", "Create your first map – the wizard asks only what it needs and then takes you straight into the editor.") : Loc.Tr("Karten kommen in den Ordner „maps“ des Mods.", "Maps go into the mod’s “maps” folder."), (Workshop && CanDepart && !GuestView) ? Loc.Tr("Karte erstellen", "Create map") : null, StartWizard);
            return y;
        }

        ViewCache<WorkshopLibrary.Entry> mapHomeView = _mapHomeView;
        // Everything in this block is rebuilt only when the cache reports stale for this view key.
        // On other frames the stored lists are drawn as they are.
        if (mapHomeView.Stale(ViewKey(null, 201)))
        {
            // Featured candidates need a thumbnail, a trimmed description of at least 20
            // characters and no test-like name. They are sorted as Popular, then reordered by
            // MapShowcase, and at most 6 are kept.
            List<WorkshopLibrary.Entry> featured = SortMaps(mapsAll.Where((WorkshopLibrary.Entry e) => MapHasThumb(e) && (e.Description ?? "").Trim().Length >= 20 && !MapLooksTest(e)), Sort.Popular)
                                                .OrderByDescending(MapShowcase).Take(6).ToList();
            if (featured.Count == 0)
            {
                // If no map qualifies, the six most popular maps of all are used instead.
                featured = SortMaps(mapsAll, Sort.Popular).Take(6).ToList();
            }

            mapHomeView.Lists["featured"] = Featured("map", mapsAll, featured, (WorkshopLibrary.Entry e) => e.Remote, 6);
            mapHomeView.Lists["popular"] = SortMaps(mapsAll, Sort.Popular).Take(6).ToList();
            mapHomeView.Lists["newest"] = SortMaps(mapsAll, Sort.Newest).Take(6).ToList();
            mapHomeView.Lists["updated"] = SortMaps(mapsAll, Sort.Updated).Take(6).ToList();
            // Maps with an empty category are left out. Categories are grouped without regard to
            // case and ordered by map count, and each tuple holds the key, its display name and
            // the count.
            List<(string, string, int)> categories = (from g in mapsAll.Where((WorkshopLibrary.Entry e) => e.Category.Length > 0).GroupBy((WorkshopLibrary.Entry e) => e.Category, StringComparer.OrdinalIgnoreCase)
                                                           orderby g.Count() descending
                                                           select (g.Key, WorkshopLibrary.DisplayCategory(g.Key), g.Count())).ToList();
            int biomeCount = mapsAll.Count((WorkshopLibrary.Entry e) => e.IsBiome);
            if (biomeCount > 0)
            {
                // Any group whose key equals BiomeCat is replaced by one counting every IsBiome
                // map, and that group goes at the end of the list.
                categories.RemoveAll(((string, string, int) c) => string.Equals(c.Item1, BiomeCat, StringComparison.OrdinalIgnoreCase));
                categories.Add((BiomeCat, BiomeCat, biomeCount));
            }

            mapHomeView.Extra = categories;
        }

        y += MapHero(x, y, w, mapHomeView.List("featured")) + 36f;
        y += Strip(x, y, w, Loc.Tr("Beliebt", "Popular"), Loc.Tr("von der Gemeinschaft hoch bewertet", "rated highly by the community"), mapHomeView.List("popular"), MapCard, delegate
        {
            BrowseMaps(delegate (FilterState f)
            {
                f.Sort = Sort.Popular;
            });
        });
        y += Strip(x, y, w, Loc.Tr("Neu", "New"), Loc.Tr("frisch angelegt", "freshly created"), mapHomeView.List("newest"), MapCard, delegate
        {
            BrowseMaps(delegate (FilterState f)
            {
                f.Sort = Sort.Newest;
            });
        });
        y += Strip(x, y, w, Loc.Tr("Zuletzt aktualisiert", "Recently updated"), Loc.Tr("gerade noch im Editor", "just out of the editor"), mapHomeView.List("updated"), MapCard, delegate
        {
            BrowseMaps(delegate (FilterState f)
            {
                f.Sort = Sort.Updated;
            });
        });
        List<(string, string, int)> tiles = (List<(string, string, int)>)mapHomeView.Extra;
        if (tiles.Count > 0)
        {
            y += SectionTitle(x, y, w, Loc.Tr("Kategorien", "Categories"), Loc.Tr("stöbern nach Art", "browse by type")) + 12f;
            y += CategoryTiles(x, y, w, tiles, delegate (string key)
            {
                BrowseMaps(delegate (FilterState f)
                {
                    f.Cat.Add(key);
                });
            }) + 20f;
        }

        return y;
    }
}
}
