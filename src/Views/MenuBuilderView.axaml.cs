/*
 * Lets the user build a playlist by dragging three kinds of items: files from a source list, files
 * from a device tree, and nodes already in the playlist tree. They can be dropped onto playlist
 * rows or the empty list area. Each drag source works in two steps: a left press stores the press
 * event, its position and the node in that source's pending fields, and a later move of 4 pixels
 * or more clears them and starts the drag through BeginPlaylistDragAsync. During drag-over,
 * GetPlaylistDropEffects asks the view model which effect is allowed, and the hovered row is
 * tinted to match. On drop, HandlePlaylistDrop routes the payload to the matching view-model
 * method, while a DispatcherTimer scrolls the list when a drag hovers near its top or bottom edge.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.VisualTree;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia.Interactivity;
using SelsaRa.App.Models;
using SelsaRa.App.ViewModels;

namespace SelsaRa.App.Views;

public partial class MenuBuilderView : UserControl
{
    /// <summary>
    /// In-process formats carry object payloads within the app; this one holds the full paths of
    /// the dragged source files.
    /// </summary>
    private static readonly DataFormat<string[]> SourceFilePathsFormat = DataFormat.CreateInProcessFormat<string[]>("beltelix-menu-builder-source-file-paths");

    private static readonly DataFormat<DeviceTreeNodeViewModel> DeviceFileNodeFormat = DataFormat.CreateInProcessFormat<DeviceTreeNodeViewModel>("beltelix-menu-builder-device-file");

    private static readonly DataFormat<PlaylistNodeViewModel> MenuBuilderNodeFormat = DataFormat.CreateInProcessFormat<PlaylistNodeViewModel>("beltelix-menu-builder-playlist-node");

    /// <summary>
    /// Used instead of the single-node format when several selected sounds are dragged together,
    /// kept in selection order.
    /// </summary>
    private static readonly DataFormat<PlaylistNodeViewModel[]> MenuBuilderNodesFormat = DataFormat.CreateInProcessFormat<PlaylistNodeViewModel[]>("beltelix-menu-builder-playlist-nodes");

    /// <summary>
    /// Wraps a typed value for a drag; on macOS a plain-text representation is added next to the
    /// typed value.
    /// </summary>
    private static DataTransferItem CreateTransferItem<T>(DataFormat<T> format, T value) where T : class
    {
        var item = DataTransferItem.Create(format, value);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            item.SetText("BELTELIX sound");
        return item;
    }

    /// <summary>
    /// Non-null while a left press on a source file waits to become a drag; cleared on release or
    /// once the drag starts.
    /// </summary>
    private PointerPressedEventArgs? _pendingSourceDragPressedEventArgs;

    private Point _pendingSourceDragStartPoint;

    private SoundFileItem? _pendingSourceDragNode;

    private PointerPressedEventArgs? _pendingDeviceDragPressedEventArgs;

    private Point _pendingDeviceDragStartPoint;

    private DeviceTreeNodeViewModel? _pendingDeviceDragNode;

    private PointerPressedEventArgs? _pendingPlaylistDragPressedEventArgs;

    private Point _pendingPlaylistDragStartPoint;

    private PlaylistNodeViewModel? _pendingPlaylistDragNode;

    /// <summary>
    /// Height in pixels of the band at the top and bottom of the playlist viewer in which
    /// auto-scroll runs.
    /// </summary>
    private const double AutoScrollEdgeThreshold = 40;

    /// <summary>
    /// Largest scroll step per timer tick, reached when the pointer is at or beyond the viewer's
    /// edge.
    /// </summary>
    private const double MaxAutoScrollSpeed = 14;

    /// <summary>
    /// Null when no auto-scroll is running; otherwise the single running timer, which later
    /// drag-overs reuse.
    /// </summary>
    private DispatcherTimer? _autoScrollTimer;

    /// <summary>
    /// Signed step applied on each tick, negative upward; every drag-over rewrites it, so a running
    /// timer picks up the new speed.
    /// </summary>
    private double _autoScrollDelta;

    public MenuBuilderView()
    {
        InitializeComponent();
        // Stops the view model's playback once this view leaves the visual tree.
        DetachedFromVisualTree += OnDetachedFromVisualTreeHandler;
    }

    private void OnDetachedFromVisualTreeHandler(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is MenuBuilderViewModel viewModel)
            viewModel.StopPlayback();
    }

    /// <summary>
    /// Clears all three pending drags so that a press released before moving 4 pixels can never
    /// turn into a drag on a later move; it also stops auto-scroll.
    /// </summary>
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _pendingSourceDragPressedEventArgs = null;
        _pendingSourceDragNode = null;
        _pendingDeviceDragPressedEventArgs = null;
        _pendingDeviceDragNode = null;
        _pendingPlaylistDragPressedEventArgs = null;
        _pendingPlaylistDragNode = null;
        StopAutoScrollTimer();
    }

    private void OnSourceFilePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press on a non-folder row is recorded; folders open on tap instead.
        if (sender is not Border border
            || !e.GetCurrentPoint(border).Properties.IsLeftButtonPressed
            || border.DataContext is not SoundFileItem node
            || node.IsFolder)
        {
            return;
        }

        _pendingSourceDragPressedEventArgs = e;
        // The start point is taken relative to the whole view, because the move handler measures
        // against the view too.
        _pendingSourceDragStartPoint = e.GetPosition(this);
        _pendingSourceDragNode = node;
    }

    private async void OnSourceFilePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pendingSourceDragPressedEventArgs is null)
            return;
        if (_pendingSourceDragNode is null)
            return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        // A 4-pixel dead zone: a press at (10,10) followed by a move to (12,13) is about 3.6 away
        // and is ignored, while a move to (13,14) is 5 away and starts the drag.
        if (Point.Distance(_pendingSourceDragStartPoint, e.GetPosition(this)) < 4)
            return;

        var pressedEventArgs = _pendingSourceDragPressedEventArgs;
        var sourceNode = _pendingSourceDragNode;

        // Pending state is cleared before the await, so move events during the drag cannot start a
        // second one.
        _pendingSourceDragPressedEventArgs = null;
        _pendingSourceDragNode = null;

        var transfer = new DataTransfer();
        // Dragging a file that is part of the current selection drags the whole selection;
        // otherwise the selection is replaced by that one file. A null SelectedItems gives an
        // empty list, which then takes the single-file branch.
        var selectedSourceFiles = (SourceFilesListBox.SelectedItems?.Cast<SoundFileItem>().ToList()) ?? new List<SoundFileItem>();
        if (!selectedSourceFiles.Contains(sourceNode))
        {
            SourceFilesListBox.SelectedItem = sourceNode;
            selectedSourceFiles = [sourceNode];
        }

        transfer.Add(CreateTransferItem(SourceFilePathsFormat, selectedSourceFiles.Select(static node => node.FullPath).ToArray()));
        await BeginPlaylistDragAsync(pressedEventArgs, transfer, DragDropEffects.Copy);
    }

    /// <summary>
    /// Only folder rows react to a tap: the view model opens the folder and the tap is marked
    /// handled.
    /// </summary>
    private void OnSourceFileTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Control { DataContext: SoundFileItem node } || !node.IsFolder)
            return;
        if (DataContext is not MenuBuilderViewModel viewModel)
            return;
        viewModel.OpenSourceFolderCommand.Execute(node);
        e.Handled = true;
    }

    private void OnSourceFileSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MenuBuilderViewModel viewModel)
            return;
        if (sender is not ListBox listBox)
            return;
        // Copies the list's selection into the view model on every change; a null selection passes
        // an empty list.
        viewModel.SetSelectedSourceFiles(listBox.SelectedItems?.Cast<SoundFileItem>().ToList() ?? []);
    }

    /// <summary>
    /// The event is marked handled whether or not the command ran. Handlers that skip handled
    /// events therefore never see this press as a row press.
    /// </summary>
    private void OnDeviceFilePlayPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: DeviceTreeNodeViewModel node } control
            && DataContext is MenuBuilderViewModel viewModel
            && e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
            viewModel.ToggleDeviceFilePlaybackCommand.Execute(node);
        e.Handled = true;
    }

    private void OnSourceFileConvertPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: SoundFileItem node } control
            && DataContext is MenuBuilderViewModel viewModel
            && e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
            viewModel.ConvertSourceFileCommand.Execute(node);
        e.Handled = true;
    }

    private void OnSourceFilePlayPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: SoundFileItem node } control
            && DataContext is MenuBuilderViewModel viewModel
            && e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
            viewModel.ToggleSourceFilePlaybackCommand.Execute(node);
        e.Handled = true;
    }

    /// <summary>
    /// Unlike the play and convert handlers, this one marks the event handled only after the toggle
    /// command has run.
    /// </summary>
    private void OnDeviceFileCheckedPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: DeviceTreeNodeViewModel node })
            return;
        if (DataContext is not MenuBuilderViewModel viewModel)
            return;
        viewModel.ToggleDeviceFileCheckedCommand.Execute(node);
        e.Handled = true;
    }

    private void OnDeviceTreePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border
            || e.GetCurrentPoint(border).Properties.IsLeftButtonPressed is false
            || border.DataContext is not DeviceTreeNodeViewModel node)
            return;

        // Walks up from the hit element to the row border; if a Button lies in between, the press
        // belongs to that button and the row ignores it.
        for (Visual? visual = e.Source as Visual; visual != null && visual != border; visual = visual.GetVisualParent())
        {
            if (visual is Button)
                return;
        }

        // Directory rows expand or collapse on press and are never dragged; only file nodes become
        // pending drags.
        if (node.IsDirectory)
        {
            node.ToggleExpandedCommand.Execute(null);
            return;
        }

        _pendingDeviceDragPressedEventArgs = e;
        _pendingDeviceDragStartPoint = e.GetPosition(this);
        _pendingDeviceDragNode = node;
    }

    private async void OnDeviceTreePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pendingDeviceDragPressedEventArgs is null)
            return;
        if (_pendingDeviceDragNode is null)
            return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        if (Point.Distance(_pendingDeviceDragStartPoint, e.GetPosition(this)) < 4)
            return;

        var pressedEventArgs = _pendingDeviceDragPressedEventArgs;
        var node = _pendingDeviceDragNode;

        _pendingDeviceDragPressedEventArgs = null;
        _pendingDeviceDragNode = null;

        var transfer = new DataTransfer();
        // The device node itself is the payload; the drop side reads its FullPath.
        transfer.Add(CreateTransferItem(DeviceFileNodeFormat, node));
        await BeginPlaylistDragAsync(pressedEventArgs, transfer, DragDropEffects.Copy);
    }

    private void OnMenuBuilderTreeBlankPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MenuBuilderViewModel viewModel)
            return;
        // A press on the blank tree area passes null to the select command.
        viewModel.SelectPlaylistNodeCommand.Execute(null);
    }

    private void InstallScrollIntoViewHandler(object? sender, RoutedEventArgs e)
    {
        if (sender is not Border border
            || border.DataContext is not PlaylistNodeViewModel node)
            return;

        // The handler captures the row border so the selected node can scroll its row into view,
        // and is removed when the row unloads. Loaded priority waits until layout has settled.
        node.PropertyChanged += NodeOnPropertyChanged;
        border.Unloaded += OnBorderUnloaded;

        void OnBorderUnloaded(object? sender, RoutedEventArgs e)
        {
            node.PropertyChanged -= NodeOnPropertyChanged;
            border.Unloaded -= OnBorderUnloaded;
        }

        void NodeOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Reacts only when IsSelected becomes true; deselection and other property changes are
            // ignored.
            if (e.PropertyName != nameof(PlaylistNodeViewModel.IsSelected)
                || node.IsSelected is false)
                return;

            Dispatcher.UIThread.Post(() => border.BringIntoView(), DispatcherPriority.Loaded);
        }
    }

    private void OnMenuBuilderNodePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border
            || border.DataContext is not PlaylistNodeViewModel node)
            return;

        for (Visual? visual = e.Source as Visual; visual != null && visual != border; visual = visual.GetVisualParent())
        {
            if (visual is Button)
                return;
        }
        // A press only records a pending drag; selection waits until release, so starting a drag
        // does not first change the selection.
        if (e.GetCurrentPoint(border).Properties.IsLeftButtonPressed)
        {
            _pendingPlaylistDragPressedEventArgs = e;
            _pendingPlaylistDragStartPoint = e.GetPosition(this);
            _pendingPlaylistDragNode = node;
        }
    }

    private void OnMenuBuilderNodePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not PlaylistNodeViewModel node ||
            DataContext is not MenuBuilderViewModel viewModel)
            return;

        // A release counts as a click only on the row that was pressed, and only while no drag has
        // started, because starting a drag clears the pending node.
        if (_pendingPlaylistDragNode != node)
            return;

        for (Visual? visual = e.Source as Visual; visual != null && visual != border; visual = visual.GetVisualParent())
        {
            if (visual is Button)
                return;
        }

        // A directory is selected if it is not selected yet, and its expansion is then toggled on
        // every click.
        if (node.IsDirectory)
        {
            if (!node.IsSelected)
                viewModel.SelectPlaylistNodeCommand.Execute(node);
            node.ToggleExpandedCommand.Execute(null);
            return;
        }

        // Ctrl, or Meta (Command on macOS), toggles this sound in the multi-selection. Shift
        // extends the selection up to it, and a plain click selects only this node.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            viewModel.ToggleSoundInSelection(node);
            return;
        }

        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            viewModel.ExtendSoundSelectionTo(node);
            return;
        }

        viewModel.SelectPlaylistNodeCommand.Execute(node);
    }

    private async void OnMenuBuilderNodePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pendingPlaylistDragPressedEventArgs is null)
            return;
        if (_pendingPlaylistDragNode is null)
            return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        if (Point.Distance(_pendingPlaylistDragStartPoint, e.GetPosition(this)) < 4)
            return;

        var pressedEventArgs = _pendingPlaylistDragPressedEventArgs;
        var node = _pendingPlaylistDragNode;

        _pendingPlaylistDragPressedEventArgs = null;
        _pendingPlaylistDragNode = null;

        // Protected nodes never start a drag; the view model is asked to explain the block, with
        // no target.
        if (node.IsProtected)
        {
            if (DataContext is MenuBuilderViewModel attemptedViewModel)
                attemptedViewModel.ExplainProtectedBlock(node, null);
            return;
        }

        var transfer = new DataTransfer();
        // The array format is used only when the dragged node is a selected sound and several
        // items are selected; otherwise the single node is sent. Both are moves.
        if (DataContext is MenuBuilderViewModel selectionViewModel
            && node is { IsDirectory: false, IsSelected: true } && selectionViewModel.HasMultiSelection)
            transfer.Add(CreateTransferItem(MenuBuilderNodesFormat, selectionViewModel.GetSelectedSoundsInOrder().ToArray()));
        else
            transfer.Add(CreateTransferItem(MenuBuilderNodeFormat, node));

        await BeginPlaylistDragAsync(pressedEventArgs, transfer, DragDropEffects.Move);
    }

    /// <summary>
    /// Raises IsDragInProgress for the length of DoDragDropAsync. The finally block lowers it again
    /// even if the drag throws, on the same view-model instance captured before the await.
    /// </summary>
    private async Task BeginPlaylistDragAsync(PointerPressedEventArgs pressedEventArgs, DataTransfer transfer, DragDropEffects allowedEffects)
    {
        var viewModel = DataContext as MenuBuilderViewModel;
        if (viewModel is not null)
            viewModel.IsDragInProgress = true;

        try
        {
            await DragDrop.DoDragDropAsync(pressedEventArgs, transfer, allowedEffects);
        }
        finally
        {
            if (viewModel is not null)
                viewModel.IsDragInProgress = false;
        }
    }

    private void OnPlaylistRowDragOver(object? sender, DragEventArgs e)
    {
        UpdatePlaylistDragFeedback(sender, e);
    }

    private void OnPlaylistRowDragLeave(object? sender, DragEventArgs e)
    {
        // Clearing the local Background lets the styled background show again.
        if (sender is Border border)
            border.ClearValue(Border.BackgroundProperty);
    }

    private void OnPinnedRootDragLeave(object? sender, DragEventArgs e)
    {
        if (sender is Border border)
            border.ClearValue(Border.BackgroundProperty);
    }

    private void OnPlaylistListDragOver(object? sender, DragEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
            return;

        // Over a row or pinned root, that element's own drag-over handler sets the effects;
        // elsewhere the list area is treated as a drop onto a null target.
        if (!IsPointerOverPlaylistRow(e))
        {
            if (DataContext is MenuBuilderViewModel viewModel)
                e.DragEffects = GetPlaylistDropEffects(e, viewModel, null);
        }

        var pointerY = e.GetPosition(scrollViewer).Y;
        var viewportHeight = scrollViewer.Bounds.Height;
        double delta;
        // Speed rises linearly into the edge band. With threshold 40 and maximum 14, Y=10 gives
        // -14*(1-10/40) = -10.5 per tick, Y≥40 gives 0, and a negative Y clamps to -14. With a
        // 400-pixel viewport, Y=390 gives +10.5 at the bottom.
        if (pointerY < AutoScrollEdgeThreshold)
            delta = -MaxAutoScrollSpeed * Math.Clamp(1 - pointerY / AutoScrollEdgeThreshold, 0, 1);
        else if (pointerY > viewportHeight - AutoScrollEdgeThreshold)
            delta = MaxAutoScrollSpeed * Math.Clamp(1 - (viewportHeight - pointerY) / AutoScrollEdgeThreshold, 0, 1);
        else
            delta = 0;

        if (delta == 0)
        {
            StopAutoScrollTimer();
            return;
        }

        _autoScrollDelta = delta;
        // Only the first qualifying drag-over creates a timer; later ones just update the delta it
        // reads.
        if (_autoScrollTimer is not null)
            return;

        // Ticks every 16 ms, about 60 per second. Each tick adds the delta and clamps between 0
        // and the maximum offset, which is 0 when the content fits.
        _autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _autoScrollTimer.Tick += (_, _) =>
        {
            var offset = scrollViewer.Offset;
            var maxOffset = Math.Max(0, scrollViewer.Extent.Height - scrollViewer.Viewport.Height);
            scrollViewer.Offset = offset.WithY(Math.Clamp(offset.Y + _autoScrollDelta, 0, maxOffset));
        };
        _autoScrollTimer.Start();
    }

    private void OnPlaylistListDragLeave(object? sender, DragEventArgs e)
    {
        StopAutoScrollTimer();
    }

    private void StopAutoScrollTimer()
    {
        _autoScrollTimer?.Stop();
        // Setting the field to null lets the next drag-over near an edge create a fresh timer
        // bound to the scroll viewer it receives.
        _autoScrollTimer = null;
    }

    /// <summary>
    /// If the sender is not a Border or no view model is present, the drop is refused. The row is
    /// tinted only when a drop is allowed and the resource resolves to a brush; otherwise its
    /// background is cleared.
    /// </summary>
    private void UpdatePlaylistDragFeedback(object? sender, DragEventArgs e)
    {
        if (sender is not Border border || DataContext is not MenuBuilderViewModel viewModel)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        var node = (border.DataContext as PlaylistNodeViewModel);
        var effects = GetPlaylistDropEffects(e, viewModel, node);
        e.DragEffects = effects;
        if (effects != DragDropEffects.None && this.TryFindResource("AccentOrangeFaintBrush", out var accentFaintResource) && accentFaintResource is IBrush accentFaint)
            border.Background = accentFaint;
        else
            border.ClearValue(Border.BackgroundProperty);
    }

    /// <summary>
    /// Checks run in a fixed order: multi-node move, single-node move, then copies. Moves bypass
    /// CanDropOnto; a copy needs CanDropOnto and a source-path, device-file or OS-file payload. A
    /// null target means the list itself.
    /// </summary>
    private static DragDropEffects GetPlaylistDropEffects(DragEventArgs e, MenuBuilderViewModel viewModel, PlaylistNodeViewModel? targetNode)
    {
        var playlistNodes = e.DataTransfer.TryGetValue(MenuBuilderNodesFormat);
        if (playlistNodes is { Length: > 0 })
            return viewModel.CanMovePlaylistNodes(playlistNodes, targetNode) ? DragDropEffects.Move : DragDropEffects.None;

        var playlistNode = e.DataTransfer.TryGetValue(MenuBuilderNodeFormat);
        if (playlistNode is not null)
            return viewModel.CanMovePlaylistNode(playlistNode, targetNode) ? DragDropEffects.Move : DragDropEffects.None;

        if (viewModel.CanDropOnto(targetNode))
        {
            if (e.DataTransfer.Contains(SourceFilePathsFormat) || e.DataTransfer.Contains(DeviceFileNodeFormat) || e.DataTransfer.Contains(DataFormat.File))
                return DragDropEffects.Copy;
        }
        return DragDropEffects.None;
    }

    private void OnPlaylistRowDrop(object? sender, DragEventArgs e)
    {
        StopAutoScrollTimer();
        // Marked handled so that a list-level drop handler that skips handled events does not
        // apply the same drop again with a null target.
        e.Handled = true;

        if (sender is Border border)
            border.ClearValue(Border.BackgroundProperty);

        if (sender is not Border rowBorder)
            return;

        var target = rowBorder.DataContext as PlaylistNodeViewModel;
        HandlePlaylistDrop(e, target);
    }

    private void OnPlaylistListDrop(object? sender, DragEventArgs e)
    {
        StopAutoScrollTimer();
        HandlePlaylistDrop(e, null);
    }

    /// <summary>
    /// Follows the same payload priority as GetPlaylistDropEffects, so the effect shown during
    /// hover matches what the drop does.
    /// </summary>
    private void HandlePlaylistDrop(DragEventArgs e, PlaylistNodeViewModel? target)
    {
        if (DataContext is not MenuBuilderViewModel viewModel)
            return;

        var playlistNodes = e.DataTransfer.TryGetValue(MenuBuilderNodesFormat);
        if (playlistNodes is { Length: > 0 })
        {
            // Only the first node of a multi-node drag is passed to the protection check; a true
            // result cancels the whole move.
            if (!viewModel.ExplainProtectedBlock(playlistNodes[0], target))
                viewModel.MovePlaylistNodes(playlistNodes, target);
            return;
        }

        // A true result from ExplainProtectedBlock ends the drop before any move or copy happens.
        if (viewModel.ExplainProtectedBlock(e.DataTransfer.TryGetValue(MenuBuilderNodeFormat), target))
            return;

        var playlistNode = e.DataTransfer.TryGetValue(MenuBuilderNodeFormat);
        if (playlistNode is not null)
        {
            viewModel.MovePlaylistNode(playlistNode, target);
            return;
        }

        // Copies need a target that accepts drops. Paths from the source list are passed with
        // false and a device file with true.
        if (!viewModel.CanDropOnto(target))
            return;

        var paths = e.DataTransfer.TryGetValue(SourceFilePathsFormat);
        if (paths is { Length: > 0 })
        {
            viewModel.HandleInAppFileDrop(target, paths, false);
            return;
        }

        var node = e.DataTransfer.TryGetValue(DeviceFileNodeFormat);
        if (node is not null)
        {
            viewModel.HandleInAppFileDrop(target, new[] { node.FullPath }, true);
            return;
        }

        // Files from outside the app without a local path are skipped; if none remain, nothing is
        // added.
        var storageItems = e.DataTransfer.TryGetFiles();
        if (storageItems is { Length: > 0 })
        {
            var localPaths = new List<string>();
            foreach (var storageItem in storageItems)
            {
                var localPath = storageItem.TryGetLocalPath();
                if (localPath is not null)
                    localPaths.Add(localPath);
            }
            if (localPaths.Count > 0)
                viewModel.HandleExternalDrop(target, localPaths);
        }
    }

    /// <summary>
    /// Walks up from the drag source; any ancestor Border with the playlistRow or pinnedRoot class
    /// counts as being over a row.
    /// </summary>
    private static bool IsPointerOverPlaylistRow(DragEventArgs e)
    {
        if (e.Source is Visual visual)
            return visual.GetSelfAndVisualAncestors().OfType<Border>().Any(static border => border.Classes.Contains("playlistRow") || border.Classes.Contains("pinnedRoot"));
        return false;
    }
}
