/*
 * Builds the main window's UI from the UIDocument's UXML. It looks up named elements and stores
 * them in the controller's fields, localizes their labels and tooltips, and wires their events to
 * handlers defined elsewhere in the partial class. Several controls are made in code and placed in
 * the tree next to an anchor element, such as after the Hue slider, after the Tags field or where
 * the Export button was, so the layout depends on those anchors being present. Lite mode and trial
 * mode change which controls are shown and what the tooltips say. Most lookups are null-checked
 * and skipped when missing, and the method returns early, before the drag overlays are created,
 * when FileTreeView is absent.
 */
using UnityEngine;
using UnityEngine.UIElements;
using IxriTor.DOUGA.Core;
using Debug = UnityEngine.Debug;
using System.Collections.Generic;
using VisualElement = UnityEngine.UIElements.VisualElement;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        /// <summary>
        /// Binds the controller to its UIDocument. The order of steps matters: the split-view and
        /// pane references are fetched before SwapLayout runs, the Hue slider is fetched before the
        /// new sliders are placed next to it, and _previewContainer is set before
        /// CreateMosaicInteractiveUI and the preview pointer callbacks. Each call adds one more
        /// handler to every event it subscribes to, starting with the static language-change event.
        /// </summary>
        private void SetupUI()
        {
            // The serialized reference may be left empty, and the component on the same GameObject
            // is used instead. One or the other must exist, because the next step reads
            // rootVisualElement from it without a check.
            if (_uiDocument == null)
            {
                _uiDocument = GetComponent<UIDocument>();
            }
            // Every query below searches this root by element name. If an element is renamed in
            // the UXML, the matching field stays null and its setup is skipped, mostly without any
            // error being logged.
            VisualElement root = _uiDocument.rootVisualElement;
            
            // Subscribe to Language Changes
            LocalizationManager.OnLanguageChanged += RefreshAllLocalizedText;
            
            // Apply global font
            if (_viewConfig.GlobalFontAsset != null)
            {
                // The font definition is set on the root so that descendants inherit it unless
                // they set a font of their own. It is skipped when no font asset is configured.
                root.style.unityFontDefinition = new UnityEngine.UIElements.StyleFontDefinition(_viewConfig.GlobalFontAsset);
            }

            // Setup tree view from UXML
            _fileTreeView = root.Q<TreeView>("FileTreeView");
            // The tree view is optional at this point, and a missing one only skips its setup
            // here. Further down, the same missing view ends the whole method before the drag
            // overlays are built.
            if (_fileTreeView != null)
            {
                SetupTreeView();
            }

            // --- Explicitly anchor library content to the top ---
            var libraryContent = root.Q<VisualElement>("LibraryContent");
            if (libraryContent != null)
            {
                libraryContent.style.justifyContent = Justify.FlexStart;
            }

            // --- Accordion Logic ---
            _mediaLibraryFoldout = root.Q<Foldout>("LibraryFoldout");
            _bookmarksFoldout = root.Q<Foldout>("BookmarksFoldout");
            var commandsFoldout = root.Q<Foldout>("CommandsFoldout");

            _bookmarksTreeView = root.Q<TreeView>("BookmarksTreeView");
            if (_bookmarksTreeView != null)
            {
                // Bookmarks use the same tree configuration as the media library and are filled
                // straight away, so the list already has content when setup finishes.
                ConfigureMediaTreeView(_bookmarksTreeView);
                RefreshBookmarkList();

                // Ensure it can fill available space
                _bookmarksTreeView.style.flexGrow = 1;
                _bookmarksTreeView.style.height = UnityEngine.UIElements.Length.Percent(100);
            }
            if (_isLiteMode && commandsFoldout != null)
            {
                // In lite mode the commands section is hidden entirely rather than left collapsed.
                commandsFoldout.style.display = DisplayStyle.None;
            }
            
            // Only foldouts that exist are handed to RegisterAccordionLogic, and in lite mode the
            // hidden commands foldout is left out, so the accordion never toggles a missing or
            // hidden section. For example, lite mode with all three foldouts found gives a list of
            // two: library, then bookmarks.
            var foldouts = new List<Foldout>();
            if (_mediaLibraryFoldout != null) foldouts.Add(_mediaLibraryFoldout);
            if (_bookmarksFoldout != null) foldouts.Add(_bookmarksFoldout);
            if (commandsFoldout != null && !_isLiteMode) foldouts.Add(commandsFoldout);
            
            RegisterAccordionLogic(foldouts);

            // --- Get references for widget interactions ---
            _mainSplitView = root.Q<TwoPaneSplitView>("MainSplitView");
            _libraryPane = root.Q<VisualElement>("LibraryPane");
            if (_libraryPane != null)
            {
                _libraryPane.style.justifyContent = Justify.FlexStart;
            }
            // _rightSplitView is kept as a plain VisualElement. Lite mode below queries the same
            // name again as a TwoPaneSplitView so it can call CollapseChild.
            _rightSplitView = root.Q<VisualElement>("RightSplitView");
            _switchLayoutButton = root.Q<Button>("SwitchLayoutButton");
            
            if (_isLiteMode)
            {
                // Q<T> with a name returns null when the element is not of that type, so if
                // RightSplitView is not a TwoPaneSplitView, neither the collapse nor the
                // _isPreviewMaximized flag is applied.
                var liteRightSplit = root.Q<TwoPaneSplitView>("RightSplitView");
                if (liteRightSplit != null)
                {
                    liteRightSplit.CollapseChild(1); // Auto-collapse timeline pane
                    _isPreviewMaximized = true;      // Allow width expansion toggle button
                }
                var titleLabel = root.Q<Label>("AppTitle");
                if (titleLabel != null)
                {
                    titleLabel.text = LocalizationManager.Get("Label_AppTitleLite", "[DOUGA Lite]");
                }
            }

            // The icon replaces the button text only when SwitchLayoutIcon is configured.
            // Otherwise the text from the UXML stays, and only the click handler and tooltip are
            // added.
            if (_switchLayoutButton != null)
            {
                _switchLayoutButton.clicked += OnSwitchLayoutClicked;
                RegisterTooltip(_switchLayoutButton, LocalizationManager.Get("Tooltip_SwapLayout", "画面の左右切り替え"));
                
                // Assign Icon
                if (_viewConfig != null && _viewConfig.SwitchLayoutIcon != null)
                {
                    ApplyIcon(_switchLayoutButton, _viewConfig.SwitchLayoutIcon);
                    SetIconSize(_switchLayoutButton);
                    _switchLayoutButton.text = "";
                }
            }

            // Restore Layout State
            if (PlayerPrefs.GetInt("DOUGA_Layout_Swapped", 0) == 1)
            {
                // The swapped layout is saved as an int flag in PlayerPrefs, where 1 means
                // swapped. Any other value, or a missing key, keeps the UXML order. This runs only
                // after the split-view, pane and switch-button references above have been looked
                // up.
                SwapLayout(true);
            }

            SetupAd(); // Setup ad space

            // --- Status Bar Refs ---
            _statusLabel = root.Q<Label>("StatusLabel"); 

            // --- Register Drag Events on Root for Ghost Movement ---
            root.RegisterCallback<PointerUpEvent>(OnGlobalPointerUp);
            root.RegisterCallback<PointerMoveEvent>(OnGlobalPointerMove);
            
            // Safety: Reset dragging state if capture is lost
            root.RegisterCallback<PointerCaptureOutEvent>(evt => 
            {
                // Both mosaic flags are cleared together, because this root-level handler cannot
                // tell whether a move or a resize held the capture.
                _isDraggingMosaic = false;
                _isResizingMosaic = false;
            });

            // --- Search UI ---
            SetupSearchUI(root);

            // --- Get references for Metadata UI ---
            _tagsField = root.Q<TextField>("TagsField");
            _notesField = root.Q<TextField>("NotesField");
            _ratingSlider = root.Q<SliderInt>("RatingSlider");

            // --- Get references for Effect UI ---
            _hueSlider = root.Q<Slider>("HueSlider");
            _noiseSlider = root.Q<Slider>("NoiseSlider");
            _mosaicSlider = root.Q<Slider>("MosaicSlider");
            
            _mosaicXSlider = root.Q<Slider>("MosaicXSlider");
            _mosaicYSlider = root.Q<Slider>("MosaicYSlider");
            _mosaicWidthSlider = root.Q<Slider>("MosaicWidthSlider");
            _mosaicHeightSlider = root.Q<Slider>("MosaicHeightSlider");

            // Slider labels are set in code from localization keys with English fallbacks, so any
            // label written in the UXML for these sliders is overwritten.
            if (_hueSlider != null) _hueSlider.label = LocalizationManager.Get("Label_Hue", "Hue");
            if (_noiseSlider != null) _noiseSlider.label = LocalizationManager.Get("Label_Noise", "Noise");
            if (_mosaicSlider != null) _mosaicSlider.label = LocalizationManager.Get("Label_MosaicSize", "Mosaic Size");
            if (_mosaicXSlider != null) _mosaicXSlider.label = LocalizationManager.Get("Label_MosaicX", "Mosaic X");
            if (_mosaicYSlider != null) _mosaicYSlider.label = LocalizationManager.Get("Label_MosaicY", "Mosaic Y");
            if (_mosaicWidthSlider != null) _mosaicWidthSlider.label = LocalizationManager.Get("Label_MosaicWidth", "Mosaic Width");
            if (_mosaicHeightSlider != null) _mosaicHeightSlider.label = LocalizationManager.Get("Label_MosaicHeight", "Mosaic Height");
            
            // --- Add Keyframe Controls for Mosaic ---
            if (_mosaicHeightSlider != null && _mosaicHeightSlider.parent != null)
            {
                // The keyframe controls are added to the element that holds the mosaic height
                // slider. If the slider or its parent is missing, they are not created.
                SetupMosaicKeyframeControls(_mosaicHeightSlider.parent);
            }
            
            _saturationSlider = root.Q<Slider>("SaturationSlider");
            _vignetteSlider = root.Q<Slider>("VignetteSlider");
            _blurSlider = root.Q<Slider>("BlurSlider");
            _mirrorHSlider = root.Q<Slider>("MirrorHSlider");
            _mirrorVSlider = root.Q<Slider>("MirrorVSlider");

            if (_saturationSlider != null) _saturationSlider.label = LocalizationManager.Get("Label_Saturation", "Saturation");
            if (_vignetteSlider != null) _vignetteSlider.label = LocalizationManager.Get("Label_Vignette", "Vignette");
            if (_blurSlider != null) _blurSlider.label = LocalizationManager.Get("Label_Blur", "Blur");
            if (_mirrorHSlider != null) _mirrorHSlider.label = LocalizationManager.Get("Label_MirrorH", "Mirror H");
            if (_mirrorVSlider != null) _mirrorVSlider.label = LocalizationManager.Get("Label_MirrorV", "Mirror V");

            // --- Add Overlay Opacity & Audio Controls programmatically ---
            var effectsPanel = _hueSlider?.parent;
            // All three code-made sliders depend on the Hue slider's parent. If Hue is missing,
            // none of them is created and their fields stay null.
            if (effectsPanel != null)
            {
                // Overlay Opacity
                _overlayOpacitySlider = new Slider(LocalizationManager.Get("Label_OverlayOpacity", "Overlay Opacity"), 0f, 1f);
                // The overlay opacity slider ranges from 0 to 1, starts at 0.8 and starts hidden.
                _overlayOpacitySlider.name = "OverlayOpacitySlider";
                _overlayOpacitySlider.showInputField = true;
                _overlayOpacitySlider.style.marginBottom = 5;
                _overlayOpacitySlider.value = 0.8f;
                _overlayOpacitySlider.style.display = DisplayStyle.None;

                // Insert after Hue slider
                int hueIndex = effectsPanel.IndexOf(_hueSlider);
                // For example, with panel children [Hue, Noise, Mosaic], hueIndex is 0 and 1 < 3,
                // so the slider is inserted at index 1, giving [Hue, Overlay, Noise, Mosaic]. If
                // Hue were the last child, hueIndex + 1 would equal childCount and the slider
                // would be appended instead. If Hue is not found, the slider goes first.
                if (hueIndex >= 0)
                {
                    if (hueIndex + 1 < effectsPanel.childCount)
                        effectsPanel.Insert(hueIndex + 1, _overlayOpacitySlider);
                    else
                        effectsPanel.Add(_overlayOpacitySlider);
                }
                else
                {
                    effectsPanel.Insert(0, _overlayOpacitySlider);
                }

                // The callback is registered after the starting value 0.8 has been set, so that
                // value does not call UpdateOverlayOpacity. The audio sliders follow the same
                // order with their starting value of 1.
                _overlayOpacitySlider.RegisterValueChangedCallback(evt => UpdateOverlayOpacity(evt.newValue));

                // Audio Volume
                _audioVolumeSlider = new Slider(LocalizationManager.Get("Label_AudioVolume", "Audio Volume"), 0f, 1f);
                // The audio volume slider ranges from 0 to 1 and starts at 1.
                _audioVolumeSlider.name = "AudioVolumeSlider";
                _audioVolumeSlider.showInputField = true;
                _audioVolumeSlider.style.marginBottom = 5;
                _audioVolumeSlider.value = 1f;

                // Each new slider is placed right after the one before it, so the panel reads Hue,
                // Overlay Opacity, Audio Volume, Audio Pitch, followed by the rest of the original
                // children.
                int overlayIndex = effectsPanel.IndexOf(_overlayOpacitySlider);
                if (overlayIndex >= 0 && overlayIndex + 1 < effectsPanel.childCount)
                    effectsPanel.Insert(overlayIndex + 1, _audioVolumeSlider);
                else
                    effectsPanel.Add(_audioVolumeSlider);

                _audioVolumeSlider.RegisterValueChangedCallback(evt => UpdateAudioVolume(evt.newValue));

                // Audio Pitch
                _audioPitchSlider = new Slider(LocalizationManager.Get("Label_AudioPitch", "Audio Pitch"), 0.5f, 2f);
                // The audio pitch slider ranges from 0.5 to 2 and starts at 1.
                _audioPitchSlider.name = "AudioPitchSlider";
                _audioPitchSlider.showInputField = true;
                _audioPitchSlider.style.marginBottom = 5;
                _audioPitchSlider.value = 1f;

                int audioVolIndex = effectsPanel.IndexOf(_audioVolumeSlider);
                if (audioVolIndex >= 0 && audioVolIndex + 1 < effectsPanel.childCount)
                    effectsPanel.Insert(audioVolIndex + 1, _audioPitchSlider);
                else
                    effectsPanel.Add(_audioPitchSlider);

                _audioPitchSlider.RegisterValueChangedCallback(evt => UpdateAudioPitch(evt.newValue));
            }

            // --- Layout: Reset & Export on one row ---
            _resetEffectsButton = root.Q<Button>("ResetEffectsButton");
            // The Reset text is set here, before the button may be moved into the shared row
            // below.
            if (_resetEffectsButton != null)
            {
                _resetEffectsButton.text = LocalizationManager.Get("Button_ResetEffects", "Reset Effects");
            }

            _exportButton = root.Q<Button>("ExportButton");
            _exportProgressBar = root.Q<ProgressBar>("ExportProgressBar");

            if (_exportButton != null && _exportButton.parent != null)
            {
                // The row takes the Export button's place inside the Export button's parent.
                // Without an Export button, or if it has no parent, both buttons stay where the
                // UXML put them.
                var adjustContent = _exportButton.parent;
                
                // Create a shared row for both buttons
                var btnRow = new VisualElement();
                // The row spans the full width and right-aligns its children, so the two buttons
                // sit together at the right edge.
                btnRow.style.width = UnityEngine.UIElements.Length.Percent(100);
                btnRow.style.flexDirection = FlexDirection.Row;
                btnRow.style.justifyContent = Justify.FlexEnd;
                btnRow.style.alignItems = Align.Center;
                btnRow.style.marginTop = 10;
                btnRow.style.marginBottom = 5;
                
                // Remove buttons from current layout if they are in it
                if (_resetEffectsButton != null && _resetEffectsButton.parent == adjustContent)
                {
                    // A Reset button that sits under some other parent is not removed here. It is
                    // still added to the row further down.
                    adjustContent.Remove(_resetEffectsButton);
                }
                // Insert the row into the layout where the Export button was. The index is taken
                // after Reset is removed, since Reset may stand before Export.
                int exportIndex = adjustContent.IndexOf(_exportButton);
                // For example, with children [Header, Reset, Export, Footer]: removing Reset gives
                // [Header, Export, Footer], so exportIndex is 1. Removing Export gives [Header,
                // Footer], and the row goes in at index 1, giving [Header, Row, Footer].
                adjustContent.Remove(_exportButton);
                
                // The Export button's parent is adjustContent, so the index is found in practice.
                // Appending the row is only a fallback.
                if (exportIndex != -1)
                {
                    adjustContent.Insert(exportIndex, btnRow);
                }
                else
                {
                    adjustContent.Add(btnRow);
                }
                
                // Both buttons share this height, with vertical padding set to zero so the
                // 30-pixel height is not enlarged by padding.
                float btnHeight = 30;
                
                // Add Reset first (left)
                if (_resetEffectsButton != null)
                {
                    btnRow.Add(_resetEffectsButton);
                    _resetEffectsButton.style.height = btnHeight;
                    _resetEffectsButton.style.flexGrow = 0; // Fixed width
                    _resetEffectsButton.style.marginRight = 10; // Gap between buttons
                    _resetEffectsButton.style.marginBottom = 0;
                    _resetEffectsButton.style.marginTop = 0;
                    _resetEffectsButton.style.width = StyleKeyword.Auto; // Auto width (content based)
                    _resetEffectsButton.style.paddingTop = 0;
                    _resetEffectsButton.style.paddingBottom = 0;
                    _resetEffectsButton.style.borderTopWidth = 1;
                    _resetEffectsButton.style.borderBottomWidth = 1;
                    _resetEffectsButton.style.unityTextAlign = TextAnchor.MiddleCenter;
                }

                // Add Export second (right)
                if (_exportButton != null)
                {
                    // The Export caption is replaced here, so any text set in the UXML for this
                    // button is not kept.
                    btnRow.Add(_exportButton);
                    _exportButton.style.height = btnHeight;
                    _exportButton.style.flexGrow = 0; // Fixed width
                    _exportButton.style.marginBottom = 0;
                    _exportButton.style.marginTop = 0;
                    _exportButton.style.width = StyleKeyword.Auto; // Auto width
                    _exportButton.text = LocalizationManager.Get("Button_ExportProceeded", "Export Proceeded Video");
                    _exportButton.style.paddingTop = 0;
                    _exportButton.style.paddingBottom = 0;
                    _exportButton.style.borderTopWidth = 1;
                    _exportButton.style.borderBottomWidth = 1;
                    _exportButton.style.unityTextAlign = TextAnchor.MiddleCenter;
                }
            }

            // --- Get references for Tab UI ---
            var tabAdjust = root.Q<Button>("TabAdjust");
            var tabTimeline = root.Q<Button>("TabTimeline");
            
            if (tabAdjust != null) tabAdjust.text = LocalizationManager.Get("Button_TabAdjust", "Adjust");
            if (tabTimeline != null) tabTimeline.text = LocalizationManager.Get("Button_TabTimeline", "Timeline");

            _tabContentAdjust = root.Q<VisualElement>("TabContentAdjust");
            _tabContentTimeline = root.Q<VisualElement>("TabContentTimeline");
            
            _workTrayContent = root.Q<VisualElement>("WorkTrayContent");
            _workTrayScrollView = root.Q<ScrollView>("WorkTrayScrollView");
            // Diagnostic fallback: search walking up parent chain for ScrollView
            if (_workTrayScrollView == null && _workTrayContent != null)
            {
                // This walks up from WorkTrayContent to the first ancestor that is a ScrollView.
                // The nearest match wins and is logged. If there is no such ancestor,
                // _workTrayScrollView stays null.
                var parent = _workTrayContent.parent;
                while (parent != null)
                {
                    if (parent is UnityEngine.UIElements.ScrollView sv)
                    {
                        _workTrayScrollView = sv;
                        Debug.Log("[UI] Found WorkTrayScrollView via parent search: " + sv.name);
                        break;
                    }
                    parent = parent.parent;
                }
            }

            // Removes any children placed in the UXML, so the tray is empty before SetupWorkTray
            // runs.
            if (_workTrayContent != null) _workTrayContent.Clear();
            _concatButton = root.Q<Button>("ConcatButton");
            _concatProgressBar = root.Q<ProgressBar>("ConcatProgressBar");

            if (tabAdjust != null)
            {
                // SwitchTab takes true for the Adjust tab and false for the Timeline tab.
                tabAdjust.clicked += () => SwitchTab(true);
            }
            
            if (tabTimeline != null)
            {
                tabTimeline.clicked += () => SwitchTab(false);
            }

            if (_concatButton != null)
                _concatButton.clicked += OnConcatClicked;
            
            SetupStampBatchButton();

            SetupWorkTray();

            // Timeline Tab Bottom Buttons
            // Create a bottom toolbar for Add Folder, Clear Items, Concat
            var bottomBtnContainer = new VisualElement();
            bottomBtnContainer.name = "BottomButtonContainer";
            // The toolbar is a right-aligned row on a dark grey background. Its three buttons, in
            // order from left to right, are Add Folder, Clear Items and Concat.
            bottomBtnContainer.style.flexDirection = FlexDirection.Row;
            bottomBtnContainer.style.justifyContent = Justify.FlexEnd;
            bottomBtnContainer.style.marginTop = 5;
            bottomBtnContainer.style.marginBottom = 5;
            bottomBtnContainer.style.alignItems = Align.Center;
            bottomBtnContainer.style.backgroundColor = new UnityEngine.UIElements.StyleColor(new UnityEngine.Color(0.15f, 0.15f, 0.15f));
            bottomBtnContainer.style.paddingTop = 5;
            bottomBtnContainer.style.paddingBottom = 5;
            bottomBtnContainer.style.paddingLeft = 5;
            bottomBtnContainer.style.paddingRight = 5;

            float bottomBtnHeight = 30f;

            // Move AddCurrentFolderButton
            var addFolderBtn = root.Q<Button>("AddCurrentFolderButton");
            if (addFolderBtn != null)
            {
                // The button is taken out of its UXML parent before being added here, so it is
                // shown only once.
                if (addFolderBtn.parent != null) addFolderBtn.parent.Remove(addFolderBtn);
                bottomBtnContainer.Add(addFolderBtn); // Add to Front (Left)
                addFolderBtn.text = LocalizationManager.Get("Button_AddFolder", "Add Folder");
                // Position is forced to Relative so the button takes part in the row's flex layout
                // rather than any absolute placement from the UXML.
                addFolderBtn.style.position = Position.Relative;
                addFolderBtn.style.marginBottom = 0;
                addFolderBtn.style.marginRight = 5;
                addFolderBtn.style.height = bottomBtnHeight;
            }

            // Add Clean Tray Button
            _cleanTrayButton = new Button();
            // The Clear Items button is always created in code. The toolbar that holds it is
            // attached only when the Timeline tab content exists, so without that tab the button
            // is never shown.
            _cleanTrayButton.name = "CleanTrayButton";
            _cleanTrayButton.text = LocalizationManager.Get("Button_ClearItems", "Clear Items");
            _cleanTrayButton.style.backgroundImage = (Texture2D)null;
            _cleanTrayButton.style.width = StyleKeyword.Auto; // Auto width
            _cleanTrayButton.style.height = bottomBtnHeight;
            _cleanTrayButton.style.backgroundColor = new UnityEngine.UIElements.StyleColor(new UnityEngine.Color(0.5f, 0f, 0f)); // Red
            _cleanTrayButton.style.marginRight = 5;
            _cleanTrayButton.clicked += OnCleanTrayClicked;
            RegisterTooltip(_cleanTrayButton, LocalizationManager.Get("Tooltip_ClearTray", "作業トレイをクリア"));
            bottomBtnContainer.Add(_cleanTrayButton);

            // Move ConcatButton
            if (_concatButton != null)
            {
                // Concat is added last, so it is the rightmost button in the toolbar.
                if (_concatButton.parent != null) _concatButton.parent.Remove(_concatButton);
                bottomBtnContainer.Add(_concatButton); // Add to Back (Right)
                _concatButton.text = LocalizationManager.Get("Button_Concat", "結合 (Concat)");
                _concatButton.style.marginBottom = 0;
                _concatButton.style.marginRight = 0;
                _concatButton.style.height = bottomBtnHeight;
                _concatButton.style.flexGrow = 0;
                _concatButton.style.width = StyleKeyword.Auto; // Auto width
                _concatButton.style.paddingLeft = 10;
                _concatButton.style.paddingRight = 10;
            }

            // Add to Timeline Tab Content
            if (_tabContentTimeline != null)
            {
                // The toolbar is appended as the last child of the Timeline tab content.
                _tabContentTimeline.Add(bottomBtnContainer);
                
                // Unified encoding is always on, so its toggles are hidden and forced on
                var allToggles = _tabContentTimeline.Query<Toggle>().ToList();
                // A toggle matches if its label contains "Unified", "Unifield" or "Universal", or
                // if its text contains "Unified". Each match is logged, hidden and set to true.
                // For example, a toggle labelled "Unified Encode" matches the first test.
                foreach (var t in allToggles)
                {
                    // Check by label which is more robust across naming variations
                    if (t.label != null && (t.label.Contains("Unified") || t.label.Contains("Unifield") || t.label.Contains("Universal") || (t.text != null && t.text.Contains("Unified"))))
                    {
                        Debug.Log($"[UI] Hiding Unified Encode Toggle: {t.name} (Label: {t.label})");
                        t.style.display = DisplayStyle.None;
                        t.value = true; // Always treated as true
                    }
                    
                    // Also check by name for legacy reasons
                    if (t.name == "UnifiedEncodeToggle" || t.name == "UnifyToggle")
                    {
                        // This name check runs independently of the label check, so a toggle can
                        // match both and be hidden twice without harm.
                        t.style.display = DisplayStyle.None;
                        t.value = true;
                    }
                }
                
                // Doubly Ensure Global Query catches any duplicates outside Timeline
                var globalToggles = root.Query<Toggle>().ToList();
                // This pass covers every toggle under the root, but it matches only the exact
                // labels "Unified Encode" and "Unifield Encode". It sits inside the Timeline
                // check, so it runs only when TabContentTimeline exists.
                foreach (var t in globalToggles)
                {
                    if (t.label == "Unified Encode" || t.label == "Unifield Encode")
                    {
                        t.style.display = DisplayStyle.None;
                        t.value = true;
                    }
                }
            }

            // --- Get references for Metadata UI ---
            _nameField = root.Q<TextField>("NameField");
            if (_nameField != null)
            {
                _nameField.style.unityFontStyleAndWeight = FontStyle.Bold;
                // Enter or keypad Enter renames, and the key event is stopped so it goes no
                // further. Focus-out also renames, so a single edit can call OnRenameClicked both
                // on Enter and again when focus later leaves the field.
                _nameField.RegisterCallback<KeyDownEvent>(evt => {
                    if (evt.keyCode == KeyCode.Return || evt.keyCode == UnityEngine.KeyCode.KeypadEnter)
                    {
                        OnRenameClicked();
                        evt.StopPropagation();
                    }
                });
                // Leaving the field also commits the rename, even when the value has not changed.
                _nameField.RegisterCallback<UnityEngine.UIElements.FocusOutEvent>(evt => OnRenameClicked());
            }
            _renameButton = root.Q<Button>("RenameButton");
            if (_renameButton != null)
            {
                string key = "Button_Rename";
                string text = LocalizationManager.Get(key, "Rename");
                Debug.Log($"[UI] Setting Rename Button Text: {text} (Key: {key})");
                _renameButton.text = text;
                _renameButton.clicked += OnRenameClicked;
            }
            else
            {
                // A missing Rename button is only logged. Setup continues, and Enter and focus-out
                // on the Name field still rename.
                Debug.LogError("[UI] RenameButton not found in UXML!");
            }
            
            if (_tagsField != null)
            {
                _tagsField.style.unityFontStyleAndWeight = FontStyle.Bold;
                _tagsField.RegisterCallback<UnityEngine.UIElements.FocusOutEvent>(evt => SaveCurrentMetadata());
                // Enter saves and then calls Blur. Moving focus away also raises the focus-out
                // handler above, so SaveCurrentMetadata can run twice for one Enter.
                _tagsField.RegisterCallback<KeyDownEvent>(evt => {
                    if (evt.keyCode == KeyCode.Return || evt.keyCode == UnityEngine.KeyCode.KeypadEnter)
                    {
                        SaveCurrentMetadata();
                        _tagsField.Blur(); 
                    }
                });
            }
            
            _traySettingsFooter = root.Q<VisualElement>("TraySettingsFooter");
            _opacitySlider = root.Q<Slider>("OpacitySlider");
            if (_opacitySlider != null)
            {
                _opacitySlider.label = LocalizationManager.Get("Label_Opacity", "Opacity");
            }

            if (_opacitySlider != null) 
            {
                // SetupSliderInput gets the range 0 to 1 and gives back _opacityInput through its
                // out parameter. Every value change saves the metadata at once rather than through
                // the deferred save.
                SetupSliderInput(_opacitySlider, out _opacityInput, 0f, 1f);
                _opacitySlider.showInputField = true; // Ensure input fields are enabled by default
                _opacitySlider.RegisterValueChangedCallback(evt => {
                    SaveCurrentMetadata();
                });
            }
            
            // The slider and its input start hidden together.
            if (_opacitySlider != null) SetControlVisible(_opacitySlider, _opacityInput, false);

            SetupHeaderUI(root);
            _durationSlider = root.Q<Slider>("DurationSlider");
            if (_durationSlider != null)
            {
                _durationSlider.label = LocalizationManager.Get("Label_Duration", "Duration");
            }

            if (_durationSlider != null) 
            {
                // The duration control follows the opacity pattern with a range of 1 to 60. It
                // also saves at once on each change and starts hidden.
                SetupSliderInput(_durationSlider, out _durationInput, 1f, 60f);
                _durationSlider.showInputField = true; // Ensure input fields are enabled by default
                _durationSlider.RegisterValueChangedCallback(evt => {
                    SaveCurrentMetadata();
                });
            }

            if (_durationSlider != null) SetControlVisible(_durationSlider, _durationInput, false);

            if (_notesField != null)
            {
                _notesField.style.unityFontStyleAndWeight = FontStyle.Bold;
                _notesField.RegisterCallback<UnityEngine.UIElements.FocusOutEvent>(evt => SaveCurrentMetadata());
                _notesField.RegisterCallback<KeyDownEvent>(evt => {
                    if (evt.keyCode == KeyCode.Return || evt.keyCode == UnityEngine.KeyCode.KeypadEnter)
                    {
                        SaveCurrentMetadata();
                        _notesField.Blur();
                    }
                });
            }


            Debug.Log($"[MainViewController] UI Binding Check: Name={_nameField != null}, Tags={_tagsField != null}, Notes={_notesField != null}");
            if (_nameField == null) Debug.LogError("NameField is NULL - Check UXML ID ('NameField'?)");
            if (_tagsField == null) Debug.LogError("TagsField is NULL - Check UXML ID ('TagsField'?)");
            if (_notesField == null) Debug.LogError("NotesField is NULL - Check UXML ID ('NotesField'?)");

            // Rating changes save at once, while the effect sliders below save through the
            // deferred path.
            if (_ratingSlider != null)
                _ratingSlider.RegisterValueChangedCallback(evt => SaveCurrentMetadata());

            _convertImageButton = root.Q<Button>("ConvertImageButton");
            if (_convertImageButton != null)
                _convertImageButton.clicked += OnConvertImageClicked;

            // Effect Realtime Updates: Metadata is deferred, but UI visual must be instant
            if (_hueSlider != null)
                _hueSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); });
            // Each effect slider does two things on every change: it schedules a deferred metadata
            // save and it updates the effect material at once.
            if (_noiseSlider != null)
                _noiseSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); });
            
            // Use deferred save for sliders to handle dragging smoothly
            if (_mosaicSlider != null)
                _mosaicSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); UpdateMosaicInteractiveUI(); });
            // The five mosaic sliders also call UpdateMosaicInteractiveUI, so the on-preview
            // mosaic controls follow every value change.
            if (_mosaicXSlider != null)
                _mosaicXSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); UpdateMosaicInteractiveUI(); });
            if (_mosaicYSlider != null)
                _mosaicYSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); UpdateMosaicInteractiveUI(); });
            if (_mosaicWidthSlider != null)
                _mosaicWidthSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); UpdateMosaicInteractiveUI(); });
            if (_mosaicHeightSlider != null)
                _mosaicHeightSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); UpdateMosaicInteractiveUI(); });

            if (_saturationSlider != null)
                _saturationSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); });
            if (_vignetteSlider != null)
                _vignetteSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); });
            if (_blurSlider != null)
                _blurSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); });
            if (_mirrorHSlider != null)
                _mirrorHSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); });
            if (_mirrorVSlider != null)
                _mirrorVSlider.RegisterValueChangedCallback(evt => { SaveMetadataDeferred(); UpdateEffectMaterial(); });

            if (_resetEffectsButton != null)
                _resetEffectsButton.clicked += OnResetEffectsClicked;

            if (_exportButton != null)
                _exportButton.clicked += OnExportClicked;

            // --- URL Field (Programmatic) ---
            if (_tagsField != null && _tagsField.parent != null)
            {
                // The URL row exists only when the Tags field and its parent are found. It holds a
                // growing text field and a fixed 60-pixel Open button that does not shrink.
                var urlRow = new VisualElement();
                urlRow.style.flexDirection = FlexDirection.Row;
                urlRow.style.alignItems = Align.Stretch;
                urlRow.style.marginBottom = 5;
                urlRow.style.width = UnityEngine.UIElements.Length.Percent(100);
                
                // The URL field's label is the literal "URL" and is not localized. Every value
                // change saves the metadata at once.
                _urlField = new TextField("URL");
                _urlField.AddToClassList("aligned-metadata-field");
                _urlField.style.flexGrow = 1;
                _urlField.style.flexShrink = 1;
                _urlField.style.marginRight = 0;
                _urlField.RegisterValueChangedCallback(evt => {
                    SaveCurrentMetadata();
                });
                
                _openUrlButton = new Button();
                _openUrlButton.text = LocalizationManager.Get("Button_Open", "Open");
                _openUrlButton.clicked += OnOpenUrlClicked;
                _openUrlButton.style.width = 60;
                _openUrlButton.style.backgroundColor = new UnityEngine.UIElements.StyleColor(new UnityEngine.Color(60/255f, 60/255f, 100/255f));
                _openUrlButton.style.fontSize = 10;
                _openUrlButton.style.marginLeft = 5;
                _openUrlButton.style.paddingLeft = 0;
                _openUrlButton.style.paddingRight = 0;
                _openUrlButton.style.paddingTop = 0;
                _openUrlButton.style.paddingBottom = 0;
                _openUrlButton.style.flexShrink = 0; // Don't shrink the button
                
                urlRow.Add(_urlField);
                urlRow.Add(_openUrlButton);
                
                // Insert URL after Tags in Inspector
                int tagsIndex = _tagsField.parent.IndexOf(_tagsField);
                // The row is placed directly after the Tags field. If Tags cannot be found in its
                // parent, the row is appended at the end instead.
                if (tagsIndex != -1)
                    _tagsField.parent.Insert(tagsIndex + 1, urlRow);
                else
                    _tagsField.parent.Add(urlRow);
            }

            // --- Video Controls Buttons ---
            _videoControls = root.Q<VisualElement>("VideoControls");
            _playPauseButton = root.Q<Button>("PlayPauseButton");
            _timelineModeButton = root.Q<Button>("TimelineModeButton");
            _rewindButton = root.Q<Button>("RewindButton");
            _repeatButton = root.Q<Button>("RepeatButton");
            _textOverlayButton = root.Q<Button>("TextOverlayButton");
            _rangeButton = root.Q<Button>("RangeButton");
            _rangeSliderContainer = root.Q<VisualElement>("RangeSliderContainer");
            _rangeSlider = root.Q<MinMaxSlider>("RangeSlider");
            
            // Sets up the video control buttons for the references just fetched.
            SetupVideoControlsUI(root);

            _expandPreviewButton = root.Q<Button>("ExpandPreviewButton");
            if (_expandPreviewButton != null)
            {
                // In lite mode the Expand Preview button is hidden and gets no click handler or
                // icon. The width button below is still created in both modes.
                if (_isLiteMode)
                {
                    // Maximize button is hidden in Lite Mode
                    _expandPreviewButton.style.display = DisplayStyle.None;
                }
                else
                {
                    _expandPreviewButton.clicked += OnExpandPreviewClicked;
                    ApplyIcon(_expandPreviewButton, _viewConfig.ExpandIcon);
                    SetIconSize(_expandPreviewButton);
                }

                // Create Expand Width Button
                var parent = _expandPreviewButton.parent;
                if (parent != null)
                {
                    // The width button copies every USS class from the Expand Preview button, so
                    // both share the same styling. It is created whenever that button has a
                    // parent.
                    _expandWidthButton = new Button();
                    _expandWidthButton.name = "ExpandWidthButton";
                    // Copy classes from original button
                    foreach (var cls in _expandPreviewButton.GetClasses())
                    {
                        _expandWidthButton.AddToClassList(cls);
                    }
                    
                    // The width button uses ExpandWidthIcon if one is configured, and otherwise
                    // falls back to ExpandIcon.
                    var iconToUse = _viewConfig.ExpandWidthIcon != null ? _viewConfig.ExpandWidthIcon : _viewConfig.ExpandIcon;
                    ApplyIcon(_expandWidthButton, iconToUse);
                    SetIconSize(_expandWidthButton);
                    
                    // When the fallback icon is used, the button is rotated 90 degrees and flipped
                    // vertically so it looks different from the Expand Preview button. This is
                    // skipped if ExpandIcon is also missing.
                    if (_viewConfig.ExpandWidthIcon == null && _viewConfig.ExpandIcon != null)
                    {
                        // Fallback: Rotate 90 and flip vertically
                        _expandWidthButton.style.rotate = new UnityEngine.UIElements.Rotate(new UnityEngine.UIElements.Angle(90, UnityEngine.UIElements.AngleUnit.Degree));
                        _expandWidthButton.style.scale = new UnityEngine.UIElements.Scale(new Vector2(1, -1));
                    }

                    _expandWidthButton.clicked += OnExpandWidthClicked;
                    RegisterTooltip(_expandWidthButton, LocalizationManager.Get("Tooltip_ExpandWidth", "全横幅表示 (Width)"));
                    
                    // Insert after original button
                    int index = parent.IndexOf(_expandPreviewButton);
                    // The width button is placed directly after the Expand Preview button.
                    if (index != -1)
                        parent.Insert(index + 1, _expandWidthButton);
                    else
                        parent.Add(_expandWidthButton);
                }
            }

            _placeholderLabel = root.Q<Label>("PreviewPlaceholder");
            _previewImage = root.Q<UnityEngine.UIElements.Image>("PreviewImage");
            _previewOverlayImage = root.Q<UnityEngine.UIElements.Image>("PreviewOverlayImage");

            if (_previewOverlayImage != null)
            {
                // The overlay's top-left corner is placed at the container's centre, at 50 percent
                // left and 50 percent top, and is not moved further here.
                _previewOverlayImage.style.position = Position.Absolute;
                _previewOverlayImage.style.left = UnityEngine.UIElements.Length.Percent(50);
                _previewOverlayImage.style.top = UnityEngine.UIElements.Length.Percent(50);
            }
            
            // --- Handle System Messages ---
            SetupFooterSystemMessage(root);

            // --- Trial Mode Tooltips ---
            string suffix = LocalizationManager.Get("Suffix_TrialOnly", " (正式版で機能)");

            RegisterTooltip(_playPauseButton, LocalizationManager.Get("Desc_Play", "動画の再生 / 一時停止"));
            RegisterTooltip(_timelineModeButton, LocalizationManager.Get("Desc_Timeline", "シーケンス再生モードの切り替え"));
            RegisterTooltip(_rewindButton, LocalizationManager.Get("Desc_Rewind", "先頭に戻る"));
            RegisterTooltip(_repeatButton, LocalizationManager.Get("Desc_Repeat", "ループ / プレイリストリピートの切り替え"));
            RegisterTooltip(_textOverlayButton, LocalizationManager.Get("Desc_TextOverlay", "メモオーバーレイ表示の切り替え"));
            RegisterTooltip(_muteButton, LocalizationManager.Get("Desc_Mute", "音声ミュート / 解除"));
            
            // In trial mode, the tooltips for convert, export, concat and new folder get the trial
            // suffix added to the end. The other tooltips are the same in both modes.
            RegisterTooltip(_convertImageButton, 
                (_isTrialMode ? LocalizationManager.Get("Tooltip_ConvertVideo", "画像を変換") + suffix : LocalizationManager.Get("Tooltip_ConvertVideo", "画像を変換")));
            RegisterTooltip(_exportButton, 
                (_isTrialMode ? LocalizationManager.Get("Desc_Export", "エフェクト付き動画のエクスポート") + suffix : LocalizationManager.Get("Desc_Export", "エフェクト付き動画のエクスポート")));
            RegisterTooltip(_concatButton, 
                (_isTrialMode ? LocalizationManager.Get("Desc_Concat", "ワークトレイの動画を連結") + suffix : LocalizationManager.Get("Desc_Concat", "ワークトレイの動画を連結")));
            
            RegisterTooltip(root.Q<Button>("OpenFolderButton"), LocalizationManager.Get("Desc_OpenFolder", "現在のフォルダをエクスローラーで開く"));
            RegisterTooltip(root.Q<Button>("NewFolderButton"), 
                (_isTrialMode ? LocalizationManager.Get("Desc_NewFolder", "新しいフォルダを作成") + suffix : LocalizationManager.Get("Desc_NewFolder", "新しいフォルダを作成")));
            RegisterTooltip(root.Q<Button>("RefreshButton"), LocalizationManager.Get("Desc_Refresh", "ファイルリストの更新"));
            RegisterTooltip(root.Q<Button>("QuitButton"), LocalizationManager.Get("Desc_Quit", "アプリケーションを終了"));
            RegisterTooltip(root.Q<Button>("ExpandPreviewButton"), LocalizationManager.Get("Desc_Expand", "プレビューの全幅表示切り替え"));
            RegisterTooltip(root.Q<Button>("WindowModeButton"), LocalizationManager.Get("Desc_WindowMode", "フルスクリーン / ウィンドウモード切り替え"));
            // The Change Root tooltip is registered only outside lite mode.
            if (!_isLiteMode)
            {
                RegisterTooltip(root.Q<Button>("ChangeRootButton"), LocalizationManager.Get("Desc_ChangeRoot", "ルートフォルダの変更"));
            }

            // --- Setup Preview Container Overflow ---
            if (_previewImage != null)
            {
                // The preview container is the preview image's parent. Overflow is hidden so that
                // content larger than the container is clipped.
                _previewContainer = _previewImage.parent;
                _previewContainer.style.overflow = Overflow.Hidden;
            }

            if (_previewContainer != null)
            {
                _previewContainer.style.overflow = Overflow.Hidden;
                _previewContainer.style.justifyContent = Justify.Center;
                _previewContainer.style.alignItems = Align.Center;
                
                // Create Note Overlay
                _previewNoteLabel = new Label();
                // The note label is anchored to the bottom with 10-pixel side margins, and the top
                // is cleared so its height comes from the wrapped text. PickingMode.Ignore lets
                // pointer events pass through it to the preview.
                _previewNoteLabel.name = "PreviewNoteLabel";
                _previewNoteLabel.style.position = Position.Absolute;
                _previewNoteLabel.style.bottom = 10;
                _previewNoteLabel.style.left = 10;
                _previewNoteLabel.style.top = StyleKeyword.Auto; // Clear default anchor
                _previewNoteLabel.style.right = 10;
                _previewNoteLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
                _previewNoteLabel.style.color = UnityEngine.Color.white;
                _previewNoteLabel.style.fontSize = 24;
                _previewNoteLabel.style.backgroundColor = new UnityEngine.Color(0, 0, 0, 0.5f);
                _previewNoteLabel.style.paddingTop = 10;
                _previewNoteLabel.style.paddingBottom = 10;
                _previewNoteLabel.style.whiteSpace = WhiteSpace.Normal;
                _previewNoteLabel.style.display = DisplayStyle.None; // Hidden by default
                _previewNoteLabel.pickingMode = PickingMode.Ignore;
                _previewContainer.Add(_previewNoteLabel);

                // Create Fixed Frame Overlay
                _fixedFrameOverlay = new VisualElement();
                // The frame overlay is a white 2-pixel border with a transparent fill. It starts
                // hidden and ignores picking, like the note label.
                _fixedFrameOverlay.name = "FixedFrameOverlay";
                _fixedFrameOverlay.style.position = Position.Absolute;
                // No Left/Top/Width/Height initially - calculated in UpdateMosaicInteractiveUI
                _fixedFrameOverlay.style.borderTopWidth = 2;
                _fixedFrameOverlay.style.borderBottomWidth = 2;
                _fixedFrameOverlay.style.borderLeftWidth = 2;
                _fixedFrameOverlay.style.borderRightWidth = 2;
                _fixedFrameOverlay.style.borderTopColor = UnityEngine.Color.white;
                _fixedFrameOverlay.style.borderBottomColor = UnityEngine.Color.white;
                _fixedFrameOverlay.style.borderLeftColor = UnityEngine.Color.white;
                _fixedFrameOverlay.style.borderRightColor = UnityEngine.Color.white;
                _fixedFrameOverlay.style.backgroundColor = new UnityEngine.Color(0, 0, 0, 0); // No mask
                _fixedFrameOverlay.pickingMode = PickingMode.Ignore;
                _fixedFrameOverlay.style.display = DisplayStyle.None; // Hidden by default
                
                _previewContainer.Add(_fixedFrameOverlay);
            }

            // The mosaic interactive UI is created after the preview container and its overlays
            // exist.
            CreateMosaicInteractiveUI();

            // Wheel and pointer input for the preview goes through these container callbacks. The
            // overlays above ignore picking, so they do not block these events.
            _previewContainer.RegisterCallback<WheelEvent>(OnPreviewWheel);
            _previewContainer.RegisterCallback<PointerDownEvent>(OnPreviewPointerDown);
            _previewContainer.RegisterCallback<PointerMoveEvent>(OnPreviewPointerMove);
            _previewContainer.RegisterCallback<PointerUpEvent>(OnPreviewPointerUp);
            _previewContainer.RegisterCallback<PointerLeaveEvent>(OnPreviewPointerLeave);

            // When FileTreeView is missing, this logs an error and returns. The drag ghost, the
            // insertion line and the final SetupTreeView call are skipped, and those fields stay
            // unset.
            if (_fileTreeView == null)
            {
                Debug.LogError("[MainViewController] FileTreeView not found in UXML.");
                return;
            }

            // --- Create Drag Ghost Overlay ---
            _dragGhost = new Label();
            // The drag ghost is a blue, semi-transparent label that starts hidden. It ignores
            // picking so it never takes pointer events from the elements under the cursor.
            _dragGhost.style.position = Position.Absolute;
            _dragGhost.style.paddingLeft = 5;
            _dragGhost.style.paddingRight = 5;
            _dragGhost.style.paddingTop = 2;
            _dragGhost.style.paddingBottom = 2;
            _dragGhost.style.backgroundColor = new UnityEngine.Color(0.1f, 0.4f, 0.8f, 0.8f);
            _dragGhost.style.color = UnityEngine.Color.white;
            _dragGhost.style.display = DisplayStyle.None;
            _dragGhost.pickingMode = PickingMode.Ignore;
            // The ghost is added last to the root, so it draws above the elements added before it.
            root.Add(_dragGhost);

            // --- Create Drag-Over Insertion Line ---
            _dragInsertionLine = new VisualElement();
            // The insertion line is 2 pixels tall with light-blue borders above and below. It
            // starts hidden, ignores picking and is placed on the root with absolute positioning.
            _dragInsertionLine.name = "DragInsertionLine";
            _dragInsertionLine.style.position = Position.Absolute;
            _dragInsertionLine.style.height = 2;
            _dragInsertionLine.style.backgroundColor = new UnityEngine.Color(0.2f, 0.6f, 1f, 1f);
            _dragInsertionLine.style.borderTopWidth = 1;
            _dragInsertionLine.style.borderTopColor = new UnityEngine.Color(0.4f, 0.8f, 1f, 0.5f);
            _dragInsertionLine.style.borderBottomWidth = 1;
            _dragInsertionLine.style.borderBottomColor = new UnityEngine.Color(0.4f, 0.8f, 1f, 0.5f);
            _dragInsertionLine.style.display = DisplayStyle.None;
            _dragInsertionLine.pickingMode = PickingMode.Ignore;
            root.Add(_dragInsertionLine);

            SetupTreeView();
        }
    }
}
