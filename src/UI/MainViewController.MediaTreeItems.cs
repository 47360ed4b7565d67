/*
 * Builds the rows of the media tree views and wires their input to drag-and-drop moves and the
 * tray. The row template is sized by the current view mode when it is made. The bind step fills a
 * recycled row with its item's name, clipboard highlight and thumbnail or coloured icon, and
 * stores the item in userData for the pointer handlers. On the file tree, pointer-down records the
 * start position and the pending items, a move of more than 10 pixels turns them into a drag, and
 * pointer-up on a row moves them into a folder and clears the drag state. Two helpers turn task
 * and VideoPlayer events into continuations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;
using IxriTor.DOUGA.Core;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        private void ConfigureMediaTreeView(TreeView tv)
        {
            // Passing tv lets each row's handlers tell whether they belong to _fileTreeView, since
            // only that tree starts drags.
            tv.makeItem = () => CreateMediaTreeItem(tv);

            tv.bindItem = (element, index) =>
            {
                MediaData media = tv.GetItemDataForIndex<MediaData>(index);
                if (media == null) return;

                // Rows are reused for different items, so userData must be set on every bind; the
                // pointer and click handlers read the current item from it.
                element.userData = media;
                Label nameLabel = element.Q<Label>("name");
                Image icon = element.Q<Image>("icon");

                string displayName = media.FileName;
                if (media.Type == MediaType.Folder)
                {
                    // Only direct children that are not folders are counted; a folder holding 3
                    // images and 2 subfolders shows "Name (3)", and null Children shows "(0)".
                    int fileCount = media.Children != null ? media.Children.Count(c => c.Type != MediaType.Folder) : 0;
                    displayName = string.Format("{0} ({1})", media.FileName, fileCount);
                }

                if (nameLabel != null) nameLabel.text = displayName;

                // Every branch sets both background and opacity, so a recycled row never keeps the
                // cut or copy highlight of the item it showed before.
                if (_clipboardManager.Contains(media.FilePath))
                {
                    if (_clipboardManager.IsCutMode)
                    {
                        element.style.backgroundColor = new StyleColor(new Color(1f, 0.5f, 0f, 0.3f));
                        element.style.opacity = 0.7f;
                    }
                    else
                    {
                        element.style.backgroundColor = new StyleColor(new Color(0f, 1f, 1f, 0.3f));
                        element.style.opacity = 1f;
                    }
                }
                else
                {
                    // StyleKeyword.Null removes the inline colour so the stylesheet colour applies
                    // again.
                    element.style.backgroundColor = new StyleColor(StyleKeyword.Null);
                    element.style.opacity = 1f;
                }

                if (icon == null) return;

                // The icon is reset first because a reused row may still hold the previous item's
                // texture.
                icon.image = null;
                icon.style.backgroundColor = new StyleColor(Color.clear);

                // List mode never loads textures; its rows get only the coloured squares below.
                bool showThumbnail = _currentViewMode != ListViewMode.List;
                bool hasThumbnail = false;
                if (showThumbnail)
                {
                    if (media.Type == MediaType.Image)
                    {
                        Texture2D texture = LoadTexture(media.FilePath);
                        if (texture != null)
                        {
                            icon.image = texture;
                            hasThumbnail = true;
                        }
                    }
                    else if (media.Type == MediaType.Video)
                    {
                        string directory = Path.GetDirectoryName(media.FilePath);
                        string baseName = Path.GetFileNameWithoutExtension(media.FilePath);
                        // A video's thumbnail is looked up beside it, so "D:/m/clip.mp4" uses
                        // "D:/m/Thumbnails/clip.jpg", and only if that file exists.
                        string thumbnailPath = Path.Combine(directory, "Thumbnails", baseName + ".jpg");
                        if (File.Exists(thumbnailPath))
                        {
                            Texture2D thumbnail = LoadTexture(thumbnailPath);
                            if (thumbnail != null)
                            {
                                icon.image = thumbnail;
                                hasThumbnail = true;
                            }
                        }
                    }
                }

                // A loaded thumbnail skips the coloured fallback; images and videos without one
                // fall through to it.
                if (hasThumbnail)
                {
                    icon.style.backgroundColor = new StyleColor(Color.clear);
                    return;
                }

                if (media.Type == MediaType.Folder)
                {
                    icon.image = null;
                    // The match ignores case, so a folder named "trash" also gets the orange
                    // square.
                    if (media.FileName.Equals("Thumbnails", StringComparison.OrdinalIgnoreCase) ||
                        media.FileName.Equals("Trash", StringComparison.OrdinalIgnoreCase))
                    {
                        icon.style.backgroundColor = new StyleColor(new Color(1f, 0.64f, 0f));
                        return;
                    }
                    icon.style.backgroundColor = new StyleColor(Color.yellow);
                }
                else if (media.Type == MediaType.Video)
                {
                    icon.style.backgroundColor = new StyleColor(new Color(0.2f, 0.6f, 1f));
                }
                else if (media.Type == MediaType.Audio)
                {
                    icon.style.backgroundColor = new StyleColor(new Color(0.8f, 0.4f, 0.8f));
                }
                else
                {
                    // This branch covers images without a loaded texture and every type not named
                    // above.
                    icon.style.backgroundColor = new StyleColor(new Color(0.2f, 0.8f, 0.2f));
                }
            };

            tv.selectionChanged += items => OnSelectionChanged(items, tv);

            tv.RegisterCallback<ContextualMenuPopulateEvent>(evt =>
            {
                // A Delete Bookmark entry is added on any right-click while a selection exists;
                // DeleteSelectedBookmarks decides what it acts on.
                if (tv.selectedItems == null) return;
                evt.menu.AppendAction(
                    LocalizationManager.Get("Menu_DeleteBookmark", "Delete Bookmark"),
                    action => DeleteSelectedBookmarks(tv),
                    DropdownMenuAction.Status.Normal);
            });

            tv.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Delete)
                {
                    DeleteSelectedBookmarks(tv);
                    // Stopping the event keeps the Delete key from reaching other handlers after
                    // the bookmarks are removed.
                    evt.StopPropagation();
                }
            });
        }

        private VisualElement CreateMediaTreeItem(TreeView tv)
        {
            VisualElement container = new VisualElement();
            container.AddToClassList("tree-item-row");
            container.style.flexDirection = FlexDirection.Row;
            container.style.alignItems = Align.Center;
            // Heights of 100, 44 and 22 pixels are fixed when the row is made, so _currentViewMode
            // is read here and not at bind time.
            if (_currentViewMode == ListViewMode.LargeThumbnail)
            {
                container.style.height = 100f;
            }
            else if (_currentViewMode == ListViewMode.SmallThumbnail)
            {
                container.style.height = 44f;
            }
            else
            {
                container.style.height = 22f;
            }

            Image icon = new Image();
            icon.name = "icon";
            if (_currentViewMode == ListViewMode.LargeThumbnail)
            {
                icon.style.width = 90f;
                icon.style.height = 90f;
                icon.style.marginRight = 10f;
            }
            else if (_currentViewMode == ListViewMode.SmallThumbnail)
            {
                icon.style.width = 40f;
                icon.style.height = 40f;
                icon.style.marginRight = 8f;
            }
            else
            {
                icon.style.width = 16f;
                icon.style.height = 16f;
                icon.style.marginRight = 5f;
            }
            // A zero flexShrink keeps the icon at its set width when a long name fills the row.
            icon.style.flexShrink = 0f;
            icon.scaleMode = ScaleMode.ScaleToFit;

            Label nameLabel = new Label();
            nameLabel.name = "name";
            nameLabel.style.marginTop = 0f;
            nameLabel.style.marginBottom = 0f;
            nameLabel.style.paddingBottom = 0f;
            nameLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            nameLabel.style.flexGrow = 1f;
            nameLabel.style.flexShrink = 1f;
            nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
            nameLabel.style.overflow = Overflow.Hidden;
            nameLabel.style.textOverflow = TextOverflow.Ellipsis;
            if (_currentViewMode == ListViewMode.LargeThumbnail)
            {
                nameLabel.style.fontSize = 14f;
                // Large rows let names wrap, overriding the NoWrap set above.
                nameLabel.style.whiteSpace = WhiteSpace.Normal;
            }

            container.Add(icon);
            container.Add(nameLabel);
            container.style.flexGrow = 1f;

            // Registered for the trickle-down phase, so it runs before handlers on the icon and
            // label.
            container.RegisterCallback<PointerDownEvent>(evt =>
            {
                // A right-click on a bound row opens the custom file menu at the pointer and ends
                // the event there.
                if (evt.button == 1)
                {
                    MediaData contextMedia = container.userData as MediaData;
                    if (contextMedia != null)
                    {
                        ShowCustomFileMenu(contextMedia, evt.position);
                        evt.StopPropagation();
                        return;
                    }
                }

                if (evt.button != 0) return;

                MediaData media = container.userData as MediaData;
                if (media == null) return;

                // The tree's selection read here may be the one from before this click, so the
                // clicked item is added to the pending drag items when it is not already among
                // them.
                if (tv == _fileTreeView)
                {
                    _dragStartPosition = evt.position;
                    _lastClickedMedia = media;
                    _pendingDragItems.Clear();
                    IEnumerable<object> selected = tv.selectedItems;
                    bool clickedIsSelected = false;
                    if (selected != null)
                    {
                        foreach (object selectedItem in selected)
                        {
                            // Entries that do not resolve to a MediaData are left out of the drag.
                            MediaData selectedMedia = ResolveMediaData(selectedItem, null);
                            if (selectedMedia == null) continue;
                            _pendingDragItems.Add(selectedMedia);
                            if (selectedMedia.FilePath == media.FilePath) clickedIsSelected = true;
                        }
                    }

                    if (!clickedIsSelected && !_pendingDragItems.Contains(media))
                    {
                        _pendingDragItems.Add(media);
                    }
                }
                else
                {
                    _lastClickedMedia = media;
                }

                OnItemPointerDown(evt, media);
            }, TrickleDown.TrickleDown);

            container.RegisterCallback<PointerMoveEvent>(evt =>
            {
                // pressedButtons equal to 1 means only the primary button is held, and no new drag
                // starts while one is already running.
                if (evt.pressedButtons != 1 || _isDraggingFile) return;

                MediaData media = container.userData as MediaData;
                if (media == null) return;
                if (tv != _fileTreeView) return;
                // Moves of 10 pixels or less from the pointer-down position count as a click, not
                // a drag.
                if (Vector2.Distance(evt.position, _dragStartPosition) <= 10f) return;

                _draggedItems.Clear();
                _draggedMedia = null;
                if (_pendingDragItems.Count > 0)
                {
                    _draggedItems.AddRange(_pendingDragItems);
                }
                else
                {
                    _draggedItems.Add(media);
                }

                bool hasFiles = _draggedItems.Any(x => x.Type != MediaType.Folder);
                bool hasFolders = _draggedItems.Any(x => x.Type == MediaType.Folder);
                // Files and folders together are refused with a message, and _isDraggingFile stays
                // false.
                if (hasFiles && hasFolders)
                {
                    ShowSystemMessage(LocalizationManager.Get("Msg_MixedDragError", "ファイルとフォルダを同時に移動することはできません。"), 3f);
                    return;
                }

                _isDraggingFile = true;
                // If the list were empty, the row's own item would stand in as the dragged media.
                _draggedMedia = _draggedItems.FirstOrDefault() ?? media;
                if (_dragGhost != null)
                {
                    _dragGhost.style.display = DisplayStyle.Flex;
                    // For three items led by "a.png" the ghost reads "a.png (+2)".
                    string countSuffix = _draggedItems.Count > 1 ? string.Format(" (+{0})", _draggedItems.Count - 1) : "";
                    _dragGhost.text = _draggedMedia.FileName + countSuffix;
                    _dragGhost.style.left = evt.position.x;
                    _dragGhost.style.top = evt.position.y;
                }
            });

            container.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!_isDraggingFile || _draggedItems.Count == 0) return;

                MediaData target = container.userData as MediaData;
                if (target == null) return;
                // While the insertion line is showing, a drop on this row does nothing here and
                // the drag state is left as it is.
                if (_dragInsertionLine != null && _dragInsertionLine.style.display == DisplayStyle.Flex) return;

                // A file target drops into its own directory, so dropping onto "D:/m/a/x.png"
                // moves items into "D:/m/a".
                string destinationFolder = target.Type == MediaType.Folder ? target.FilePath : Path.GetDirectoryName(target.FilePath);
                if (string.IsNullOrEmpty(destinationFolder)) return;

                List<MediaData> movable = new List<MediaData>();
                foreach (MediaData dragged in _draggedItems)
                {
                    if (dragged.FilePath == target.FilePath) continue;
                    // A folder dropped onto itself as the destination is skipped.
                    if (string.Equals(dragged.FilePath, destinationFolder, StringComparison.OrdinalIgnoreCase)) continue;

                    if (dragged.Type == MediaType.Folder)
                    {
                        // Both paths are made full and lose any trailing separator before
                        // comparing, so a folder cannot move into itself or into one of its
                        // descendants.
                        string draggedFullPath = Path.GetFullPath(dragged.FilePath).TrimEnd(Path.DirectorySeparatorChar);
                        string destinationFullPath = Path.GetFullPath(destinationFolder).TrimEnd(Path.DirectorySeparatorChar);
                        // The separator is appended so that "D:/m/ab" is not taken as lying inside
                        // "D:/m/a".
                        if (string.Equals(destinationFullPath, draggedFullPath, StringComparison.OrdinalIgnoreCase) ||
                            destinationFullPath.StartsWith(draggedFullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    }

                    // Items already in the destination folder are skipped, because moving them
                    // would not change their location.
                    if (!string.Equals(Path.GetDirectoryName(dragged.FilePath), destinationFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        movable.Add(dragged);
                    }
                }

                if (movable.Count == 0) return;

                List<MediaData> topLevelItems = new List<MediaData>();
                // Shorter paths come first, so parents are met before their contents; with
                // "D:/m/a" and "D:/m/a/b" both dragged, only "D:/m/a" is moved and "b" goes with
                // it.
                foreach (MediaData item in movable.OrderBy(x => x.FilePath.Length).ToList())
                {
                    bool isNested = topLevelItems.Any(parent =>
                        item.FilePath.StartsWith(parent.FilePath + Path.DirectorySeparatorChar) ||
                        item.FilePath.StartsWith(parent.FilePath + Path.AltDirectorySeparatorChar));
                    if (!isNested) topLevelItems.Add(item);
                }

                bool moved = false;
                foreach (MediaData media in topLevelItems)
                {
                    MoveMedia(media, destinationFolder);
                    moved = true;
                }

                // The list is refreshed once, after all moves, and only when a root path is set.
                if (moved && !string.IsNullOrEmpty(_currentRootPath))
                {
                    RefreshList(_currentRootPath);
                }

                // Reaching this point clears the drag state and hides the ghost so the next
                // pointer-down starts a fresh drag.
                _isDraggingFile = false;
                _draggedMedia = null;
                _draggedItems.Clear();
                if (_dragGhost != null) _dragGhost.style.display = DisplayStyle.None;
                evt.StopPropagation();
            });

            container.RegisterCallback<ClickEvent>(evt =>
            {
                // Only a left-button double-click adds the item to the tray, and it is ignored
                // while the adjust tab is visible.
                if (evt.clickCount != 2 || evt.button != 0) return;

                MediaData media = container.userData as MediaData;
                if (media == null) return;
                if (_tabContentAdjust != null && _tabContentAdjust.style.display == DisplayStyle.Flex) return;

                AddToTray(media, true);
            });

            return container;
        }

        /// <summary>
        /// The continuation is not returned, so callers cannot wait for the visual update or see
        /// its errors.
        /// </summary>
        private void UpdateTrayItemVisualWhenDone(Task task, VisualElement droppedOn, TimelineItem tItem)
        {
            // UpdateTrayItemVisual runs once the task has finished, whether it completed, faulted
            // or was cancelled, back on the main thread that owns the UI elements.
            task.ContinueWith(t => UpdateTrayItemVisual(droppedOn, tItem), TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// The result is true when prepareCompleted fires and false when errorReceived fires.
        /// TrySetResult makes the first event decide and ignores later ones. The method only
        /// subscribes, so preparation must be started after calling it; a prepare that finished
        /// earlier would not raise the event again, and the task would stay pending.
        /// </summary>
        private Task<bool> WaitForVideoPrepareAsync(VideoPlayer player)
        {
            TaskCompletionSource<bool> tcsPrepare = new TaskCompletionSource<bool>();
            VideoPlayer.EventHandler onPrepared = source => tcsPrepare.TrySetResult(true);
            VideoPlayer.ErrorEventHandler onError = (source, msg) => tcsPrepare.TrySetResult(false);
            player.prepareCompleted += onPrepared;
            player.errorReceived += onError;
            // Both handlers leave the player once the result is set, so repeated waits do not
            // pile up on it.
            tcsPrepare.Task.ContinueWith(_ => { player.prepareCompleted -= onPrepared; player.errorReceived -= onError; }, TaskContinuationOptions.ExecuteSynchronously);
            // There is no timeout, so the task stays pending until the player raises one of the
            // two events.
            return tcsPrepare.Task;
        }
    }
}
