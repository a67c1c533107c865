using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using Player = Garmeza.Gui.Media.Player;
using Types = Garmeza.Gui.Settings.FileKind;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    List<MenuItem> TrackRows()
    {
        // The rows are rebuilt from scratch, so Retick only ever touches the rows of the menu now
        // shown.
        _trackRows.Clear();
        var names = TrackNames.For(_trackSaid, _timeline.LaneCount);
        var rows = new List<MenuItem>();
        for (int lane = 0; lane < names.Count; lane++)
        {
            var label = new Avalonia.Controls.TextBlock
            {
                Text = names[lane],
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                MaxWidth = 320,
            };
            var tick = Icons.Ink("\uE460", 13, null);
            tick.Margin += new Thickness(16, 0, 0, 0);
            Avalonia.Controls.Grid.SetColumn(tick, 1);
            var row = new MenuItem
            {
                StaysOpenOnClick = true,
                Header = new Avalonia.Controls.Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 0, -24, 0),
                    Children = { label, tick },
                },
                Tag = tick,
            };
            // A track whose sound could not be read cannot be put back on. The fuller
            // name is offered where it would otherwise be cut off.
            if (lane >= _trackSaid!.Count || _trackSaid[lane].Plays)
            {
                if (label.Text.Length > 40)
                {
                    ToolTip.SetTip(row, names[lane]);
                }
            }
            else
            {
                row.IsEnabled = false;
                ToolTip.SetShowOnDisabled(row, true);
                ToolTip.SetTip(row, Language.Of("Windows could not play this track's sound."));
            }
            // The lane is copied into its own variable so each row's click flips that row's lane.
            int heard = lane;
            row.Click += (_, _) => FlipTrack(heard);
            rows.Add(row);
            // Each row keeps its lane beside it so Retick can set the tick without reading the
            // label.
            _trackRows.Add((row, lane));
        }

        // Ticks are set once all rows exist; a muted lane shows its tick fully transparent.
        Retick();
        return rows;
    }

    void FlipTrack(int lane)
    {
        // Only a lane the timeline has can be flipped, and only while the tracks menu is wanted;
        // any other call does nothing.
        if (!TracksWanted || lane < 0 || lane >= _timeline.LaneCount)
        {
            return;
        }

        bool mute = !_timeline.IsMuted(lane);
        // The last heard lane cannot be muted, and a track whose sound could not be read
        // cannot be put back on.
        bool oneTooMany = mute && Enumerable.Range(0, _timeline.LaneCount)
            .Count(other => !_timeline.IsMuted(other)) <= 1;
        // A lane past the end of the read track list is taken as playable, so it can still be put
        // back on.
        bool cannotHear = !mute && lane < _trackSaid!.Count && !_trackSaid[lane].Plays;
        if (oneTooMany || cannotHear)
        {
            return;
        }

        // The audio choice and the ticks follow the mute, so each reads the new state rather than
        // the old one.
        _timeline.SetMuted(lane, mute);
        ChooseAudio();
        Retick();
        TracksFlippedForTest++;
    }

    void Retick()
    {
        foreach (var (row, lane) in _trackRows)
        {
            var tick = (Avalonia.Controls.Control)row.Tag!;
            tick.Opacity = _timeline.IsMuted(lane) ? 0 : 1;
        }
    }

    Avalonia.Controls.MenuItem MakeTracksItem()
    {
        var item = new Avalonia.Controls.MenuItem { IsVisible = false };
        Says(() => item.Header = Language.Of("Audio tracks"));
        _tracksItem = item;
        return item;
    }

    void ReadyTracksItem()
    {
        if (_tracksItem is null)
        {
            return;
        }

        _tracksItem.IsVisible = TracksWanted;
        _tracksItem.ItemsSource = TracksWanted ? TrackRows() : null;
    }

    void ShowTracksKeys()
    {
        if (_tracksKey is null)
        {
            return;
        }

        FitTransport();
    }

    void TakeTrackNames(IReadOnlyList<AudioTrackSaid> said)
    {
        _trackSaid = said;
        _trackRows.Clear();

        int lanes = _timeline.LaneCount;
        var whitened = Enumerable.Range(0, lanes).Where(lane => _timeline.IsWhitened(lane)).ToList();
        // When reviewing and every lane that would be heard is muted, those lanes are muted again
        // and the first lane still unmuted is heard instead. Nothing changes when no lane is
        // unmuted.
        if (Reviewing && whitened.Count > 0 && !whitened.Any(lane => !_timeline.IsMuted(lane)))
        {
            // A result of -1 means every lane is muted, and then nothing is moved.
            int unmuted = Enumerable.Range(0, lanes).FirstOrDefault(lane => !_timeline.IsMuted(lane), -1);
            if (unmuted >= 0)
            {
                foreach (int was in whitened)
                {
                    _timeline.SetMuted(was, true);
                }

                _timeline.SetMuted(unmuted, false);
            }
        }

        // Whether none of the tracks she would hear can be played; that is told once.
        _soundUnplayed = lanes > 0
            && Enumerable.Range(0, lanes).Where(lane => _timeline.IsWhitened(lane)).All(lane => lane < _trackSaid!.Count && !_trackSaid[lane].Plays);
        // A new set of names allows the warning to be told once more.
        _soundSaid = false;
        ShowTracksKeys();
        SayTheLanes();
    }

    /// <summary>
    /// Gives the timeline the name of the track on each lane, again whenever the texts are said
    /// again. A lane whose track has no known name gets none.
    /// </summary>
    void SayTheLanes()
    {
        // The method adds itself to the said texts only the first time, so a new language renames
        // the lanes once instead of once per call.
        if (!_lanesSaidFollowed)
        {
            _lanesSaidFollowed = true;
            _said.Add(SayTheLanes);
        }

        _timeline.SayLanes(Enumerable.Range(0, _timeline.LaneCount).Select(lane =>
        {
            int track = TrackOfLane(lane);
            // The name comes from the track the lane holds, not from the lane's own number. Once
            // lanes are swapped, lane 0 holding track 2 is named after track 2.
            return track >= _trackSaid!.Count ? null : TrackNames.Said(_trackSaid[track]);
        }).ToArray());
    }

    void SayUnplayedSound()
    {
        if (!_soundUnplayed || _still || _soundSaid)
        {
            return;
        }

        _soundSaid = true;
        Notice?.Invoke(new Notice
        {
            Title = Language.Of("Windows could not play this video's sound."),
            Tone = NoticeTone.Problem,
        });
    }

    /// <summary>Silences the player's tracks that no lane holds.</summary>
    void QuietPastTheLanes(ClipInfo info)
    {
        // Nothing is silenced while reviewing, for a still, or for the joined clip, so every track
        // can still be heard there.
        if (Reviewing || _player is null || _still || _together is not null && IsTheJoin(_path))
        {
            return;
        }

        var kept = Enumerable.Range(0, _timeline.LaneCount).Select(TrackOfLane).ToHashSet();
        // If the clip has 4 tracks and the lanes hold tracks 0 and 2, tracks 1 and 3 are set to
        // level 0.
        for (int track = 0; track < info.AudioTracks; track++)
        {
            if (!kept.Contains(track))
            {
                _player.SetLevel(track, 0);
            }
        }
    }

    /// <summary>The track a lane holds under the current arrangement.</summary>
    int TrackOfLane(int lane) => lane >= 0 && lane < _laneTracks.Length ? _laneTracks[lane] : lane;

    /// <summary>True when no track sits anywhere but where the clip has it.</summary>
    bool LanesAsTheFile => _laneTracks.Select((track, lane) => track == lane).All(same => same);

    /// <summary>True when the clip has more tracks than lanes, so a lane can be given another track.</summary>
    bool LanesToSwap =>
        !Reviewing && !_still
        && _info is { } clip && _timeline.LaneCount > 0 && clip.AudioTracks > _timeline.LaneCount
        && (_together is null || !IsTheJoin(_path));

    /// <summary>Takes each lane back to the track the clip has there, naming the lanes that moved back.</summary>
    void LanesAsOpened()
    {
        // Nothing moved, so only the arrangement is cleared; no renaming or waveform reading is
        // needed.
        if (LanesAsTheFile)
        {
            _laneTracks = Array.Empty<int>();
            return;
        }

        var was = _laneTracks;
        // The arrangement is cleared before the lanes are named, so SayTheLanes reads each lane's
        // own track.
        _laneTracks = Array.Empty<int>();
        SayTheLanes();
        for (int lane = 0; lane < Math.Min(was.Length, _timeline.LaneCount); lane++)
        {
            if (was[lane] != lane)
            {
                _timeline.RenameLane(lane, TrackNames.Numbered(lane));
            }
        }

        if (_info is { } clip && _path is { Length: > 0 } file && !Reviewing)
        {
            // Only lanes whose track changed get their waveform read again.
            var back = Enumerable.Range(0, was.Length).Where(lane => was[lane] != lane).ToArray();
            ReadWaveformsLater(file, clip, _shown, back);
            QuietPastTheLanes(clip);
        }
    }

    /// <summary>The clip's tracks, ticked against the track on the lane the menu was opened for.</summary>
    ContextMenu LaneMenu()
    {
        var rows = new List<MenuItem>();
        if (_info is { } clip)
        {
            var names = TrackNames.For(_trackSaid, clip.AudioTracks);
            int lane = _menuLane;
            for (int track = 0; track < names.Count; track++)
            {
                var tick = Icons.Ink("\uE460", 13, null);
                tick.Margin += new Thickness(16, 0, 0, 0);
                // The tick marks the track this lane holds now, taken through the arrangement.
                tick.Opacity = TrackOfLane(lane) == track ? 1 : 0;
                Avalonia.Controls.Grid.SetColumn(tick, 1);
                var row = new MenuItem
                {
                    Header = new Avalonia.Controls.Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new Avalonia.Controls.TextBlock
                            {
                                Text = names[track],
                                VerticalAlignment = VerticalAlignment.Center,
                                MaxWidth = 320,
                                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                            },
                            tick,
                        },
                        Margin = new Thickness(0, 0, -24, 0),
                    },
                };
                // A track whose sound could not be read is offered disabled, with the reason.
                if (track < _trackSaid!.Count && !_trackSaid[track].Plays)
                {
                    row.IsEnabled = false;
                    ToolTip.SetShowOnDisabled(row, true);
                    ToolTip.SetTip(row, Language.Of("Windows could not play this track's sound."));
                }

                // The track is copied so each row plays its own track on the lane the menu was
                // opened for.
                int picked = track;
                row.Click += (_, _) => PlayOnLane(lane, picked);
                rows.Add(row);
            }
        }

        var menu = new ContextMenu { ItemsSource = rows };
        // Whatever closes it gives the timeline back its own menu.
        menu.Closed += (_, _) =>
        {
            // -1 marks that no lane's menu is open.
            _menuLane = -1;
            _timeline.ContextMenu = PieceMenu();
        };
        return menu;
    }

    /// <summary>
    /// A lane sounds the track picked for it. If that track was on another lane, that lane takes
    /// this lane's track in exchange.
    /// </summary>
    void PlayOnLane(int lane, int track)
    {
        // A call that would change nothing, is out of range, or comes while lanes cannot be
        // swapped returns without touching the lanes.
        if (!LanesToSwap || _info is not { } clip || lane < 0 || lane >= _timeline.LaneCount
            || track < 0 || track >= clip.AudioTracks || TrackOfLane(lane) == track)
        {
            return;
        }

        var after = Enumerable.Range(0, _timeline.LaneCount).Select(TrackOfLane).ToArray();
        // If the picked track is already on another lane, that lane takes this lane's old track,
        // so no track ends up on two lanes. Lanes [0,1] with track 1 picked for lane 0 give [1,0].
        int strolls = Array.IndexOf(after, track);
        if (strolls >= 0)
        {
            after[strolls] = after[lane];
        }

        // This is written after the swap so the other lane received the old value of this lane
        // first.
        after[lane] = track;
        _laneTracks = after;
        int[] touched = strolls >= 0 ? new[] { lane, strolls } : new[] { lane };
        foreach (int changed in touched)
        {
            _timeline.RenameLane(changed, TrackNames.Numbered(after[changed]));
        }

        // Heard, and its waveforms read again for the tracks the lanes now hold.
        _timeline.SetMuted(lane, false);
        SayTheLanes();
        ReadWaveformsLater(_path!, clip, _shown, touched);
        QuietPastTheLanes(clip);
        LanesHeard();
        LanesSwappedForTest++;
    }

    /// <summary>Puts a clip's lanes on the given tracks in one go.</summary>
    void PlayOnLanes(int[]? tracks)
    {
        // The whole arrangement is refused unless it has one track per lane, every track is within
        // the clip, and no track repeats.
        if (tracks is null || !LanesToSwap || _info is not { } clip || tracks.Length != _timeline.LaneCount
            || tracks.Any(track => track < 0 || track >= clip.AudioTracks)
            || tracks.Distinct().Count() != tracks.Length)
        {
            return;
        }

        // The lanes whose track changes are found before the arrangement is replaced, so a lane
        // taken back to its own track is named and read again too.
        int[] touched = Enumerable.Range(0, tracks.Length).Where(lane => tracks[lane] != TrackOfLane(lane)).ToArray();
        // A copy is kept, so later changes to the caller's array do not move the lanes.
        _laneTracks = tracks.ToArray();
        foreach (int changed in touched)
        {
            _timeline.RenameLane(changed, TrackNames.Numbered(tracks[changed]));
        }

        SayTheLanes();
        ReadWaveformsLater(_path!, clip, _shown, touched);
        QuietPastTheLanes(clip);
    }

    /// <summary>How many swaps reached the lanes since the page was built, for a test that waits on one it did not call itself.</summary>
    public int LanesSwappedForTest { get; private set; }

    /// <summary>How many tracks were flipped since the page was built, for a test that waits on one it did not call itself.</summary>
    public int TracksFlippedForTest { get; private set; }

    /// <summary>Whether an overlay is shown in the given shape.</summary>
    bool ShownOn(int which, bool portrait)
    {
        // -4 is captions, -3 the webcam, and every other value the inputs.
        switch (which)
        {
            case SaidPiece:
                return _timeline.CaptionsShownOn(portrait);
            case WebcamPiece:
                return _timeline.WebcamShownOn(portrait);
            default:
                return _timeline.InputsShownOn(portrait);
        }
    }

    /// <summary>Whether the webcam is shown in the shape on screen.</summary>
    bool WebcamOnMain => _timeline.WebcamShownOn(MainIsPortrait);

    /// <summary>Turns an overlay on or off in one shape only.</summary>
    void FlipShown(int which, bool portrait)
    {
        // Only the given shape flips; the other shape keeps what it had.
        SetShown(which, ShownEach(which).With(portrait, !ShownOn(which, portrait)));
    }

    /// <summary>
    /// The timeline's eye turns an overlay off in every shape, when it is seen in one; when it
    /// is seen nowhere, it comes back on in the seen shapes where it started off.
    /// </summary>
    void FlipEye(int which)
    {
        // Only shapes that can be seen count, meaning the one on screen, or both when the other is
        // wanted.
        bool seen = VersionSeen(false) && ShownOn(which, false) || VersionSeen(true) && ShownOn(which, true);
        if (!seen)
        {
            var first = ShownAtFirst(which);
            // In shapes that are unseen or started on, null is set, which leaves them as they are.
            // Only seen shapes that started off are turned back on.
            bool? Again(bool portrait) => VersionSeen(portrait) && first.On(portrait) == false ? true : null;
            SetShown(which, new Timeline.ShownOn(Again(false), Again(true)));
            return;
        }

        SetShown(which, new Timeline.ShownOn(false, false));
    }

    bool VersionSeen(bool portrait) => portrait == MainIsPortrait || OtherWanted;

    Timeline.ShownOn ShownEach(int which) => which switch
    {
        SaidPiece => _timeline.CaptionsShown,
        WebcamPiece => _timeline.WebcamShown,
        _ => _timeline.InputsShown,
    };

    Timeline.ShownOn ShownAtFirst(int which) => which switch
    {
        SaidPiece => _timeline.CaptionsShownAtFirst,
        WebcamPiece => _timeline.WebcamShownAtFirst,
        _ => _timeline.InputsShownAtFirst,
    };

    void SetShown(int which, Timeline.ShownOn shown)
    {
        switch (which)
        {
            case SaidPiece:
                _timeline.CaptionsShown = shown;
                break;
            case WebcamPiece:
                _timeline.WebcamShown = shown;
                // The presses are arranged again when the webcam changes, since their place can
                // depend on it.
                ArrangePresses();
                break;
            default:
                _timeline.InputsShown = shown;
                break;
        }

        OverlayChanged();
        if (which == WebcamPiece)
        {
            ShowWebcamKey();
            ShowTheWebcamAgain();
        }
        else if (which == PressesPiece) ShowInputsKey();
    }

    /// <summary>
    /// A check row for each shape, turning the overlay on or off in that shape only; the key is
    /// shown on the row for the shape on screen.
    /// </summary>
    IEnumerable<Control> ShownRows(int which, KeyGesture? key = null)
    {
        foreach (bool portrait in new[] { false, true })
        {
            var rowItem = new MenuItem
            {
                Header = Language.Of(portrait ? "Show on portrait" : "Show on landscape"),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = ShownOn(which, portrait),
                InputGesture = portrait == MainIsPortrait ? key : null,
            };
            rowItem.Click += (_, _) => FlipShown(which, portrait);
            yield return rowItem;
        }
    }

    /// <summary>Whatever reading or fitting asked inside runs on the shape it is about, and goes back after.</summary>
    T OnVersion<T>(bool portrait, Func<T> ask)
    {
        // Only a portrait question asked while the timeline shows landscape needs the other shape;
        // every other question runs as it is.
        if (!portrait || _timeline.IsPortrait)
        {
            return ask();
        }

        // The flag is raised only for the other shape, and the finally lowers it even when the
        // question throws.
        _otherShape = true;
        try
        {
            return _timeline.OnShape(OtherAspect, ask);
        }
        finally
        {
            _otherShape = false;
        }
    }

    /// <summary>The box an overlay takes at the current position, or none.</summary>
    Avalonia.Rect? BoxOf(int which) => which switch
    {
        WebcamPiece => WebcamBoxAt(_timeline.Position)?.Box,
        SaidPiece => SaidBoxAt(_timeline.Position),
        PressesPiece => PressesBoxAt(_timeline.Position)?.Box,
        _ => null,
    };

    /// <summary>
    /// Clears an overlay's remembered place and returns what puts it back, or none when there was
    /// nothing to clear.
    /// </summary>
    Action? ForgetPlace(int which)
    {
        // With no settings loaded there is no place to forget, so null is returned and the reset
        // row stays disabled.
        if (_recentSettings is not { } memory)
        {
            return null;
        }

        switch (which)
        {
            case WebcamPiece:
                if (_timeline.WebcamPlaceHere is not { } webcamKept)
                {
                    return null;
                }

                _timeline.WebcamPlaceHere = null;
                return () => _timeline.WebcamPlaceHere = webcamKept;
            case SaidPiece:
                // With a known frame aspect the place kept for the frame is cleared. Otherwise the
                // caption's own words are set back to the remembered ones.
                if (_timeline.FrameAspect > 0)
                {
                    if (_timeline.CaptionsPlaceHere is not { } kept)
                    {
                        return null;
                    }

                    _timeline.CaptionsPlaceHere = null;
                    return () => _timeline.CaptionsPlaceHere = kept;
                }

                if (_timeline.CaptionsOwn is not { } own)
                {
                    return null;
                }

                var parsedOwn = CaptionsChoices.ParseWords(own);
                var remembered = CaptionsChoices.ParseWords(
                    new CaptionsChoices(memory, null).OwnWords(keys: null));
                // Only position and scale words go back. When none differ there was nothing to
                // clear, so null is returned.
                if (!StartAgain(parsedOwn, remembered, "left", "bottom", "scale"))
                {
                    return null;
                }

                _timeline.CaptionsOwn = new CaptionsChoices(memory, parsedOwn).OwnWords(keys: null);
                return () => _timeline.CaptionsOwn = own;
            case PressesPiece:
                if (_timeline.FrameAspect > 0)
                {
                    if (_timeline.InputsPlaceHere is not { } kept)
                    {
                        return null;
                    }

                    _timeline.InputsPlaceHere = null;
                    return () => _timeline.InputsPlaceHere = kept;
                }

                if (_timeline.InputsOwn is not { } inputsOwn)
                {
                    return null;
                }

                var parsedInputs = OverlayChoices.ParseWords(inputsOwn);
                // The inputs go back to how the clip starts at the current position, not to a
                // remembered setting.
                var start = OwnToBegin(ClipAt(_timeline.Position));
                if (!StartAgain(parsedInputs, start, "left", "bottom", "pitch"))
                {
                    return null;
                }

                _timeline.InputsOwn = new OverlayChoices(memory, parsedInputs).Words(keys: null);
                return () => _timeline.InputsOwn = inputsOwn;
            default:
                return null;
        }
    }

    /// <summary>Sets the given keys back to their remembered words, changing nothing it already has; says whether it changed one.</summary>
    static bool StartAgain(Dictionary<string, string> own, IReadOnlyDictionary<string, string> start, params string[] keys)
    {
        bool changed = false;
        foreach (string key in keys)
        {
            // A missing key counts as null, so a key only in the start words is added and a key
            // only in own is removed.
            string? was = own.TryGetValue(key, out string? value) ? value : null;
            string? intended = start.TryGetValue(key, out string? remembered) ? remembered : null;
            if (was == intended)
            {
                continue;
            }

            changed = true;
            if (intended is null)
            {
                own.Remove(key);
                continue;
            }

            own[key] = intended;
        }

        return changed;
    }

    /// <summary>The box it takes with its remembered place cleared and nothing being dragged.</summary>
    Avalonia.Rect? StartsAt(int which)
    {
        (Avalonia.Rect?, (int Kind, double X, double Y, double? Side, bool On)?, (double X, double Y, double? Side, bool On)?) asked = (_webcamMoving, _pressesMoving, _saidMoving);
        _webcamMoving = null;
        _pressesMoving = null;
        _saidMoving = null;
        var put = ForgetPlace(which);
        try
        {
            return BoxOf(which);
        }
        finally
        {
            // Puts back the place and whatever was being dragged.
            put?.Invoke();
            (_webcamMoving, _pressesMoving, _saidMoving) = asked;
        }
    }

    /// <summary>Where an overlay would start in the given shape, on a page that does not only review.</summary>
    Avalonia.Rect? HomeFor(int which, bool portrait)
    {
        bool narrowOnly = which is >= SaidPiece and <= PressesPiece && !Reviewing;
        return narrowOnly ? OnVersion(portrait, () => StartsAt(which)) : null;
    }

    MenuItem ResetRow(int which, bool portrait)
    {
        var reset = new MenuItem { Header = Language.Of("Reset position") };
        // Whether a reset is offered is found by clearing the place and putting it back at once;
        // it is enabled only if something was cleared.
        reset.IsEnabled = OnVersion(portrait, () =>
        {
            var undone = ForgetPlace(which);
            undone?.Invoke();
            return undone is not null;
        });
        reset.Click += (_, _) => ResetPlace(which, portrait);
        return reset;
    }

    /// <summary>Clears an overlay's remembered place in the given shape.</summary>
    void ResetPlace(int which, bool portrait)
    {
        if (portrait && !_timeline.IsPortrait)
        {
            // The forgetting is kept on the other shape, unlike OnVersion, which only reads it.
            _timeline.KeepOnShape(OtherAspect, () => ForgetPlace(which));
        }
        else
        {
            ForgetPlace(which);
        }

        OverlayChanged();
        if (which == WebcamPiece)
        {
            ShowTheWebcamAgain();
        }
    }

    /// <summary>
    /// The place the open webcam window edits: what it is being dragged to, or the place the clip
    /// shows it at.
    /// </summary>
    Avalonia.Rect? EditWebcamPlace
    {
        get
        {
            // A drag is only used when it belongs to the same shape the window edits.
            var moving = _otherShape == _carriedBeside ? _webcamMoving : null;
            return moving ?? (Reviewing ? null : _timeline.WebcamPlaceHere);
        }
    }

    /// <summary>The game a clip's name reads as one, or nothing where the settings are not known yet.</summary>
    string GameOfClip(int clip)
    {
        var names = OnThePage();
        // An empty name is returned for an unknown clip or settings not loaded yet, and that is
        // not cached.
        if (_recentSettings is not { } model || clip < 0 || clip >= names.Count)
        {
            return "";
        }

        // Each clip name's game is worked out once and cached by that name.
        if (!_gamesOfClips.TryGetValue(names[clip], out var game))
        {
            game = OverlayPlaces.GameOf(names[clip], new[] { Types.Replay, Types.Recording }
                .Select(kind => FileKinds.FolderFor(model, kind)));
            _gamesOfClips[names[clip]] = game;
        }

        return game;
    }
}
