/*
 * Drives the main view's drag-and-drop for media files, plus a few preview toggles: overlay
 * visibility, fixed frame and seek-bar keyframe markers. OnItemPointerDown records where a left
 * press began. OnGlobalPointerMove moves the drag ghost, outlines the tray item under the pointer
 * and, over the file tree, shows an insertion line while setting _insertionTargetDir.
 * OnGlobalPointerUp reads that target to move files into a folder; otherwise it attaches the item
 * to a tray item or adds it to the tray. The shared drag fields (_isDraggingFile, _draggedMedia,
 * _draggedItems, _insertionTargetDir, _lastTargetRow) are reset at the end of pointer up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using UnityEngine.UIElements;
using IxriTor.DOUGA.Core;
using IxriTor.DOUGA.Data;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        /// <summary>
        /// Shows the overlay button and opacity slider only when rootPath has a "Materials"
        /// subfolder. A null or empty root leaves all visibility unchanged.
        /// </summary>
        private void CheckOverlayFolder(string rootPath)
        {
            if (string.IsNullOrEmpty(rootPath)) return;
            bool exists = Directory.Exists(Path.Combine(rootPath, "Materials"));
            
            if (_globalOverlayButton != null) 
                _globalOverlayButton.style.display = exists ? DisplayStyle.Flex : DisplayStyle.None;
            
            if (_uiDocument != null)
            {
                var overlayOpacitySlider = _uiDocument.rootVisualElement.Q("OverlayOpacitySlider");
                if (overlayOpacitySlider != null) overlayOpacitySlider.style.display = exists ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // Once the button is hidden, no control is left to turn an active overlay off, so it
            // is switched off here.
            if (!exists && _isGlobalOverlayActive) ToggleGlobalOverlay(false);
        }

        /// <summary>
        /// Changes only the alpha of the overlay tint and keeps its RGB, so the slider value acts
        /// as opacity in Color's 0 to 1 alpha range.
        /// </summary>
        private void UpdateOverlayOpacity(float value)
        {
            if (_previewOverlayImage != null) { var c = _previewOverlayImage.tintColor; c.a = value; _previewOverlayImage.tintColor = c; }
        }

        /// <summary>
        /// Flips the mode, then refreshes the button colour, the frame overlay's visibility and the
        /// preview layout.
        /// </summary>
        private void OnFixedFrameClicked()
        {
            _isFixedFrameEnabled = !_isFixedFrameEnabled;
            UpdateFixedFrameButtonVisual();
            if (_fixedFrameOverlay != null) _fixedFrameOverlay.style.display = _isFixedFrameEnabled ? DisplayStyle.Flex : DisplayStyle.None;
            UpdatePreviewLayoutSync();
        }

        private void UpdateFixedFrameButtonVisual()
        {
            if (_fixedFrameButton == null) return;
            // When enabled, the button uses a fixed highlight colour; when disabled, it falls back
            // to the configured icon background.
            _fixedFrameButton.style.backgroundColor = _isFixedFrameEnabled ? new StyleColor(new Color(0.3f, 0.5f, 0.6f, 1f)) : new StyleColor(_viewConfig.IconBackgroundColor);
        }

        /// <summary>
        /// Rebuilds the markers from scratch each call, one per mosaic keyframe, so a non-video
        /// selection or a missing keyframe list leaves the bar empty.
        /// </summary>
        internal void UpdateSeekMarkers()
        {
            if (_seekMarkerContainer == null) return;
            _seekMarkerContainer.Clear();
            if (_selectedMedia == null || _selectedMedia.Type != MediaType.Video || _videoPlayer == null) return;
            var meta = MetadataManager.Instance.GetMetadata(_selectedMedia.FilePath);
            if (meta?.effects?.MosaicKeyframes == null) return;
            double d = _videoPlayer.length;
            // With a length of zero or near it, the division below would blow up, so no markers
            // are drawn.
            if (d <= 0.01) return;
            foreach (var kf in meta.effects.MosaicKeyframes)
            {
                // Position is the keyframe time as a percentage of the video length. Example: 15 s
                // in a 60 s video gives 25. Times past the end clamp to 100 and negative times
                // clamp to 0.
                float p = (float)(kf.Time / d) * 100f;
                if (p < 0) p = 0; if (p > 100) p = 100;
                var m = new VisualElement();
                m.style.position = Position.Absolute;
                m.style.left = Length.Percent(p);
                m.style.top = 0; m.style.bottom = 0;
                m.style.width = 2;
                m.style.backgroundColor = Color.yellow;
                // Ignoring picking lets pointer events pass through the 2 px markers to the
                // elements beneath them.
                m.pickingMode = PickingMode.Ignore;
                _seekMarkerContainer.Add(m);
            }
        }

        private void OnBookmarkClicked()
        {
            if (_selectedMedia == null) return;
            ToggleBookmark(_selectedMedia);
        }

        private void OnGlobalPointerMove(PointerMoveEvent evt)
        {
            // A mosaic drag or resize takes priority, and all file-drag feedback is skipped while
            // it runs.
            if (_isDraggingMosaic || _isResizingMosaic) { HandleMosaicDrag(evt); return; }
            if (_isDraggingFile && _draggedMedia != null)
            {
                // The 10 px offset keeps the ghost from sitting directly under the pointer.
                if (_dragGhost != null) { _dragGhost.style.left = evt.position.x + 10; _dragGhost.style.top = evt.position.y + 10; }
                VisualElement hoverTarget = null;
                if (_workTrayContent != null)
                {
                    // Every tray child's borders are cleared on each move. The last child whose
                    // bounds contain the pointer becomes the target, so at most one item is
                    // outlined green.
                    foreach (var child in _workTrayContent.Children()) {
                        child.style.borderTopColor = new StyleColor(StyleKeyword.Null); child.style.borderTopWidth = 0; child.style.borderBottomColor = new StyleColor(StyleKeyword.Null); child.style.borderBottomWidth = 0;
                        child.style.borderLeftColor = new StyleColor(StyleKeyword.Null); child.style.borderLeftWidth = 0; child.style.borderRightColor = new StyleColor(StyleKeyword.Null); child.style.borderRightWidth = 0;
                        if (child.worldBound.Contains(evt.position)) hoverTarget = child;
                    }
                }
                if (hoverTarget != null) {
                    hoverTarget.style.borderTopColor = new StyleColor(Color.green); hoverTarget.style.borderTopWidth = 2; hoverTarget.style.borderBottomColor = new StyleColor(Color.green); hoverTarget.style.borderBottomWidth = 2;
                    hoverTarget.style.borderLeftColor = new StyleColor(Color.green); hoverTarget.style.borderLeftWidth = 2; hoverTarget.style.borderRightColor = new StyleColor(Color.green); hoverTarget.style.borderRightWidth = 2;
                    // A tray item under the pointer takes the drop, so a folder target from an
                    // earlier position over the tree is dropped.
                    if (_dragInsertionLine != null) _dragInsertionLine.style.display = DisplayStyle.None;
                    _insertionTargetDir = null;
                }
                else if (_dragInsertionLine != null && _fileTreeView != null)
                {
                    // The line and the target are cleared on every move, so a folder target
                    // survives only while the pointer stays over a valid spot in the tree.
                    _dragInsertionLine.style.display = DisplayStyle.None; _insertionTargetDir = null;
                    if (_fileTreeView.worldBound.Contains(evt.position))
                    {
                        var root = _uiDocument.rootVisualElement;
                        // Pick returns the deepest element under the pointer. Walking up its
                        // parents finds the nearest "tree-item-row" and the enclosing tree item
                        // container, stopping at the root.
                        var picked = root.panel.Pick(evt.position);
                        VisualElement targetRow = null; VisualElement itemContainer = null;
                        VisualElement current = picked;
                        while (current != null && current != root) {
                            if (targetRow == null && current.ClassListContains("tree-item-row")) targetRow = current;
                            if (current.ClassListContains("unity-tree-view__item")) { itemContainer = current; break; }
                            current = current.parent;
                        }

                        // Rows carry their MediaData in userData. A row without it is treated like
                        // empty tree space.
                        if (targetRow != null && targetRow.userData is MediaData targetMedia)
                        {
                            var highlightTarget = itemContainer ?? targetRow;
                            // Clears the previous row's highlight when the pointer moves to a
                            // different row.
                            if (_lastTargetRow != null && _lastTargetRow != highlightTarget) _lastTargetRow.style.backgroundColor = new StyleColor(StyleKeyword.Null);
                            _lastTargetRow = highlightTarget;
                            // The top and bottom 30% of a row are insertion zones. Example: a 20
                            // px row gives a 6 px threshold, so the line shows within 6 px of
                            // either edge. The middle 8 px shows no line and leaves no target. The
                            // target is the folder that contains the row's file.
                            float threshold = targetRow.worldBound.height * 0.3f;
                            bool isTop = evt.position.y < targetRow.worldBound.y + threshold; bool isBottom = evt.position.y > targetRow.worldBound.yMax - threshold;
                            if (isTop || isBottom)
                            {
                                _dragInsertionLine.style.display = DisplayStyle.Flex; _dragInsertionLine.style.left = targetRow.worldBound.x; _dragInsertionLine.style.width = targetRow.worldBound.width;
                                _dragInsertionLine.style.top = isTop ? targetRow.worldBound.y : targetRow.worldBound.yMax;
                                _insertionTargetDir = Path.GetDirectoryName(targetMedia.FilePath);
                                highlightTarget.style.backgroundColor = new StyleColor(Color.clear);
                            }
                            else highlightTarget.style.backgroundColor = new StyleColor(StyleKeyword.Null);
                        }
                        else
                        {
                            if (_lastTargetRow != null) { _lastTargetRow.style.backgroundColor = new StyleColor(StyleKeyword.Null); _lastTargetRow = null; }
                            // Over the tree but not over a row, the drop targets the current root,
                            // or _initialPath when no root is set.
                            _insertionTargetDir = !string.IsNullOrEmpty(_currentRootPath) ? _currentRootPath : _initialPath;
                        }
                    }
                }
            }
        }

        private void OnGlobalPointerUp(PointerUpEvent evt)
        {
            // Feedback is cleared before any early return, so no highlight or line outlives the
            // drag.
            if (_dragGhost != null) _dragGhost.style.display = DisplayStyle.None;
            if (_dragInsertionLine != null) _dragInsertionLine.style.display = DisplayStyle.None;
            if (_lastTargetRow != null) { _lastTargetRow.style.backgroundColor = new StyleColor(StyleKeyword.Null); _lastTargetRow = null; }
            if (_workTrayContent != null) { foreach (var child in _workTrayContent.Children()) { child.style.borderTopColor = new StyleColor(StyleKeyword.Null); child.style.borderTopWidth = 0; child.style.borderBottomColor = new StyleColor(StyleKeyword.Null); child.style.borderBottomWidth = 0; child.style.borderLeftColor = new StyleColor(StyleKeyword.Null); child.style.borderLeftWidth = 0; child.style.borderRightColor = new StyleColor(StyleKeyword.Null); child.style.borderRightWidth = 0; } }
            
            // A drag without a multi-selection still drops the single pressed item.
            if (_isDraggingFile && _draggedItems.Count == 0 && _draggedMedia != null) _draggedItems.Add(_draggedMedia);
            // Called on every pointer up, before the file-drop logic.
            HandleMosaicUp();

            if (_isDraggingFile && _draggedItems.Count > 0)
            {
                bool moveCompleted = false;
                if (!string.IsNullOrEmpty(_insertionTargetDir))
                {
                    if (!string.IsNullOrEmpty(_currentRootPath))
                    {
                        // Both paths become full paths without trailing separators and are
                        // compared by case-insensitive prefix.
                        string targetFull = Path.GetFullPath(_insertionTargetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        string rootFull = Path.GetFullPath(_currentRootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        if (!targetFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                        {
                            ShowSystemMessage(LocalizationManager.Get("Msg_CannotMoveOutsideRoot", "ルートフォルダの外には移動できません。"), 3.0f);
                            // A rejected drop resets the drag fields itself, because this return
                            // skips the reset at the end of the method.
                            _insertionTargetDir = null; _isDraggingFile = false; _draggedMedia = null; _draggedItems.Clear();
                            return;
                        }
                    }

                    // 選択されたアイテムのうち、親フォルダが同時に選択されていないものだけを抽出
                    var rootItems = new List<MediaData>();
                    // Sorting by path length puts parents before their descendants, so any item
                    // under an already kept path is dropped. Example: dragging "A" and "A/b.png"
                    // keeps only "A".
                    foreach (var item in _draggedItems.OrderBy(x => x.FilePath.Length))
                    {
                        if (!rootItems.Any(parent => item.FilePath.StartsWith(parent.FilePath + Path.DirectorySeparatorChar) || item.FilePath.StartsWith(parent.FilePath + Path.AltDirectorySeparatorChar)))
                            rootItems.Add(item);
                    }

                    bool itemsMoved = false;
                    foreach (var media in rootItems)
                    {
                        // 移動先が自分の現在の親と同じ場合はスキップ
                        if (Path.GetFullPath(Path.GetDirectoryName(media.FilePath)) == Path.GetFullPath(_insertionTargetDir) || string.Equals(media.FilePath, _insertionTargetDir, StringComparison.OrdinalIgnoreCase)) continue;
                        MoveMedia(media, _insertionTargetDir);
                        itemsMoved = true;
                    }
                    // The list refreshes only if something moved. If every item already sat in the
                    // target folder, moveCompleted stays false and the drop falls through to the
                    // tray handling.
                    if (itemsMoved)
                    {
                        if (!string.IsNullOrEmpty(_currentRootPath)) RefreshList(_currentRootPath);
                        moveCompleted = true;
                    }
                }

                if (!moveCompleted)
                {
                    if (_workTrayContent != null)
                    {
                        VisualElement droppedOn = null;
                        // Takes the first tray child whose bounds contain the release point.
                        foreach (var child in _workTrayContent.Children()) { if (child.worldBound.Contains(evt.position)) { droppedOn = child; break; } }
                        bool isComplex = false;
                        // A single item dropped on a tray item can combine with it. Audio on an
                        // image item becomes its audio. An image on an item with no overlay, other
                        // than the item's own media, becomes its overlay with default scale,
                        // position and opacity.
                        if (droppedOn != null && _draggedItems.Count == 1)
                        {
                            MediaData draggedM = _draggedItems[0];
                            var tItem = droppedOn.userData as TimelineItem;
                            if (tItem != null) {
                                if (draggedM.Type == MediaType.Audio && tItem.MainMedia.Type == MediaType.Image) {
                                    // The visual refresh runs once the duration sync task
                                    // finishes, whether or not it succeeds. It runs on the
                                    // captured synchronization context, so the UI is updated on
                                    // the thread that started the drop.
                                    tItem.AudioMedia = draggedM; ApplyAudioDurationSync(tItem, draggedM).ContinueWith(t => UpdateTrayItemVisual(droppedOn, tItem), TaskScheduler.FromCurrentSynchronizationContext());
                                    isComplex = true;
                                } else if (draggedM.Type == MediaType.Image && !tItem.HasOverlay && tItem.MainMedia != draggedM) {
                                    tItem.OverlayMedia = draggedM; tItem.OverlayScale = 1.0f; tItem.OverlayPosition = Vector2.zero; tItem.OverlayOpacity = 1.0f;
                                    UpdateTrayItemVisual(droppedOn, tItem); isComplex = true;
                                }
                            }
                        }
                        if (!isComplex)
                        {
                            // Without a combine, a drop anywhere over the tray scroll view or its
                            // content appends every dragged item in selection order.
                            if ((_workTrayScrollView != null && _workTrayScrollView.worldBound.Contains(evt.position)) || (_workTrayContent != null && _workTrayContent.worldBound.Contains(evt.position)))
                            {
                                foreach (var m in _draggedItems) AddToTray(m, true);
                                moveCompleted = true;
                            }
                        }
                        else moveCompleted = true;
                    }
                }
            }
            // Clears all drag state, so the next press starts a fresh drag with no leftover target
            // or selection.
            _isDraggingFile = false; _isDraggingRange = false; _draggedMedia = null; _draggedItems.Clear(); _insertionTargetDir = null; _dragStartPosition = Vector2.zero;
        }

        private void OnItemPointerDown(PointerDownEvent evt, MediaData media) 
        { 
            // Only the primary button (0) records a start position. Other buttons leave the
            // previous value in place.
            if (evt.button == 0) 
            { 
                _dragStartPosition = evt.position; 
            } 
        }
    }
}
