using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;

namespace SelsaRa.App.ViewModels;

/// <summary>
/// Makes the remote's buttons (Play/Select, Back/Menu, Scroll Up/Down, Vol, FoxFusion, Mute,
/// the decoys and motion) do something when you click them in the editor: browse the unit's
/// sounds, open its settings screens, and add or adjust steps through the editor's own methods.
/// <b>FoxFusion</b> is a screen of its own (Sound One with its pitch / Mute / Volume, Sound Two
/// to the right), entered with the FoxFusion button and left with Back/Menu; holding that
/// button turns FoxFusion off.
/// </summary>
public sealed partial class RemoteRecorderViewModel : ObservableObject, IDisposable
{
    private const int DefaultVolume = 5;
    private const int VisibleRows = 9;
    private const string MenuTitle = "Menu";
    private const string SoundsTitle = "Sounds";
    private const int MaxSteps = SolraNexTimeline.MaxSteps;
    private const int MinVolume = ScriptCommand.MinVolume;
    private const int MaxVolume = ScriptCommand.MaxVolume;
    private const int MinPitch = PitchLimits.Min;
    private const int MaxPitch = PitchLimits.Max;
    private const string FoxRateNormalisedMessage = "Also set the rate to Med (3) just before it, so it runs at a known speed.";

    private static readonly IReadOnlyList<BrowseNode> EntryItems = new[] { new BrowseNode(SoundsTitle, null, null, IsSoundsEntry: true) };
    private static readonly IBrush SoundOneAccent = new SolidColorBrush(Color.Parse("#FFB52E"));
    private static readonly IBrush SoundTwoAccent = SoundOneAccent;
    private static readonly IReadOnlyList<FoxFusionSegment> Segments = BuildSegments();

    private readonly SolraNexEditorViewModel editor;
    private readonly IPlaylistService playlists;
    private readonly ISettingsService? settingsService;

    private ConnectedDevice? device;
    private IReadOnlyList<BrowseNode>? sounds;
    private string? soundsKey;

    private readonly Stack<(IReadOnlyList<BrowseNode> Items, int Selected, string Title)> stack = new();
    private IReadOnlyList<BrowseNode> items = EntryItems;
    private int selected;
    private string title = MenuTitle;

    /* ---------- the settings screen ---------- */

    private ScreenMode screen;
    private int screenIndex;
    private RemoteSettingsScreen? openScreen;
    private int rowIndex;
    private bool editing;
    private string? editValue;

    private bool loading;

    /// <summary>Invalidates a reveal of a sound that was started before the screen was reset.</summary>
    private int generation;
    private int volumeStep = 1;

    /// <summary>Set when the sounds list was opened from the FoxFusion screen, so picking a sound goes back to it.</summary>
    private bool pickingForFoxFusion;

    /// <summary>Set by a long press of FoxFusion, so the click that ends it does nothing.</summary>
    private bool foxFusionLongPressed;

    public ObservableCollection<RemoteButtonViewModel> Buttons { get; } = new();
    public ObservableCollection<RemoteScreenRow> Rows { get; } = new();

    [ObservableProperty]
    private RemoteFace? face;

    [ObservableProperty]
    private Bitmap? image;

    /// <summary>Whether the FoxFusion screen is open (it replaces the sounds list).</summary>
    [ObservableProperty]
    private bool isFoxFusionView;

    /// <summary>Sound 1's part of the FoxFusion screen: its pitch, Mute and Volume.</summary>
    [ObservableProperty]
    private FoxFusionPanel panelOne = null!;

    /// <summary>Sound 2's part of the FoxFusion screen, drawn to the right of it.</summary>
    [ObservableProperty]
    private FoxFusionPanel panelTwo = null!;

    /// <summary>
    /// Whether the unit's FoxFusion is on. The first press of the FoxFusion button turns it on;
    /// holding the button turns it off.
    /// </summary>
    [ObservableProperty]
    private bool isFoxFusionOn;

    /// <summary>Whether the sound the screen is showing is muted.</summary>
    [ObservableProperty]
    private bool screenMuted;

    [ObservableProperty]
    private string screenHeader = string.Empty;

    /// <summary>What the screen is showing right now (the sounds list, a folder, FoxFusion or a settings screen).</summary>
    [ObservableProperty]
    private string screenTitle = string.Empty;

    [ObservableProperty]
    private string screenCounter = string.Empty;

    [ObservableProperty]
    private string screenFooterLeft = string.Empty;

    [ObservableProperty]
    private string screenFooterRight = string.Empty;

    /// <summary>The state line shown over the display.</summary>
    [ObservableProperty]
    private string guideText = string.Empty;

    /// <summary>
    /// What a press just did, or would have done. Shown in the panel rather than as a
    /// dialog so it can say "nothing was added" without being noisy.
    /// </summary>
    [ObservableProperty]
    private string? message;

    public RemoteRecorderViewModel(SolraNexEditorViewModel owner, IPlaylistService playlistService, ISettingsService? settingsService = null)
    {
        editor = owner;
        playlists = playlistService;
        this.settingsService = settingsService;

        // The saved Volume Step is used only when it is one of the row's allowed values; anything
        // else keeps the step of 1.
        if (settingsService is not null && Array.IndexOf(RemoteSettingRow.VolumeStepValues, settingsService.Current.RemoteVolumeStep.ToString(CultureInfo.InvariantCulture)) >= 0)
        {
            volumeStep = settingsService.Current.RemoteVolumeStep;
        }

        // Any change to the steps redraws the screen, because everything shown is replayed from
        // the script.
        owner.Commands.CollectionChanged += OnCommandsChanged;
        owner.PropertyChanged += OnOwnerPropertyChanged;
        Refresh();
    }

    private RemoteSettingsLayout? Settings => device?.Profile.RemoteSettings;

    /// <summary>The sound the screen works on: 2 when the editor's channel is S2, otherwise 1.</summary>
    private int SelectedSoundNumber => string.Equals(editor.SelectedChannel, "S2", StringComparison.OrdinalIgnoreCase) ? 2 : 1;

    public void SetDevice(ConnectedDevice? device)
    {
        this.device = device;
        // A different unit has a different sound list, so the cached one is dropped; its key stays
        // and no longer matches once a list is read again.
        sounds = null;
        ResetBrowse();

        var newFace = device?.Profile.RemoteFace;
        // The image is loaded again only when the face object itself changes.
        if (!ReferenceEquals(newFace, Face))
        {
            Face = newFace;
            Image = newFace is null ? null : LoadAsset(newFace.ImageFileName);
        }

        Buttons.Clear();
        if (newFace is not null)
        {
            var motionName = device?.Profile.RemoteSettings?.MotionName ?? "FoxMotion";
            foreach (var spec in newFace.Buttons)
            {
                var motionHint = spec.Action == RemoteAction.Motion
                    ? motionName + " on / off (this is not the unit's own U1 shortcut)"
                    : null;
                Buttons.Add(new RemoteButtonViewModel(spec, OnButtonAsync, motionHint));
            }
        }

        Refresh();
    }

    /// <summary>Forgets the sound list read from the unit, so it is read again when next opened.</summary>
    public void InvalidateSounds()
    {
        sounds = null;
        soundsKey = null;
        ResetBrowse();
        Refresh();
    }

    public void RefreshIfSoundsChanged()
    {
        // Only a list that was already read is checked against the disk, so nothing is read while
        // no list is cached.
        if (sounds is not null && device is { } current && SoundsKey(current) != soundsKey)
        {
            InvalidateSounds();
        }
    }

    public void OnScriptChanged()
    {
        IsFoxFusionView = false;
        IsFoxFusionOn = false;
        pickingForFoxFusion = false;
        ResetBrowse();
        Message = null;
        Refresh();
    }

    public void RefreshGuide() => Refresh();

    /// <summary>Lets go of the previous unit's remote picture; SetDevice loads the next one.</summary>
    public void Dispose()
    {
        var old = Image;
        Image = null;
        Face = null;
        old?.Dispose();
    }

    /// <summary>
    /// Identifies the unit's sound list as it is on disk (the playlist's size and time, or the
    /// Sounds folder's time), so a change made outside this view can be noticed.
    /// </summary>
    private static string SoundsKey(ConnectedDevice device)
    {
        try
        {
            var playlist = new FileInfo(device.PlaylistPath);
            // A playlist is keyed by its size and time; without one, only the Sounds folder's time
            // is used.
            return playlist.Exists
                ? $"playlist|{playlist.Length}|{playlist.LastWriteTimeUtc.Ticks}"
                : $"folders|{Directory.GetLastWriteTimeUtc(device.SoundsPath).Ticks}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable unit gives a fixed key, so it doesn't trigger repeated rereads while
            // it stays unreadable.
            return "unreadable";
        }
    }

    private static Bitmap? LoadAsset(string fileName)
    {
        Uri uri = new("avares://SelsaRa.App/assets/" + fileName);
        if (!AssetLoader.Exists(uri))
        {
            return null;
        }

        using Stream stream = AssetLoader.Open(uri);
        return new Bitmap(stream);
    }

    private string FooterRight()
    {
        if (!editor.IsRecording)
        {
            return string.Empty;
        }

        return "● " + editor.RecordingElapsedText;
    }

    private void OnCommandsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Refresh();

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(editor.RecordingElapsedText))
        {
            ScreenFooterRight = FooterRight();
            return;
        }

        if (e.PropertyName == nameof(editor.IsRecording))
        {
            Refresh();
            return;
        }

        // AlignToEditedCommand may change the channel, so it runs before the redraw below.
        if (e.PropertyName == nameof(editor.SelectedCommand))
        {
            AlignToEditedCommand();
        }

        if (e.PropertyName is nameof(editor.SelectedChannel) or nameof(editor.SelectedCommand) or nameof(editor.SelectedFileName))
        {
            Refresh();
        }
    }

    /// <summary>
    /// "S1" or "S2" for a command that belongs to one sound, or <c>null</c> for one that
    /// doesn't.
    /// </summary>
    private static string? ChannelOf(ScriptCommand command)
        => string.Equals(command.Identifier, "S1", StringComparison.OrdinalIgnoreCase) ? "S1"
            : string.Equals(command.Identifier, "S2", StringComparison.OrdinalIgnoreCase) ? "S2"
            : null;

    /// <summary>
    /// Selecting a step in the editor puts the screen on the sound it changes, so the Sound One
    /// and Sound Two toggle agrees with the channel that step reads. Only acts while the remote
    /// view is showing, and only moves the toggle when the step names a sound.
    /// </summary>
    private void AlignToEditedCommand()
    {
        // Does nothing when no step is selected or the remote view is hidden, so clicking steps
        // elsewhere never moves this screen.
        if (!editor.IsRemoteViewActive || editor.SelectedCommand is not { } step)
        {
            return;
        }

        var channel = ChannelOf(step);
        if (channel is { } c && !string.Equals(editor.SelectedChannel, c, StringComparison.OrdinalIgnoreCase))
        {
            editor.SelectedChannel = c;
        }

        // A SELECT_SOUND step also moves the sounds list to the sound it loads.
        if (step.Keyword == "SELECT_SOUND" && step.Value is { } assigned)
        {
            _ = RevealSoundAsync(assigned);
        }
    }

    /// <summary>Shows the selected sound's file in the list, or goes back to the top when it has none.</summary>
    private void RevealSelectedSound()
    {
        var (one, two, _, _) = ReadSoundStates();
        var current = SelectedSoundNumber == 2 ? two : one;
        if (current.HasSound && current.SoundPath is { } path)
        {
            _ = RevealSoundAsync(path);
            return;
        }

        ResetBrowse();
    }

    private async Task RevealSoundAsync(string path)
    {
        var request = ++generation;
        try
        {
            if (!await EnsureSoundsAsync() || request != generation || sounds is null || device is not { } dev)
            {
                return;
            }

            var chain = new List<(IReadOnlyList<BrowseNode> Items, int Selected, string Title)>();
            if (!FindChain(sounds, path, dev, SoundsTitle, chain))
            {
                return;
            }

            screen = ScreenMode.Browse;
            openScreen = null;
            CancelEdit();
            stack.Clear();
            // The Menu entry sits at the bottom of the stack so backing out of the top Sounds list
            // returns to it, as it does after opening Sounds by hand.
            stack.Push((EntryItems, 0, MenuTitle));
            // Every list on the path except the last goes on the stack, so Back/Menu climbs out
            // through each folder; the last list becomes the screen itself, with the sound
            // highlighted.
            for (var index = 0; index < chain.Count - 1; index++)
            {
                stack.Push(chain[index]);
            }

            var parent = chain[^1];
            items = parent.Items;
            selected = parent.Selected;
            title = parent.Title;
            Refresh();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Remote View: couldn't show the selected sound", ex);
        }
    }

    private static bool FindChain(IReadOnlyList<BrowseNode> list, string target, ConnectedDevice dev, string listTitle, List<(IReadOnlyList<BrowseNode> Items, int Selected, string Title)> chain)
    {
        for (var index = 0; index < list.Count; index++)
        {
            var item = list[index];
            if (item.IsFolder)
            {
                // The folder's own list and index are pushed before descending and popped again if
                // the sound isn't under it, so on success the chain holds exactly the lists from
                // the top down to the sound.
                chain.Add((list, index, listTitle));
                if (item.Children is { } children && FindChain(children, target, dev, item.Name, chain))
                {
                    return true;
                }

                chain.RemoveAt(chain.Count - 1);
            }
            else if (item.FullPath is not null && string.Equals(dev.ToScriptPath(item.FullPath), target, StringComparison.OrdinalIgnoreCase))
            {
                chain.Add((list, index, listTitle));
                return true;
            }
        }

        return false;
    }

    /// <summary>The last step the screen reads up to: the selected one, or the end while recording or with nothing selected.</summary>
    private int ReviewedStepIndex()
    {
        if (!editor.IsRecording && editor.SelectedCommand is { } step)
        {
            return editor.Commands.IndexOf(step);
        }

        return editor.Commands.Count - 1;
    }

    private (SoundState One, SoundState Two, bool Decoy1On, bool Decoy2On) ReadSoundStates()
    {
        var one = new SoundState();
        var two = new SoundState();
        var decoy1On = false;
        var decoy2On = false;
        var commands = editor.Commands;

        // Replays the script from the first step up to the step being reviewed. If the selected
        // step is no longer in the list, IndexOf gives -1 and nothing is replayed, so both sounds
        // read as their defaults.
        for (int last = ReviewedStepIndex(), i = 0; i <= last && i < commands.Count; i++)
        {
            var command = commands[i];
            var soundState = ChannelOf(command) switch
            {
                "S2" => two,
                "S1" => one,
                _ => null,
            };

            switch (command.Keyword)
            {
                case "SELECT_SOUND":
                    // A command with no S1 or S2 identifier has no sound to act on, so sound steps
                    // without one are skipped rather than applied to sound one.
                    if (soundState is null) continue;
                    soundState.HasSound = true;
                    soundState.IsPlaying = false;
                    soundState.WaitsToStart = true;
                    soundState.SoundPath = command.Value;
                    break;
                case "PLAY":
                    if (soundState is null) continue;
                    soundState.IsPlaying = true;
                    soundState.WaitsToStart = false;
                    // A PLAY starts the sound at its normal pitch, so any earlier pitch on that
                    // channel no longer shows.
                    soundState.Pitch = 0;
                    break;
                case "PITCH":
                    if (soundState is null || !int.TryParse(command.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPitch)) continue;
                    soundState.Pitch = Math.Clamp(parsedPitch, MinPitch, MaxPitch);
                    break;
                case "RESET":
                    // RESET names no sound, so it clears the pitch of both.
                    one.Pitch = 0;
                    two.Pitch = 0;
                    break;
                case "STOP":
                    if (soundState is null) continue;
                    soundState.IsPlaying = false;
                    // STOP also clears a mute, so a later SELECT_SOUND and PLAY start the sound
                    // audible.
                    soundState.IsMuted = false;
                    break;
                case "PAUSE":
                    if (soundState is null) continue;
                    soundState.IsMuted = true;
                    break;
                case "RESUME":
                    if (soundState is null) continue;
                    soundState.IsMuted = false;
                    break;
                case "VOLUME":
                    if (soundState is null || !int.TryParse(command.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedVol)) continue;
                    // The level is shown as the script wrote it, with no clamp, unlike pitch.
                    soundState.Level = parsedVol;
                    soundState.HasLevel = true;
                    break;
                case "DECOY_1_ON_OFF":
                    decoy1On = string.Equals(command.Identifier, "ON", StringComparison.OrdinalIgnoreCase);
                    break;
                case "DECOY_2_ON_OFF":
                    decoy2On = string.Equals(command.Identifier, "ON", StringComparison.OrdinalIgnoreCase);
                    break;
            }
        }

        return (one, two, decoy1On, decoy2On);
    }

    private void Refresh()
    {
        var (one, two, decoy1, decoy2) = ReadSoundStates();
        var number = SelectedSoundNumber;

        // Mute follows the sound the screen is showing.
        var sound = number == 2 ? two : one;
        ScreenMuted = sound.IsMuted;

        foreach (var button in Buttons)
        {
            button.IsActive = button.Spec.Action switch
            {
                RemoteAction.Decoy1 => decoy1,
                RemoteAction.Decoy2 => decoy2,
                RemoteAction.Motion => Settings is { } motionLayout && RemoteSettingsLogic.CurrentValue(editor.Commands, ReviewedStepIndex(), motionLayout.MotionRow) == "ON",
                RemoteAction.FoxFusion => IsFoxFusionOn,
                RemoteAction.Mute => sound.IsMuted,
                _ => false,
            };
        }

        ScreenHeader = $"{Settings?.ScreenLabel ?? "360"} · {(IsFoxFusionOn ? "FF · " : string.Empty)}Sound {number}";

        // Settings are shown only when the unit has a settings layout; without one the screen
        // falls back to the sounds list.
        var layout = screen == ScreenMode.Browse ? null : Settings;
        var showingSettings = layout is not null && (screen == ScreenMode.SettingsMenu || openScreen is not null);
        ScreenTitle = !showingSettings ? (IsFoxFusionView ? "FoxFusion" : title) : screen == ScreenMode.SettingsMenu ? MenuTitle : openScreen!.Title;
        // The counter is 1-based; an empty list shows "0/0" instead of "1/0".
        ScreenCounter = !showingSettings ? items.Count == 0 ? "0/0" : $"{selected + 1}/{items.Count}"
            : screen != ScreenMode.SettingsMenu ? $"{rowIndex + 1}/{openScreen!.Rows.Count}"
            : $"{screenIndex + 1}/{layout!.Screens.Count}";

        var volume = SelectedVolumeCommand();
        // A selected VOLUME step shows its own value, so Vol up/down feedback matches the step
        // being edited; otherwise the level replayed from the script shows, or a dash when none
        // was set.
        var volumeText = volume is not null && int.TryParse(volume.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) ? level.ToString(CultureInfo.InvariantCulture)
            : sound.HasLevel ? sound.Level.ToString(CultureInfo.InvariantCulture) : "–";
        ScreenFooterLeft = $"S{number} Vol {volumeText}";
        ScreenFooterRight = FooterRight();
        GuideText = Prompt(sound, number);

        // FoxFusion is a screen of its own: the two sounds side by side.
        PanelOne = Panel(1, one, number == 1);
        PanelTwo = Panel(2, two, number == 2);

        Rows.Clear();
        if (showingSettings)
        {
            AddSettingsRows(layout!);
            return;
        }

        if (loading)
        {
            Rows.Add(Row("Reading sounds…", 0));
            return;
        }

        if (items.Count == 0)
        {
            Rows.Add(Row("No sounds here", 0));
            return;
        }

        // Keeps the selection near the fourth row of a nine-row window without scrolling past
        // either end. For example, with 20 items and the 15th selected (index 14), the window
        // starts at min(10, 11) = 10 and shows items 10 to 18.
        var first = Math.Max(0, Math.Min(selected - 4, items.Count - VisibleRows));
        for (var index = first; index < Math.Min(items.Count, first + VisibleRows); index++)
        {
            var item = items[index];
            Rows.Add(Row((item.IsFolder ? "+ " : "   ") + item.DisplayName, index, index == selected, italic: !item.IsFolder && item.Name.EndsWith(".32b", StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// The rows of the settings menu, or of whichever settings screen is open. Each row shows its
    /// value at this point in the script, or the value being entered on the row being edited;
    /// rows a script can't set are dimmed.
    /// </summary>
    private void AddSettingsRows(RemoteSettingsLayout layout)
    {
        if (screen == ScreenMode.SettingsMenu)
        {
            for (var index = 0; index < layout.Screens.Count; index++)
            {
                Rows.Add(Row(layout.Screens[index].Title, index, index == screenIndex));
            }

            return;
        }

        var current = openScreen!;
        var at = ReviewedStepIndex();

        // Same nine-row window as the sounds list, centred on the highlighted setting.
        var first = Math.Max(0, Math.Min(rowIndex - 4, current.Rows.Count - VisibleRows));
        for (var index = first; index < Math.Min(current.Rows.Count, first + VisibleRows); index++)
        {
            var row = current.Rows[index];
            var isEditing = editing && index == rowIndex;
            // The row being edited shows the value being entered, not the script's value, so
            // scrolling is visible before it is kept.
            var showing = isEditing ? editValue : row.IsActive ? ValueAt(row, at) : null;
            var valueText = row.IsActive ? RemoteSettingsLogic.Display(row, showing) : null;
            Rows.Add(Row(row.Label, index, index == rowIndex && !isEditing, valueText, !row.IsActive, isEditing));
        }
    }

    private string Prompt(SoundState sound, int soundNumber)
    {
        if (loading)
        {
            return "Reading the sounds on your unit…";
        }

        if (screen == ScreenMode.SettingsMenu)
        {
            return "Scroll to a settings screen and press Play/Select to open it. Back/Menu returns to where you were.";
        }

        if (screen == ScreenMode.SettingsScreen)
        {
            return editing
                ? "Scroll up or down to change the value, then press Play/Select to keep it and add the step. Back/Menu leaves it unchanged."
                : "Scroll to a setting and press Play/Select to change it. Each shows its value at this point in your script. Dimmed lines can't be set from a script. Back/Menu goes up a level.";
        }

        if (IsFoxFusionView)
        {
            return $"FoxFusion: Scroll up/down changes the pitch of sound {soundNumber}. The FoxFusion button switches between the two sounds, Play/Select picks a sound, and Back/Menu leaves this screen.";
        }

        var commands = editor.Commands;
        if (commands.Count == 0)
        {
            return stack.Count > 0
                ? "Scroll to a sound and press Play/Select to add it. Back/Menu goes up a level."
                : "Press Play/Select on the remote to open Sounds, then pick your first sound.";
        }

        if (editor.SelectedCommand is not { } current)
        {
            return "New steps go at the end. Click a step to add after it instead.";
        }

        var index = commands.IndexOf(current);
        var next = index >= 0 && index + 1 < commands.Count ? commands[index + 1] : null;
        var playing = sound.IsPlaying && !sound.IsMuted;

        return current.Keyword switch
        {
            "SELECT_SOUND" => "Scroll to another sound and press Play/Select to swap it. Vol up/down adds a volume step after it.",
            "VOLUME" => "Vol up/down changes this volume. Click another step to add after it.",
            "PLAY" when next is { Keyword: "WAIT_SECONDS" or "WAIT_MINUTES" or "WAIT_HOURS" } => "A Wait follows. Click it to change how long, or use Vol up/down to add a volume change.",
            "PLAY" => $"Sound {soundNumber} is playing. Vol up/down adds a volume change; add a Wait for how long it plays.",
            "WAIT_SECONDS" or "WAIT_MINUTES" or "WAIT_HOURS" when playing => $"Stop sound {soundNumber}, pick another sound, or add Repeat or End.",
            "WAIT_SECONDS" or "WAIT_MINUTES" or "WAIT_HOURS" => "Pick another sound, or add End when you are done.",
            "RESUME" or "STOP" or "PAUSE" => "Add a Wait, pick another sound, or add End when you are done.",
            "LOOP" => "Add End when you are done, or keep adding steps.",
            "END" => "End of script. Click an earlier step to add more.",
            _ => playing ? "Add a Wait so the sound has time to play." : "Pick a sound, add a Wait, or add End when you are done."
        };
    }

    private static RemoteScreenRow Row(string text, int index, bool isSelected = false, string? valueText = null, bool dimmed = false, bool valueSelected = false, bool italic = false)
        => new() { IsValueSelected = valueSelected, Text = text, Index = index, IsSelected = isSelected, ValueText = valueText, IsDimmed = dimmed, IsItalic = italic };

    private async Task OnButtonAsync(string id)
    {
        var button = Buttons.FirstOrDefault(candidate => candidate.Id == id);
        if (button is null)
        {
            return;
        }

        // The click that ends a long press still arrives after LongPressFoxFusion ran; this
        // swallows it once so it doesn't reopen FoxFusion or clear what the long press said.
        if (foxFusionLongPressed && button.Spec.Action == RemoteAction.FoxFusion)
        {
            foxFusionLongPressed = false;
            return;
        }

        Message = null;
        if (button.Spec.Action is not { } action)
        {
            Message = button.Label;
            return;
        }

        if (!editor.HasActiveScript())
        {
            Message = "Select or create a script first.";
            return;
        }

        switch (action)
        {
            case RemoteAction.PlaySelect:
                if (IsFoxFusionView)
                {
                    IsFoxFusionView = false;
                    // Remembers that the list was opened to pick sound two, so choosing a file
                    // there returns to the FoxFusion screen.
                    pickingForFoxFusion = SelectedSoundNumber == 2;
                    RevealSelectedSound();
                    Message = $"Scroll to the sound you want for sound {SelectedSoundNumber} and press Play/Select.";
                    Refresh();
                    break;
                }

                // Worked out before SelectAsync runs, because entering a folder or the Sounds
                // entry changes the items and selection, and only picking an actual file should
                // return to FoxFusion.
                var backToFoxFusion = pickingForFoxFusion
                    && IsFoxFusionOn
                    && screen == ScreenMode.Browse
                    && selected >= 0 && selected < items.Count
                    && !items[selected].IsFolder
                    && !items[selected].IsSoundsEntry;
                await SelectAsync();
                if (backToFoxFusion)
                {
                    pickingForFoxFusion = false;
                    IsFoxFusionView = true;
                    Refresh();
                }

                break;
            case RemoteAction.BackMenu:
                if (IsFoxFusionView)
                {
                    IsFoxFusionView = false;
                    pickingForFoxFusion = SelectedSoundNumber == 2;
                    RevealSelectedSound();
                    Refresh();
                    break;
                }

                Back();
                break;
            case RemoteAction.Replay:
                if (IsFoxFusionView)
                {
                    Message = "Press Back/Menu to leave the FoxFusion screen (FoxFusion stays on). Hold the FoxFusion button to turn it off.";
                    break;
                }

                Back();
                break;
            case RemoteAction.ScrollUp:
                if (IsFoxFusionView)
                {
                    ChangePitch(1);
                }
                else
                {
                    Scroll(-1);
                }

                break;
            case RemoteAction.ScrollDown:
                if (IsFoxFusionView)
                {
                    ChangePitch(-1);
                }
                else
                {
                    Scroll(1);
                }

                break;
            case RemoteAction.VolumeDown:
                ChangeVolume(-volumeStep);
                break;
            case RemoteAction.VolumeUp:
                ChangeVolume(volumeStep);
                break;
            case RemoteAction.FoxFusion:
                if (!IsFoxFusionView)
                {
                    IsFoxFusionView = true;
                    pickingForFoxFusion = false;
                    // Only the first entry turns FoxFusion on and starts on sound one; entering
                    // again while it is already on keeps the current sound.
                    if (!IsFoxFusionOn)
                    {
                        IsFoxFusionOn = true;
                        editor.SelectedChannel = "S1";
                    }
                }
                else
                {
                    // Pressing the button again on the FoxFusion screen swaps between the two
                    // sounds.
                    editor.SelectedChannel = SelectedSoundNumber == 1 ? "S2" : "S1";
                }

                Message = $"FoxFusion: sound {SelectedSoundNumber} is highlighted.";
                Refresh();
                break;
            case RemoteAction.Mute:
                ToggleMute();
                break;
            case RemoteAction.Decoy1:
                ToggleDecoy(1);
                break;
            case RemoteAction.Decoy2:
                ToggleDecoy(2);
                break;
            case RemoteAction.Motion:
                ToggleMotion();
                break;
        }
    }

    /// <summary>
    /// Bound to a <b>long press</b> of the FoxFusion button: turns FoxFusion off, leaves its
    /// screen, stops sound two if it is playing and puts the screen back on sound one.
    /// </summary>
    public void LongPressFoxFusion()
    {
        if (!IsFoxFusionOn)
        {
            return;
        }

        IsFoxFusionOn = false;
        pickingForFoxFusion = false;
        // Set before the view changes so the click that ends this press is ignored by
        // OnButtonAsync.
        foxFusionLongPressed = true;
        IsFoxFusionView = false;
        // Only sound two is stopped, because it plays only while FoxFusion is on.
        if (ReadSoundStates().Two.IsPlaying)
        {
            Message = editor.AddCommand(ScriptCommand.Stop("S2")) ? "FoxFusion is off and sound 2 is stopped, as on the unit." : "FoxFusion is off. Sound 2 could not be stopped here (see the message above the steps).";
        }
        else
        {
            Message = "FoxFusion is off.";
        }

        editor.SelectedChannel = "S1";
        RevealSelectedSound();
        Refresh();
    }

    private void ChangePitch(int change)
    {
        if (editor.IsRecording)
        {
            var (one, two, _, _) = ReadSoundStates();
            var current = SelectedSoundNumber == 2 ? two : one;
            if (!current.IsPlaying || current.IsMuted)
            {
                Message = $"Sound {SelectedSoundNumber} isn't playing, so a pitch change wouldn't be heard.";
                return;
            }

            // The upper limit depends on the script so far, so it is looked up at the end of the
            // script where the new step goes; the lower limit stays at -10.
            var max = PitchLimits.MaxAt(editor.Commands, editor.Commands.Count - 1, $"S{SelectedSoundNumber}");
            var pitch = Math.Clamp(current.Pitch + change, MinPitch, max);
            // Nothing is added when the clamp leaves the pitch unchanged, so pressing at a limit
            // never adds a duplicate step.
            if (pitch == current.Pitch)
            {
                Message = PitchLimits.AtLimitMessage($"Sound {SelectedSoundNumber}", change, max);
                return;
            }

            editor.AddCommand(ScriptCommand.Pitch($"S{SelectedSoundNumber}", pitch));
            return;
        }

        Message = editor.AddPitchChange($"S{SelectedSoundNumber}", change);
    }

    private static IReadOnlyList<FoxFusionSegment> BuildSegments()
    {
        var segments = new List<FoxFusionSegment>();
        // Twenty-one segments, one per pitch from -10 to 10; the two ends use the accent colour
        // and the nineteen between run across hues from 55 to 295 degrees.
        for (var index = 0; index < 21; index++)
        {
            var color = index is 0 or 20
                ? Color.Parse("#FFB52E")
                : new HsvColor(1d, 55d + 240d * (index - 1) / 18d, 0.45, 1d).ToRgb();
            segments.Add(new FoxFusionSegment { Fill = new SolidColorBrush(color) });
        }

        return segments;
    }

    /// <summary>A sound's file name without its folder or extension, or "NO SOUND".</summary>
    private static string SoundLabel(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "NO SOUND";
        }

        var name = path.Trim().Trim('"');
        var slash = name.LastIndexOfAny(new[] { '\\', '/' });
        if (slash >= 0)
        {
            name = name[(slash + 1)..];
        }

        var dot = name.LastIndexOf('.');
        // A dot at position 0 is part of the name, so a name such as ".hidden" is kept whole.
        return dot <= 0 ? name : name[..dot];
    }

    private FoxFusionPanel Panel(int number, SoundState soundState, bool highlighted) => new()
    {
        Title = number == 1 ? "Sound One" : "Sound Two",
        IsHighlighted = highlighted,
        Accent = number == 1 ? SoundOneAccent : SoundTwoAccent,
        HasSound = soundState.HasSound,
        SoundName = soundState.HasSound ? SoundLabel(soundState.SoundPath) : "NO SOUND",
        MuteText = soundState.IsMuted ? "Mute:On" : "Mute:Off",
        VolumeText = soundState.HasLevel ? $"Volume:{soundState.Level}" : "Volume:–",
        Pitch = soundState.Pitch,
        Segments = Segments,
    };

    /// <summary>
    /// Mute: un-mutes the selected sound (playing a sound that was chosen while muted first), or
    /// pauses it when it is playing.
    /// </summary>
    private void ToggleMute()
    {
        var (one, two, _, _) = ReadSoundStates();
        var number = SelectedSoundNumber;
        var current = number == 2 ? two : one;
        if (current.IsMuted)
        {
            // A sound chosen while muted was never played, so un-muting adds a PLAY before the
            // RESUME.
            var needsPlay = current.WaitsToStart && current.HasSound;
            // Two steps may be added here, so the check leaves room for both within the 1024-step
            // limit.
            if (needsPlay && editor.Commands.Count + 2 > MaxSteps)
            {
                Message = $"This script is nearly at the {MaxSteps:N0}-step limit a unit will run. Remove a step before un-muting the new sound.";
                return;
            }

            // If the PLAY can't be added, the RESUME is not added either, so the script never
            // resumes a sound that has not started.
            if (needsPlay && !editor.AddCommand(ScriptCommand.Play($"S{number}")))
            {
                return;
            }

            editor.AddCommand(ScriptCommand.Resume($"S{number}"));
            return;
        }

        if (current.IsPlaying)
        {
            editor.AddCommand(ScriptCommand.Pause($"S{number}"));
            return;
        }

        Message = $"Nothing is playing on sound {number}.";
    }

    /// <summary>The selected step, when it is a VOLUME step of one sound.</summary>
    private ScriptCommand? SelectedVolumeCommand()
    {
        var step = editor.SelectedCommand;
        if (step is null || step.Keyword != "VOLUME" || editor.Commands.IndexOf(step) < 0 || ChannelOf(step) is null)
        {
            return null;
        }

        return step;
    }

    /// <summary>
    /// While recording: the channel's latest PLAY since the last Wait, when no VOLUME of that
    /// channel sits right before it and nothing has set its volume, stopped or paused it since.
    /// </summary>
    private ScriptCommand? PlayWithoutVolume(string channel)
    {
        var commands = editor.Commands;
        for (var index = commands.Count - 1; index >= 0; index--)
        {
            var command = commands[index];
            // Looking back stops at the first Wait: a PLAY before it has already been heard at its
            // level, so a volume change must go after it instead.
            if (command.Keyword.StartsWith("WAIT_", StringComparison.Ordinal))
            {
                return null;
            }

            if (ChannelOf(command) != channel)
            {
                continue;
            }

            switch (command.Keyword)
            {
                case "VOLUME":
                case "STOP":
                case "PAUSE":
                    return null;
                case "PLAY":
                    // A PLAY that already has its own VOLUME just before it is left alone; the new
                    // volume is added at the end instead.
                    if (index > 0 && commands[index - 1] is { Keyword: "VOLUME" } volume && ChannelOf(volume) == channel)
                    {
                        return null;
                    }

                    return command;
                default:
                    continue;
            }
        }

        return null;
    }

    /// <summary>
    /// Vol up/down. A selected VOLUME step is changed in place; otherwise a VOLUME already in
    /// front of the channel's PLAY is changed, or a new one is put before that PLAY or added.
    /// </summary>
    private void ChangeVolume(int change)
    {
        if (editor.IsRecording)
        {
            var (recordOne, recordTwo, _, _) = ReadSoundStates();
            // Clamped to the range 0 to 40. For example, at level 38 with a step of 5 the new
            // level is 40, not 43.
            var recordLevel = Math.Clamp((SelectedSoundNumber == 2 ? recordTwo : recordOne).Level + change, MinVolume, MaxVolume);
            var recordChannel = $"S{SelectedSoundNumber}";
            var command = ScriptCommand.Volume(recordChannel, recordLevel);
            var play = PlayWithoutVolume(recordChannel);
            if (play is not null)
            {
                // While recording, the volume goes before the PLAY it belongs to, and is then
                // recorded as a step and the selection moved to the last step, as for an appended
                // step.
                if (editor.InsertBefore(play, command))
                {
                    editor.RecordStep(command);
                    editor.SelectedCommand = editor.Commands[^1];
                }

                return;
            }

            editor.AddCommand(command);
            return;
        }

        var selectedVolume = SelectedVolumeCommand();
        if (selectedVolume is not null)
        {
            var channel = ChannelOf(selectedVolume);
            if (channel is not null && int.TryParse(selectedVolume.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var selectedLevel))
            {
                var replacement = ScriptCommand.Volume(channel, Math.Clamp(selectedLevel + change, MinVolume, MaxVolume));
                // At a clamp limit the rewritten line equals the old one, so nothing is committed
                // and the script isn't marked changed.
                if (replacement.RawLine != selectedVolume.RawLine)
                {
                    // The selection is kept only when it is some other step; when the edited step
                    // itself was selected, null is passed.
                    editor.CommitCommandEditing(selectedVolume, replacement, ReferenceEquals(editor.SelectedCommand, selectedVolume) ? null : editor.SelectedCommand);
                }

                return;
            }
        }

        var number = SelectedSoundNumber;
        var channelName = $"S{number}";
        var currentSelection = editor.SelectedCommand;
        // With nothing selected, the placement is worked out from the last step.
        var index = currentSelection is not null ? editor.Commands.IndexOf(currentSelection) : editor.Commands.Count - 1;
        var spot = SolraNexPlacement.FindVolumeSpot(editor.Commands, index, channelName);
        if (spot.Kind == SolraNexPlacement.VolumeSpotKind.ReplaceBeforePlay)
        {
            var existing = spot.Existing;
            // A VOLUME step that doesn't parse is not changed here; a new VOLUME is placed as for
            // the other kinds.
            if (existing is not null && int.TryParse(existing.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var existingLevel))
            {
                var replacement = ScriptCommand.Volume(channelName, Math.Clamp(existingLevel + change, MinVolume, MaxVolume));
                if (replacement.RawLine != existing.RawLine)
                {
                    editor.CommitCommandEditing(existing, replacement, editor.SelectedCommand);
                }

                return;
            }
        }

        var (one, two, _, _) = ReadSoundStates();
        var level = Math.Clamp((number == 2 ? two : one).Level + change, MinVolume, MaxVolume);
        var volume = ScriptCommand.Volume(channelName, level);

        if (spot.Kind == SolraNexPlacement.VolumeSpotKind.BeforePlay && spot.PlayIndex >= 0 && spot.PlayIndex < editor.Commands.Count)
        {
            // The bounds check guards against a PLAY index from a stale list; when it fails, the
            // volume is added instead.
            editor.InsertBefore(editor.Commands[spot.PlayIndex], volume);
            return;
        }

        editor.AddCommand(volume);
    }

    /// <summary>
    /// Toggles DECOY_1_ON_OFF or DECOY_2_ON_OFF. A selected step of the same decoy is flipped in
    /// place; otherwise a step with the opposite of the current state is added.
    /// </summary>
    private void ToggleDecoy(int decoy)
    {
        var decoyKeyword = $"DECOY_{decoy}_ON_OFF";
        // While recording, steps are only added, never rewritten, so a selected decoy step is
        // flipped only outside recording.
        if (!editor.IsRecording
            && editor.SelectedCommand is { } last
            && last.Keyword == decoyKeyword)
        {
            var current = string.Equals(last.Identifier, "ON", StringComparison.OrdinalIgnoreCase);
            editor.CommitCommandEditing(last, ScriptCommand.Simple(decoyKeyword, current ? "OFF" : "ON"), null);
            return;
        }

        var (_, _, decoy1On, decoy2On) = ReadSoundStates();
        // The new state is the opposite of the replayed one, so each press adds one alternating
        // step.
        var turnOn = !(decoy == 1 ? decoy1On : decoy2On);
        editor.AddCommand(ScriptCommand.Simple(decoyKeyword, turnOn ? "ON" : "OFF"));
    }

    /* ---------- the sound list ---------- */

    /// <summary>
    /// Reads the unit's sound list once and keeps it until the unit or its files change.
    /// Returns whether a list is available.
    /// </summary>
    private async Task<bool> EnsureSoundsAsync()
    {
        // A sound list cached for a unit whose files changed on disk is dropped and read again.
        if (sounds is not null && device is { } current && SoundsKey(current) != soundsKey)
        {
            sounds = null;
        }

        if (sounds is not null)
        {
            return true;
        }

        var dev = device;
        if (dev is null)
        {
            Message = "Connect your unit first.";
            return false;
        }

        // A read already in progress makes a second press return false instead of starting a
        // second read.
        if (loading)
        {
            return false;
        }

        loading = true;
        Refresh();
        try
        {
            // The key is taken before reading, so a change made during the read differs on the
            // next check and triggers another read.
            var key = SoundsKey(dev);
            var soundList = await Task.Run(() => ReadSounds(dev));
            // The unit may have been changed or disconnected while reading ran off the UI thread;
            // the result is then thrown away instead of cached for the wrong unit.
            if (!ReferenceEquals(device, dev))
            {
                return false;
            }

            sounds = soundList;
            soundsKey = key;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Remote View: couldn't read the sound list", ex);
            Message = "Couldn't read the sounds on your unit. Try disconnecting and reconnecting it.";
            return false;
        }
        finally
        {
            // The finally block always clears the loading state and redraws, including after an
            // early return or a failure.
            loading = false;
            Refresh();
        }
    }

    /// <summary>The unit's playlist when it has one, otherwise its Sounds folders.</summary>
    private IReadOnlyList<BrowseNode> ReadSounds(ConnectedDevice dev)
    {
        var extensions = dev.Profile.PreferredAudioExtensions;
        var result = playlists.Load(dev);
        // An empty or missing playlist falls back to the folder tree.
        if (result.FileExists && result.RootNodes.Count > 0)
        {
            return result.RootNodes.Select(node => ToBrowseNode(node, dev.SoundsPath, extensions)).OfType<BrowseNode>().ToList();
        }

        return dev.BuildTree().Select(node => ToBrowseNode(node)).OfType<BrowseNode>().ToList();
    }

    private static BrowseNode? ToBrowseNode(PlaylistNode node, string parentPath, IReadOnlyList<string> extensions)
    {
        if (node.IsUnresolved)
        {
            return null;
        }

        var path = Path.Combine(parentPath, node.Name);
        if (!node.IsDirectory)
        {
            // Playlist entries are kept only when their extension is one the unit prefers, and
            // entries that can't be resolved are dropped.
            return extensions.Contains(Path.GetExtension(node.Name), StringComparer.OrdinalIgnoreCase)
                ? new BrowseNode(node.Name, path, null)
                : null;
        }

        var children = node.Children.Select(child => ToBrowseNode(child, path, extensions)).OfType<BrowseNode>().ToList();
        // Folders with nothing playable are left out, so every folder shown leads to at least one
        // sound.
        return children.Count == 0 ? null : new BrowseNode(node.Name, path, children);
    }

    private static BrowseNode? ToBrowseNode(DeviceTreeNode node)
    {
        if (!node.IsDirectory)
        {
            return new BrowseNode(node.Name, node.FullPath, null);
        }

        var children = node.Children.Select(child => ToBrowseNode(child)).OfType<BrowseNode>().ToList();
        return children.Count == 0 ? null : new BrowseNode(node.Name, node.FullPath, children);
    }

    /// <summary>Scroll Up/Down: moves through the settings menu, a settings screen (or the value being edited), or the list.</summary>
    private void Scroll(int delta)
    {
        if (screen == ScreenMode.SettingsMenu && Settings is { } layout)
        {
            // Scrolling wraps around at both ends; adding Count keeps the value non-negative
            // before the modulo when moving up from the first entry.
            screenIndex = (screenIndex + delta + layout.Screens.Count) % layout.Screens.Count;
            Refresh();
            return;
        }

        if (screen == ScreenMode.SettingsScreen && openScreen is { } current)
        {
            if (editing)
            {
                // On a value, Scroll Up raises it and Scroll Down lowers it, the opposite of
                // moving through the rows.
                StepEdit(delta < 0 ? 1 : -1);
                return;
            }

            rowIndex = (rowIndex + delta + current.Rows.Count) % current.Rows.Count;
            Refresh();
            return;
        }

        if (loading || items.Count == 0)
        {
            return;
        }

        selected = (selected + delta + items.Count) % items.Count;
        Refresh();
    }

    /// <summary>
    /// Select/Enter: on the settings screens this opens a screen, edits a setting, or keeps a
    /// changed value; otherwise it opens the sound list, enters a folder, or adds the
    /// highlighted sound (or swaps the sound of a selected SELECT_SOUND step).
    /// </summary>
    private async Task SelectAsync()
    {
        if (screen != ScreenMode.Browse)
        {
            SelectSetting();
            return;
        }

        if (loading || selected < 0 || selected >= items.Count || device is not { } dev)
        {
            return;
        }

        var option = items[selected];
        if (option.IsSoundsEntry)
        {
            if (await EnsureSoundsAsync() && sounds is not null)
            {
                stack.Push((items, selected, title));
                items = sounds;
                selected = 0;
                title = SoundsTitle;
                Refresh();
            }

            return;
        }

        if (option.IsFolder)
        {
            stack.Push((items, selected, title));
            items = option.Children ?? Array.Empty<BrowseNode>();
            selected = 0;
            title = option.Name;
            Refresh();
            return;
        }

        var target = option.FullPath is null ? null : dev.ToScriptPath(option.FullPath);
        if (target is null)
        {
            Message = "That sound isn't inside your unit's Sounds folder.";
            return;
        }

        // A selected SELECT_SOUND step has its sound swapped in place, keeping that step's own
        // channel; while recording a new step is always added.
        if (!editor.IsRecording && editor.SelectedCommand is { Keyword: "SELECT_SOUND" } selectedCommand)
        {
            var rewritten = ScriptCommand.SelectSound(ChannelOf(selectedCommand) ?? $"S{SelectedSoundNumber}", target);
            if (rewritten.RawLine != selectedCommand.RawLine)
            {
                editor.CommitCommandEditing(selectedCommand, rewritten, null);
                editor.RefreshSoundInfo(rewritten);
            }

            return;
        }

        var (one, two, _, _) = ReadSoundStates();
        // A muted sound only gets the new selection; it starts when Mute is pressed again.
        var muted = (SelectedSoundNumber == 2 ? two : one).IsMuted;
        // A muted sound takes only the SELECT_SOUND, otherwise a PLAY follows too, so one or two
        // steps must fit within the limit.
        if (editor.Commands.Count + (muted ? 1 : 2) > MaxSteps)
        {
            Message = $"This script is nearly at the {MaxSteps:N0}-step limit a unit will run. Remove a step before adding a sound.";
            return;
        }

        var channel = $"S{SelectedSoundNumber}";
        var select = ScriptCommand.SelectSound(channel, target);
        // If the SELECT_SOUND is refused, no PLAY is added after it.
        if (!editor.AddCommand(select))
        {
            return;
        }

        editor.RefreshSoundInfo(select);
        if (muted)
        {
            Message = $"Sound {SelectedSoundNumber} is muted, so the new sound waits. It starts when you press Mute again.";
            return;
        }

        editor.AddCommand(ScriptCommand.Play(channel));
    }

    /// <summary>Back/Menu: backs out of a value entry, a settings screen, the settings menu or a folder; at the top it opens the settings menu.</summary>
    private void Back()
    {
        if (screen == ScreenMode.SettingsScreen)
        {
            if (editing)
            {
                CancelEdit();
                Refresh();
                return;
            }

            screen = ScreenMode.SettingsMenu;
            openScreen = null;
            Refresh();
            return;
        }

        if (screen == ScreenMode.SettingsMenu)
        {
            screen = ScreenMode.Browse;
            Refresh();
            return;
        }

        if (stack.Count == 0)
        {
            var layout = Settings;
            // At the top of the sounds list, Back/Menu opens the unit's settings menu, but only
            // when the unit has settings screens and no read is in progress.
            if (layout?.Screens is { Count: > 0 } && !loading)
            {
                screen = ScreenMode.SettingsMenu;
                screenIndex = 0;
                Refresh();
            }

            return;
        }

        var parent = stack.Pop();
        items = parent.Items;
        selected = parent.Selected;
        title = parent.Title;
        Refresh();
    }

    private void ResetBrowse()
    {
        // Bumping the generation cancels any sound reveal still waiting on the sound list.
        generation++;
        screen = ScreenMode.Browse;
        openScreen = null;
        CancelEdit();

        stack.Clear();
        items = EntryItems;
        selected = 0;
        title = MenuTitle;
    }

    // ----- the unit's settings screens -----

    /// <summary>
    /// Select/Enter on the settings screens: opens the highlighted screen, starts editing a
    /// setting a script can change (preloaded with the value the script has at that point), or
    /// keeps a changed value.
    /// </summary>
    private void SelectSetting()
    {
        var layout = Settings;
        if (layout is null)
        {
            return;
        }

        if (screen == ScreenMode.SettingsMenu)
        {
            if (screenIndex >= 0 && screenIndex < layout.Screens.Count)
            {
                openScreen = layout.Screens[screenIndex];
                screen = ScreenMode.SettingsScreen;
                rowIndex = 0;
                Refresh();
            }

            return;
        }

        var current = openScreen;
        if (current is not null && rowIndex >= 0 && rowIndex < current.Rows.Count)
        {
            var row = current.Rows[rowIndex];
            if (!row.IsActive)
            {
                Message = row.Label.Trim() + " isn't something a script can change, so it stays as it is.";
                return;
            }

            if (editing)
            {
                KeepEdit(row);
                return;
            }

            editing = true;
            // The value entry starts at the value the script has at the reviewed step, so
            // scrolling moves from what the unit would show.
            editValue = ValueAt(row, ReviewedStepIndex());
            Refresh();
        }
    }

    /// <summary>
    /// What a row shows at the given step. The local Volume Step row shows the editor's own
    /// step instead.
    /// </summary>
    private string? ValueAt(RemoteSettingRow row, int at)
        => row.IsLocal ? volumeStep.ToString(CultureInfo.InvariantCulture) : RemoteSettingsLogic.CurrentValue(editor.Commands, at, row);

    /// <summary>Abandons a value entry.</summary>
    private void CancelEdit()
    {
        editing = false;
        editValue = null;
    }

    private void StepEdit(int amount)
    {
        var current = openScreen;
        if (current is not null && rowIndex >= 0 && rowIndex < current.Rows.Count)
        {
            editValue = RemoteSettingsLogic.StepValue(current.Rows[rowIndex], editValue, amount);
            Refresh();
        }
    }

    private void KeepEdit(RemoteSettingRow row)
    {
        var value = editValue;
        // The edit is cleared first so the screen leaves value entry whether or not the value is
        // applied.
        CancelEdit();

        if (row.IsLocal)
        {
            // The Volume Step is this editor's own setting, not a line in the script, so
            // keeping a value just stores it.
            if (value is not null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var local) && local > 0)
            {
                volumeStep = local;
                if (settingsService is not null)
                {
                    settingsService.Current.RemoteVolumeStep = local;
                    // A failure to save is logged and the new step is still used for this session.
                    try
                    {
                        settingsService.Save();
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        ErrorLog.Write("SolraNex: couldn't save the Volume Step choice", ex);
                    }
                }

                Message = local == 1
                    ? "Volume Step is 1: each Vol press moves the volume by one level."
                    : $"Volume Step is {local}: each Vol press moves the volume by {local} levels. Nothing was added to the script.";
            }
        }
        else if (value is not null && row.Keyword is not null)
        {
            ApplySetting(row, value);
        }

        Refresh();
    }

    private void ToggleMotion()
    {
        var layout = Settings;
        if (layout is null)
        {
            Message = "Connect your unit first.";
            return;
        }

        var row = layout.MotionRow;
        var current = RemoteSettingsLogic.CurrentValue(editor.Commands, ReviewedStepIndex(), row);
        // Motion flips by stepping its current value once, then goes through the same path as a
        // settings row.
        ApplySetting(row, RemoteSettingsLogic.StepValue(row, current, 1));
    }

    /// <summary>
    /// Puts a value on a settings row. When the selected step is one of this same setting's own
    /// steps, its value is rewritten in place; otherwise a step is added, and nothing is added
    /// when the value already holds at that point. Turning FoxFusion (ADVX360) on where no rate
    /// is set yet also sets the default rate just before it.
    /// </summary>
    private void ApplySetting(RemoteSettingRow row, string value)
    {
        var state = ScriptCommandCatalog.StateKey(row.Keyword);
        var addingFoxFusionOn = state == "ADVX360_ON_OFF" && string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
        var commands = editor.Commands;

        if (!editor.IsRecording
            && editor.SelectedCommand is { } own
            && commands.IndexOf(own) >= 0
            && ScriptCommandCatalog.StateKey(own.Keyword) == state)
        {
            // Pressing the value a step already has does nothing.
            if (!string.Equals(own.Identifier, value, StringComparison.OrdinalIgnoreCase))
            {
                // The rate check looks at the step just before the one being rewritten, since the
                // rate must be set in front of it.
                var addRate = addingFoxFusionOn && RemoteSettingsLogic.NeedsDefaultRate(commands, commands.IndexOf(own) - 1);
                if (addRate && commands.Count + 1 > MaxSteps)
                {
                    Message = $"This script is nearly at the {MaxSteps:N0}-step limit a unit will run. Remove a step first.";
                    return;
                }

                var rewritten = ScriptCommand.Simple(own.Keyword, value);
                editor.CommitCommandEditing(own, rewritten, null);
                // The default rate goes right before the rewritten step; the message is shown only
                // when it was actually inserted.
                if (addRate && editor.InsertBefore(rewritten, RemoteSettingsLogic.DefaultRateStep()))
                {
                    Message = FoxRateNormalisedMessage;
                }
            }

            return;
        }

        var current = RemoteSettingsLogic.CurrentValue(commands, ReviewedStepIndex(), row);
        var step = RemoteSettingsLogic.CommitStep(row, current, value);
        // A null step means the value already holds at this point, so nothing is added.
        if (step is null)
        {
            Message = row.Label.Trim() + " is already " + RemoteSettingsLogic.Display(row, value) + " at this point, so nothing was added.";
            return;
        }

        var needsRate = addingFoxFusionOn && RemoteSettingsLogic.NeedsDefaultRate(commands, ReviewedStepIndex());
        // Turning FoxFusion on here adds the rate step as well as the setting, so two steps must
        // fit.
        if (needsRate && commands.Count + 2 > MaxSteps)
        {
            Message = $"This script is nearly at the {MaxSteps:N0}-step limit a unit will run. Remove a step first.";
            return;
        }

        if (needsRate)
        {
            // The rate step goes in first, and if it is refused the setting is not added either,
            // so FoxFusion is never turned on without the rate in front of it.
            if (!editor.AddCommand(RemoteSettingsLogic.DefaultRateStep()))
            {
                return;
            }

            Message = FoxRateNormalisedMessage;
        }

        editor.AddCommand(step);
    }

    /// <summary>A row of the sounds list: the Sounds entry, a folder, or a sound file.</summary>
    private sealed record BrowseNode(string Name, string? FullPath, IReadOnlyList<BrowseNode>? Children, bool IsSoundsEntry = false)
    {
        /// <summary>
        /// The Sounds entry counts as a folder even though it has no children of its own, so it
        /// shows the folder marker and Select opens it.
        /// </summary>
        public bool IsFolder => Children is not null || IsSoundsEntry;

        public string DisplayName => IsFolder ? Name : Path.GetFileNameWithoutExtension(Name);
    }

    /// <summary>What one sound of the script is doing at the step the screen reads up to.</summary>
    private sealed class SoundState
    {
        public bool HasSound;
        public bool IsPlaying;
        public bool IsMuted;
        public bool WaitsToStart;
        public int Pitch;
        public string? SoundPath;
        public bool HasLevel;
        /// <summary>
        /// A sound with no VOLUME step yet starts from the default level of 5, so the first Vol
        /// press moves from there; HasLevel stays false so the screen shows a dash.
        /// </summary>
        public int Level = DefaultVolume;
    }

    private enum ScreenMode
    {
        Browse,
        SettingsMenu,
        SettingsScreen,
    }
}
