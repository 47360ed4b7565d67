/*
 * Filters the media tree by keyword and file format, and manages the work tray of timeline items.
 * SetupSearchUI finds the search controls, restores their values from PlayerPrefs and registers
 * handlers, so each toggle or text change reruns ExecuteSearch. ExecuteSearch copies the matching
 * branches of _mediaList through FilterMediaRecursive and IsMatch, then hands the result to
 * BuildTreeData and the tree view. On the tray side, _timelineItems and the children of
 * _workTrayContent are kept in step: AddToTray appends to both, and clearing or folder play
 * empties both together. HandleTrayDrop turns dropped paths into MediaData and attaches audio to
 * an image item when the audio is dropped onto it.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.IO;
using System.Collections.Generic; // List
using System;
using System.Linq;
using IxriTor.DOUGA.Core;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        /// <summary>
        /// Looks up the search controls by name in the given root. Any control that is missing
        /// stays null, and every later use checks for null. When the UXML has no audio toggle but
        /// does have an MP4 toggle with a parent, an Audio toggle is created beside it. It gets the
        /// MP4 toggle's USS classes and right margin so that it lines up with the other format
        /// toggles.
        /// </summary>
        private void SetupSearchUI(VisualElement root)
        {
            _searchInput = root.Q<TextField>("SearchInput");
            _searchNameToggle = root.Q<Toggle>("SearchNameToggle");
            _searchTagsToggle = root.Q<Toggle>("SearchTagsToggle");
            _searchNoteToggle = root.Q<Toggle>("SearchNoteToggle");
            _searchButton = root.Q<Button>("SearchButton");
            _searchClearButton = root.Q<Button>("SearchClearButton");
            _searchMp4Toggle = root.Q<Toggle>("SearchMp4Toggle");
            _searchPngToggle = root.Q<Toggle>("SearchPngToggle");
            _searchJpgToggle = root.Q<Toggle>("SearchJpgToggle");
            _searchAudioToggle = root.Q<Toggle>("SearchAudioToggle");

            if (_searchAudioToggle == null && _searchMp4Toggle != null && _searchMp4Toggle.parent != null)
            {
                _searchAudioToggle = new Toggle("Audio");
                _searchAudioToggle.name = "SearchAudioToggle";
                _searchMp4Toggle.parent.Add(_searchAudioToggle);
                // Copy styling
                foreach (var cls in _searchMp4Toggle.GetClasses())
                {
                    _searchAudioToggle.AddToClassList(cls);
                }
                _searchAudioToggle.style.marginRight = _searchMp4Toggle.style.marginRight;
            }

            // 2. Register Callbacks (Just the button click, changed events are handled in RegisterSearchCallbacks)
            if (_searchButton != null)
            {
                // Only button clicks are wired here; text and toggle changes are handled by
                // RegisterSearchCallbacks.
                _searchButton.clicked += OnSearchClicked;
            }
            if (_searchClearButton != null)
            {
                _searchClearButton.clicked += OnSearchClearClicked;
            }


            // 1. Register Callbacks (Unify logic)
            RegisterSearchCallbacks();
            
            // 3. Init Values from PlayerPrefs
            if (_searchNameToggle != null)
            {
                // The search handlers are registered before these assignments, so setting a stored
                // value that differs from the current one may raise a change event and rerun
                // ExecuteSearch. Missing prefs default to 1, so every filter starts switched on
                // when nothing has been saved yet.
                _searchNameToggle.value = PlayerPrefs.GetInt(PREF_SEARCH_NAME, 1) == 1;
            }
            
            if (_searchTagsToggle != null)
            {
                _searchTagsToggle.value = PlayerPrefs.GetInt(PREF_SEARCH_TAGS, 1) == 1;
            }
            
            if (_searchNoteToggle != null)
            {
                _searchNoteToggle.value = PlayerPrefs.GetInt(PREF_SEARCH_NOTE, 1) == 1;
            }
            
            // The format toggles use literal pref keys, and each key must match the one in its
            // save callback below or the stored value would never be read back.
            if (_searchMp4Toggle != null) _searchMp4Toggle.value = PlayerPrefs.GetInt("DOUGA_Search_MP4", 1) == 1;
            if (_searchPngToggle != null) _searchPngToggle.value = PlayerPrefs.GetInt("DOUGA_Search_PNG", 1) == 1;
            if (_searchJpgToggle != null) _searchJpgToggle.value = PlayerPrefs.GetInt("DOUGA_Search_JPG", 1) == 1;
            if (_searchAudioToggle != null) _searchAudioToggle.value = PlayerPrefs.GetInt("DOUGA_Search_Audio", 1) == 1;
            
            // 4. Register Save Callbacks
            if (_searchNameToggle != null) 
                _searchNameToggle.RegisterValueChangedCallback(evt => { PlayerPrefs.SetInt(PREF_SEARCH_NAME, evt.newValue ? 1 : 0); PlayerPrefs.Save(); });
                
            // Each toggle ends up with two change callbacks. This one writes 1 or 0 and calls
            // PlayerPrefs.Save at once; the one from RegisterSearchCallbacks reruns the search.
            if (_searchTagsToggle != null) 
                _searchTagsToggle.RegisterValueChangedCallback(evt => { PlayerPrefs.SetInt(PREF_SEARCH_TAGS, evt.newValue ? 1 : 0); PlayerPrefs.Save(); });
                
            if (_searchNoteToggle != null) 
                _searchNoteToggle.RegisterValueChangedCallback(evt => { PlayerPrefs.SetInt(PREF_SEARCH_NOTE, evt.newValue ? 1 : 0); PlayerPrefs.Save(); });

            if (_searchMp4Toggle != null) 
                _searchMp4Toggle.RegisterValueChangedCallback(evt => { PlayerPrefs.SetInt("DOUGA_Search_MP4", evt.newValue ? 1 : 0); PlayerPrefs.Save(); });
            if (_searchPngToggle != null) 
                _searchPngToggle.RegisterValueChangedCallback(evt => { PlayerPrefs.SetInt("DOUGA_Search_PNG", evt.newValue ? 1 : 0); PlayerPrefs.Save(); });
            if (_searchJpgToggle != null) 
                _searchJpgToggle.RegisterValueChangedCallback(evt => { PlayerPrefs.SetInt("DOUGA_Search_JPG", evt.newValue ? 1 : 0); PlayerPrefs.Save(); });
            if (_searchAudioToggle != null) 
                _searchAudioToggle.RegisterValueChangedCallback(evt => { PlayerPrefs.SetInt("DOUGA_Search_Audio", evt.newValue ? 1 : 0); PlayerPrefs.Save(); });
        }

        /// <summary>
        /// Reruns ExecuteSearch with the current text. Does nothing when the input field was not
        /// found.
        /// </summary>
        private void OnSearchClicked()
        {
            if (_searchInput != null)
            {
                ExecuteSearch(_searchInput.value);
            }
        }

        /// <summary>
        /// Clearing the field raises its change callback only if the text actually changes, so the
        /// direct ExecuteSearch("") call below makes sure the tree is rebuilt even when the field
        /// was already empty or is missing.
        /// </summary>
        private void OnSearchClearClicked()
        {
             if (_searchInput != null)
             {
                 _searchInput.value = ""; // This should trigger the changed event
             }
             ExecuteSearch(""); 
        }
        
        /// <summary>
        /// Every filter toggle reruns the search with the current text. The text is read through
        /// ?., so a missing input passes null, which ExecuteSearch and IsMatch treat like an empty
        /// keyword. The text field searches on every edit, using evt.newValue.
        /// </summary>
        private void RegisterSearchCallbacks()
        {
             // Auto Update on Toggle Change
             if (_searchNameToggle != null)
             {
                 _searchNameToggle.RegisterValueChangedCallback(evt => { ExecuteSearch(_searchInput?.value); });
             }
             if (_searchTagsToggle != null)
             {
                 _searchTagsToggle.RegisterValueChangedCallback(evt => { ExecuteSearch(_searchInput?.value); });
             }
             if (_searchNoteToggle != null)
             {
                 _searchNoteToggle.RegisterValueChangedCallback(evt => { ExecuteSearch(_searchInput?.value); });
             }
             
 if (_searchMp4Toggle != null) _searchMp4Toggle.RegisterValueChangedCallback(evt => { ExecuteSearch(_searchInput?.value); });
             if (_searchPngToggle != null) _searchPngToggle.RegisterValueChangedCallback(evt => { ExecuteSearch(_searchInput?.value); });
             if (_searchJpgToggle != null) _searchJpgToggle.RegisterValueChangedCallback(evt => { ExecuteSearch(_searchInput?.value); });
             if (_searchAudioToggle != null) _searchAudioToggle.RegisterValueChangedCallback(evt => { ExecuteSearch(_searchInput?.value); });
             
             // Live search on text change
             if (_searchInput != null) 
             {
                 _searchInput.RegisterValueChangedCallback(evt => {
                     ExecuteSearch(evt.newValue);
                 });
             }
        }
        
        /// <summary>
        /// Returns early until _mediaList exists. With no keyword and all four formats on,
        /// filtering is skipped and the tree is rebuilt from the full list. Otherwise a pruned tree
        /// is built from clones made in FilterMediaRecursive, and _mediaList stays the source for
        /// the next search.
        /// </summary>
        private void ExecuteSearch(string keyword)
        {
            if (_mediaList == null) return;
    
            // If keywords empty, we still need to process filters.
    
            // 2. Filter Extensions (Global Format Filter)
            bool showMp4 = _searchMp4Toggle != null ? _searchMp4Toggle.value : true; 
            // A missing format toggle counts as on, so that format is not hidden by the filter.
            bool showPng = _searchPngToggle != null ? _searchPngToggle.value : true;
            bool showJpg = _searchJpgToggle != null ? _searchJpgToggle.value : true;
            bool showAudio = _searchAudioToggle != null ? _searchAudioToggle.value : true;
            
            // Optimization: If filter (keyword) is empty AND all formats are ON, show ALL data.
            // So we should skip the deep cloning/filtering process.
            if (string.IsNullOrEmpty(keyword) && showMp4 && showPng && showJpg && showAudio)
            {
                // Restore full list
                // We should rebuild tree with original _mediaList
                var originalRootItems = BuildTreeData(_mediaList);
                // SetRootItems only swaps the data; Rebuild makes the view redraw from it.
                _fileTreeView.SetRootItems(originalRootItems);
                _fileTreeView.Rebuild();
                return;
            }
            
            // 3. Create Filtered Copy
            List<MediaData> filteredList = new List<MediaData>();
            foreach (var item in _mediaList)
            {
                // Each top-level entry is filtered independently; a null result drops that whole
                // branch.
                var filteredItem = FilterMediaRecursive(item, keyword); 
                if (filteredItem != null)
                {
                    filteredList.Add(filteredItem);
                }
            }
            
            // 4. Rebuild Tree Data
            var rootItems = BuildTreeData(filteredList);
            
            // 5. Update TreeView Source
            _fileTreeView.SetRootItems(rootItems);
            _fileTreeView.Rebuild();
            
            // 6. Expand results when searching by keyword
            if (!string.IsNullOrEmpty(keyword))
            {
                // Only keyword searches call ExpandAll, so nested hits are visible. A filter by
                // format alone leaves expansion as the rebuild sets it.
                _fileTreeView.ExpandAll();
            }
        }

        // Returns a filtered COPY of the MediaData if it or its children match.
        // Returns NULL if neither match.
        private MediaData FilterMediaRecursive(MediaData item, string keyword)
        {
            // 1. Check Self
            bool selfMatch = IsMatch(item, keyword);
            
            // 2. Check Children
            List<MediaData> validChildren = null;
            // Children are filtered depth first, before the decision, so a branch is kept when the
            // item itself matches or any descendant does. Example: keyword "cat" with folder A
            // holding dog.mp4 and cat.png returns a clone of A whose Children holds only the copy
            // of cat.png.
            if (item.Children != null)
            {
                foreach (var child in item.Children)
                {
                    var filteredChild = FilterMediaRecursive(child, keyword);
                    if (filteredChild != null)
                    {
                        // The list is allocated only for the first surviving child, so branches
                        // with no matches create no list.
                        if (validChildren == null) validChildren = new List<MediaData>();
                        validChildren.Add(filteredChild);
                    }
                }
            }
            
            // 3. Decision
            // Note: If keyword is empty, IsMatch returns false for Folders, so a folder
            // is kept only when some of its children pass the filter.
            // Show Me + Matching Children.
            
            if (selfMatch || (validChildren != null && validChildren.Count > 0))
            {
                var copy = item.Clone();
                // A matching item with no surviving children gets an empty list rather than null.
                // So a folder matched by name appears without contents that did not match.
                copy.Children = validChildren ?? new List<MediaData>(); // Set filtered children
                return copy;
            }
            
            return null; // Filter out
        }

        /// <summary>
        /// Format filters are checked first and apply only to files. With an empty keyword, a file
        /// that passes them matches and a folder does not, which is why folders then survive only
        /// through their children. With a keyword, a folder skips the format checks and, like a
        /// file, matches on name, tags or notes according to the toggles.
        /// </summary>
        private bool IsMatch(MediaData item, string keyword)
        {
             // Read Filter Toggles — single extension source
            bool showMp4 = _searchMp4Toggle != null ? _searchMp4Toggle.value : true;
            bool showPng = _searchPngToggle != null ? _searchPngToggle.value : true;
            bool showJpg = _searchJpgToggle != null ? _searchJpgToggle.value : true;
            bool showAudio = _searchAudioToggle != null ? _searchAudioToggle.value : true;

            if (item.Type == MediaType.Folder)
            {
                // FOLDER LOGIC: Hide from tree unless it has keywords matching it.
                if (string.IsNullOrEmpty(keyword)) return false; // Hide empty folders if no keyword
            }
            else 
            {
                // File Logic
                string ext = Path.GetExtension(item.FilePath).ToLowerInvariant();
                // The extension was lowercased, so .MP4 and .Jpeg are filtered the same way.
                // Extensions outside these four groups pass the format checks whatever the toggles
                // say.
                if (ext == ".mp4" && !showMp4) return false;
                if (ext == ".png" && !showPng) return false;
                if ((ext == ".jpg" || ext == ".jpeg") && !showJpg) return false;
                if ((ext == ".mp3" || ext == ".wav" || ext == ".ogg") && !showAudio) return false;
            }

            // 1. Empty Keyword Check
            // Only files reach here with an empty keyword; they passed the format checks.
            if (string.IsNullOrEmpty(keyword)) return true;

            // 以降 Keyword Matching
            bool nameToggle = _searchNameToggle != null ? _searchNameToggle.value : true;
            // A missing name toggle defaults to searching names, but missing tags or notes toggles
            // default to off. This differs from the saved default of 1 that is used when the
            // toggles exist.
            bool tagsToggle = _searchTagsToggle != null ? _searchTagsToggle.value : false;
            bool noteToggle = _searchNoteToggle != null ? _searchNoteToggle.value : false;
            
            // 1. ファイル名
            if (nameToggle && item.FileName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;

            // 2. メタデータ(タグ/メモ)
            var meta = MetadataManager.Instance.GetMetadata(item.FilePath);
            // Metadata is looked up by FilePath only after the name test fails; a null result
            // means tags and notes cannot match. Each test is a case-insensitive substring search,
            // so keyword "Sun" matches the tag "sunset".
            if (meta != null)
            {
                // Tags
                if (tagsToggle && meta.tags != null && meta.tags.Any(t => t.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)) return true;
                // Note
                if (noteToggle && !string.IsNullOrEmpty(meta.notes) && meta.notes.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            return false;
        }

        /// <summary>
        /// Wires AddCurrentFolderButton. Removing the handler before adding it stops the button
        /// from getting a second handler if setup runs again. The tray content gets
        /// PickingMode.Position so pointer hits on its empty space land on it. Drop targets are
        /// found later from element bounds in HandleTrayDrop, not through registered drag
        /// callbacks.
        /// </summary>
        private void SetupWorkTray()
        {
            // Setup AddFolder Button
            var addFolderBtn = _uiDocument.rootVisualElement.Q<Button>("AddCurrentFolderButton");
            if (addFolderBtn != null)
            {
                addFolderBtn.clicked -= OnAddCurrentFolderClicked;
                addFolderBtn.clicked += OnAddCurrentFolderClicked;
                addFolderBtn.tooltip = LocalizationManager.Get("Tooltip_AddFolder", "Add all videos/images from current folder to tray");
            }

            // Find the Content area defined in UXML
            var content = _workTrayContent;
            
            if (content != null)
            {
                // Item is capturing DragInvalid on empty space because its child covers it.
                // We need to ensure the parent accepts the drop if children don't.
                content.pickingMode = PickingMode.Position; 
                
                // GEOMETRY MODE: No callback registration needed.
                // We will scan the tree structure on DragPerform.
                UnityEngine.Debug.Log($"[D&D] SetupWorkTray Configured. Target: {content.name}, Layout: {content.layout}");
            }
            else
            {
                UnityEngine.Debug.LogError("[D&D] _workTrayContent is NULL in SetupWorkTray!");
            }
        }
        
        /// <summary>
        /// worldDropPos defaults to Vector2.zero, which is treated as no drop position. The hit
        /// test runs once, before the loop: the first tray child whose worldBound contains the
        /// point and whose userData is a TimelineItem gives dropTrayIndex, its position in
        /// _timelineItems.
        /// </summary>
        private void HandleTrayDrop(string[] paths, Vector2 worldDropPos = default)
        {
            // Calculate Drop Index ONCE
            int dropTrayIndex = -1;
            if (worldDropPos != default && _workTrayContent != null)
            {
                 UnityEngine.Debug.Log($"[D&D-Geometry] Checking Drop at {worldDropPos}");
                 foreach (var child in _workTrayContent.Children())
                 {
                     if (child.worldBound.Contains(worldDropPos))
                     {
                         var tItem = child.userData as TimelineItem;
                         if (tItem != null)
                         {
                             // IndexOf returns -1 when the element's item is not in
                             // _timelineItems, and the audio branch treats that as no target.
                             dropTrayIndex = _timelineItems.IndexOf(tItem);
                             UnityEngine.Debug.Log($"[D&D-Geometry] Hit Item Index: {dropTrayIndex}, Type: {tItem.MainMedia.Type}");
                             break;
                         }
                     }
                 }
            }

            // A path is skipped when it is empty, missing on disk, or does not have one of the
            // video, image or audio extensions; the extension is compared in lower case.
            foreach(var path in paths)
            {
                if(string.IsNullOrEmpty(path)) continue;
                if(!File.Exists(path)) continue;

                string ext = Path.GetExtension(path).ToLower();
                bool isVideo = ext == ".mp4";
                bool isImage = ext == ".jpg" || ext == ".png" || ext == ".jpeg";
                bool isAudio = ext == ".mp3" || ext == ".wav" || ext == ".ogg";

                if(!isVideo && !isImage && !isAudio) continue; // Basic filter
                
                // Resolve MediaData
                MediaData media = _mediaList?.FirstOrDefault(m => AppUtils.NormalizePath(m.FilePath) == AppUtils.NormalizePath(path)) 
                                  ?? new MediaData(path);

                // An entry from _mediaList is reused when its normalized path matches; otherwise a
                // new MediaData is built from the path. Its Type, not the extension test above,
                // decides which branch runs.
                if (media.Type == MediaType.Audio)
                {
                    // AUDIO LOGIC: Stick to Image if Dropped ON it.
                    bool mergedAudio = false;

                    // Audio attaches to the target only when the target is an image. The count
                    // check guards against an index past the end of the list.
                    if (dropTrayIndex != -1 && dropTrayIndex < _timelineItems.Count)
                    {
                        var target = _timelineItems[dropTrayIndex];
                        if (target.MainMedia.Type == MediaType.Image)
                        {
                            target.AudioMedia = media;
                            ApplyAudioDurationSync(target, media);
                            
                            // Update UI
                            if (dropTrayIndex < _workTrayContent.childCount)
                                UpdateTrayItemVisual(_workTrayContent[dropTrayIndex], target);
                            
                            mergedAudio = true;
                            // After a merge the index moves to the next item. With several audio
                            // files dropped on the image at index 2, the first attaches there and
                            // the next is tested against index 3, attaching only if that item is
                            // also an image.
                            dropTrayIndex++; // Shift subsequent files next to this image
                        }
                    }

                    if (!mergedAudio)
                    {
                        AddToTray(media, true);
                    }
                }
                else
                {
                    // VIDEO / IMAGE LOGIC
                    AddToTray(media, true);
                }
            }
        }
        
        /// <summary>
        /// Clears the item list and the visual children together so tray indices stay aligned, and
        /// hides the batch button since no items remain. When the tray is already empty it returns
        /// without showing the message.
        /// </summary>
        private void OnCleanTrayClicked()
        {
            if (_timelineItems.Count == 0) return;
            
            // Clear Data
            _timelineItems.Clear();
            if (_workTrayContent != null) _workTrayContent.Clear();
            
            ShowSystemMessage(LocalizationManager.Get("Msg_TrayCleared", "作業トレイをクリアしました"), 3f);
            
            // Hide "Run Batch Process" button
            if (_runStampBatchButton != null) _runStampBatchButton.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Chooses the folder from the selection: the folder itself, or the parent folder of a
        /// selected file. With nothing selected it uses _currentRootPath. Returns silently when no
        /// existing folder results.
        /// </summary>
        private void OnAddCurrentFolderClicked()
        {
            string targetPath = null;
            // Use tracked current folder path for more reliability
            if (_selectedMedia != null)
            {
                if (_selectedMedia.Type == MediaType.Folder)
                    targetPath = _selectedMedia.FilePath;
                else
                    targetPath = Path.GetDirectoryName(_selectedMedia.FilePath);
            }
            else
            {
                targetPath = _currentRootPath;
            }

            if (string.IsNullOrEmpty(targetPath) || !Directory.Exists(targetPath))
            {
                return;
            }

            int added = 0;
            try {
                // Only top-level files with video or image extensions are taken, and file order is
                // whatever Directory.GetFiles returns. Each file becomes a new MediaData rather
                // than the matching entry from _mediaList.
                var files = Directory.GetFiles(targetPath)
                    .Where(f => f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase));

                foreach (var file in files)
                {
                    AddToTray(new MediaData(file), true);
                    added++;
                }
            } catch (Exception ex) {
                // An exception stops the loop. Items added before it stay in the tray and are
                // still counted in the message below.
                UnityEngine.Debug.LogError("[AddFolder] Error: " + ex.Message);
            }

            if (added > 0)
                ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_AddedToTray", "{0} items added to Tray."), added), 3f);
        }

        /// <summary>
        /// Replaces the tray with a folder's media and starts playback at index 0. Unlike
        /// OnAddCurrentFolderClicked, it clears the tray first, sorts the paths with the default
        /// string comparer, and passes false for autoSwitch so adding files does not switch tabs.
        /// </summary>
        private void PlayFolderContent(MediaData folder)
        {
            if (folder == null || folder.Type != MediaType.Folder) return;
            string targetPath = folder.FilePath;
            if (!Directory.Exists(targetPath)) return;

            // 1. Clear Tray
            if (_timelineItems.Count > 0)
            {
                // Clearing happens before the scan, so if the folder has no media or the scan
                // throws, the tray is left empty.
                _timelineItems.Clear();
                if (_workTrayContent != null) _workTrayContent.Clear();
            }

            try
            {
                // 2. Scan & Add
                var files = Directory.GetFiles(targetPath)
                    .Where(f => f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f); // Simple path sort

                int count = 0;
                foreach (var file in files)
                {
                    AddToTray(new MediaData(file), false);
                    count++;
                }

                if (count > 0)
                {
                    ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_FolderPlay", "Folder Play: {0} items added."), count), 3f);
                    // Reached only when at least one item was added, so index 0 is the first file
                    // in sorted order.
                    PlayTrayItem(0);
                }
                else
                {
                    ShowSystemMessage(LocalizationManager.Get("Msg_NoMediaFound", "No media found in folder."), 3f);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[PlayFolder] Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Call this method from DirectoryBrowser when "Add to Tray" is clicked.
        /// </summary>
        public void AddToTray(MediaData media, bool autoSwitch = true)
        {
            // Null and folders are ignored, and nothing is added when _workTrayContent is missing.
            // This keeps _timelineItems and the tray's children one to one.
            if (media == null) return;
            if (media.Type == MediaType.Folder) return; // Do not add folders to tray
            
            if (_workTrayContent == null) return;

            // Create TimelineItem
            var tItem = new TimelineItem(media);
            // Images get a 5 second duration; other types keep whatever TimelineItem sets.
            if (media.Type == MediaType.Image) tItem.ImageDuration = 5.0f; // Default 5s
            
            // Add Logic
            _timelineItems.Add(tItem);
            
            // Create DOM Element (Simple Box)
            var container = new VisualElement();
            container.style.width = 100; // Fixed width for now
            container.style.height = 160; // Accommodate Name + Slider
            container.style.flexDirection = FlexDirection.Column;
            container.style.backgroundColor = new Color(0.2f, 0.2f, 0.2f);
            container.style.marginRight = 5;
            // userData links the element back to its TimelineItem; HandleTrayDrop reads it to map
            // a hit element to a list index.
            container.userData = tItem; // Store reference
            
            // Initial Setup
            UpdateTrayItemVisual(container, tItem);

            // Context Menu (Right Click to Remove)
            container.RegisterCallback<PointerDownEvent>(evt => {
                // Button 1 is the right mouse button; stopping propagation keeps the press from
                // reaching handlers on parent elements.
                if (evt.button == 1) // Right Click
                {
                    RemoveFromTray(tItem, container);
                    evt.StopPropagation();
                }
            }, TrickleDown.NoTrickleDown);

            // Appended last, matching the Add to _timelineItems above, so at this point the
            // element's child index equals the item's list index.
            _workTrayContent.Add(container);
            
            // Auto Navigate
            if (autoSwitch)
            {
                 SwitchTab(false); // Force Preview Tab (index 0)
            }
        }

        
        /// <summary>
        /// Logs to the Unity console and appends a timestamped line to log.txt under
        /// Application.dataPath, creating the folder if needed. A failed write is logged as an
        /// error rather than thrown.
        /// </summary>
        private void WriteDebugLog(string msg)
        {
            UnityEngine.Debug.Log($"[LOG_TXT] {msg}");
            
            string path = Path.Combine(Application.dataPath, "IxriTor/Documents/log.txt");
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                
                string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                File.AppendAllText(path, $"[{timestamp}] {msg}\n");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"Log Write Failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the insert position for a horizontal drop: the index of the first child whose
        /// horizontal midpoint lies to the right of dropX, or the child count to append at the end.
        /// Example: children at x 0 and 105 with width 100 have midpoints 50 and 155, so dropX 120
        /// gives 1 and dropX 200 gives 2. Returns -1 when the tray content is missing.
        /// </summary>
        private int GetTrayDropIndex(float dropX)
        {
            // Simple logic: iterate children to find where dropX fits
            int index = 0;
            if (_workTrayContent == null) return -1;

            foreach (var child in _workTrayContent.Children())
            {
                if (dropX < child.layout.x + (child.layout.width / 2))
                {
                    return index;
                }
                index++;
            }
            return index; // End of list
        }
    }
}
