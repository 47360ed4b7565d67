/*
 * Holds the controller's widget, player and interaction state, persists bookmarks, and runs the
 * component's Unity lifecycle. Bookmarks live in _bookmarkedPaths as absolute paths. SaveBookmarks
 * writes them as paths relative to _currentRootPath into a JSON file inside that root, and
 * LoadBookmarks rebuilds absolute paths from that file, so both depend on the root being set
 * first. ToggleBookmark changes the set, saves it, restyles the bookmark button and rebuilds the
 * bookmark tree. Awake resolves the FFmpeg tool paths, prepares the players and loads bookmarks.
 * The asynchronous Start can gate the app behind an integrity check, then builds the UI, picks a
 * root folder and loads it, after which Update drives shortcuts, playback, effects and metadata
 * saving every frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;
using IxriTor.DOUGA.Core;
using IxriTor.DOUGA.Data;
using SFB;
using UnityEngine.SceneManagement;

namespace IxriTor.DOUGA.UI
{
    [RequireComponent(typeof(UIDocument))]
    [RequireComponent(typeof(UnityEngine.Video.VideoPlayer))]
    [RequireComponent(typeof(AudioSource))]
    [RequireComponent(typeof(SingleInstanceManager))]
    public partial class MainViewController : MonoBehaviour
    {
        /// <summary>
        /// Source of the root visual element that every overlay and dialog here is added to; in
        /// lite mode Start polls until its rootVisualElement is non-null before touching it.
        /// </summary>
        [SerializeField] private UIDocument _uiDocument;
        /// <summary>
        /// Supplies the FFmpeg and FFprobe paths in Awake and the bookmark icons and icon
        /// background colour; every use checks it for null, and Awake skips tool path setup
        /// entirely when it is missing.
        /// </summary>
        [SerializeField] private ViewConfig _viewConfig;
        /// <summary>
        /// Together with lite mode, this forces the library root to the streaming assets folder, so
        /// the saved root preference is neither read nor written.
        /// </summary>
        [SerializeField] private bool _isTrialMode = false;
        /// <summary>
        /// Points at log.txt in the user's Documents folder; it is assigned in Awake before the log
        /// handler is attached, so messages logged during startup have a target.
        /// </summary>
        private string _debugLogPath;
        private int _logFrameCounter = 0;

        private const float MinScale = 0.1f;
        private const float MaxScale = 20.0f;
        private const float ZoomStep = 0.1f;

        // Mosaic Interaction Fields
        private bool _isDraggingMosaic = false;
        private bool _isResizingMosaic = false;
        private bool _isWidthMaximized = false;
        private Vector2 _mosaicDragStartLocal;
        private float _mosaicStartW, _mosaicStartH;
        private Vector2 _lastPointerPosition;

        /// <summary>
        /// Turns on the integrity gate in Start, the streaming-assets root, and the startup layout
        /// that collapses the preview and retitles the app.
        /// </summary>
        [SerializeField] private bool _isLiteMode = false;
        [SerializeField] private bool _enableFontDiagnosticLog = false;
        private string _stampImagePath;

        [Header("Tooltip Settings")]
        private Label _tooltipLabel;
        private Coroutine _tooltipCoroutine;

        private Label _systemMessageLabel;
        private Coroutine _systemMessageCoroutine;
        
        private TreeView _fileTreeView;
        
        private Image _previewImage;
        private Image _previewOverlayImage;
        private VisualElement _previewContainer;
        private Label _placeholderLabel;
        private Label _previewNoteLabel;
        private VisualElement _mosaicInteractiveBorder;
        private VisualElement _mosaicResizeHandle;

        private ListViewMode _currentViewMode = ListViewMode.LargeThumbnail;

        // Side Panel Tabs
        private VisualElement _tabContentAdjust;
        private VisualElement _tabContentTimeline;

        // Layout State
        private Button _switchLayoutButton;
        private TwoPaneSplitView _mainSplitView;
        private VisualElement _libraryPane;
        private VisualElement _rightSplitView;
        private bool _isLayoutSwapped = false;

        // Ad State
        private VisualElement _adContainer;

        // Timeline State
        private bool _isTimelineMode = false;
        private VisualElement _workTrayScrollView;
        private VisualElement _workTrayContent;
        private Button _concatButton;
        private ProgressBar _concatProgressBar;
        private Button _cleanTrayButton;
        private VisualElement _videoControls;
        private TextField _nameField;
        private Button _renameButton;
        private VisualElement _traySettingsFooter;
        private Slider _opacitySlider;
        private FloatField _opacityInput;
        private Slider _durationSlider;
        private FloatField _durationInput;
        private VisualElement _draggedTrayItemVisual;
        private Vector2 _trayDragStartPos;
        
        private Label _statusLabel;
        private TextField _tagsField;
        private TextField _notesField;
        private SliderInt _ratingSlider;

        // Effect UI
        private Button _convertImageButton;
        private Slider _hueSlider, _noiseSlider, _mosaicSlider, _saturationSlider, _vignetteSlider;
        private Slider _mosaicXSlider, _mosaicYSlider, _mosaicWidthSlider, _mosaicHeightSlider;
        private Slider _blurSlider, _mirrorHSlider, _mirrorVSlider;
        private Slider _overlayOpacitySlider;
        private FloatField _overlayOpacityInput;
        private Slider _audioVolumeSlider;
        private Slider _audioPitchSlider;
        private Button _resetEffectsButton, _exportButton;
        private ProgressBar _exportProgressBar;
        private ExportProgressDialog _exportDialog;

        private bool _isRefreshing = false;
        private int _refreshPendingCount = 0;

        // Player components
        private UnityEngine.Video.VideoPlayer _videoPlayer;
        private AudioSource _audioPlayer;
        private RenderTexture _videoRenderTexture;
        private RenderTexture _previewRenderTexture;
        private Texture2D _originalImageTexture;
        private Material _effectMaterial;
        private MediaData _selectedMedia;
        private bool _isExporting = false;
        private bool _isConcatenating = false;
        
        private Coroutine _statusAnimationCoroutine;

        // Stamp UI
        private Foldout _stampFoldout;
        private Toggle _stampModeToggle;
        private Button _setStampButton;
        private Button _runStampBatchButton;
        private Label _stampStatusLabel;

        // Bookmark Constants
        private const string PREF_ROOT_PATH = "RootPath";
        private const string PREF_LAST_PLAYED = "LastPlayedPath";
        private const string PREF_ROOT_EXPANDED = "RootFolderExpanded";
        private const string BOOKMARK_FILE_NAME = "bookmarks.json";

        // Bookmark UI
        private TreeView _bookmarksTreeView;
        private Foldout _bookmarksFoldout;
        private CancellationTokenSource _cancellationTokenSource;

        // Pan State
        private bool _isPanning = false;
        private Vector2 _panStartPos;
        /// <summary>
        /// Folder that bookmarks are stored relative to and where the bookmark file lives; while it
        /// is null or empty, loading only clears the set and saving does nothing.
        /// </summary>
        private string _currentRootPath;

        /// <summary>
        /// Rebuilds _bookmarkedPaths from the JSON file in the current root, turning each stored
        /// relative entry back into an absolute path.
        /// </summary>
        private void LoadBookmarks()
        {
            // Clearing first means a root without a bookmark file, or with an unreadable one,
            // never keeps the previous root's bookmarks.
            _bookmarkedPaths.Clear();
            if (string.IsNullOrEmpty(_currentRootPath)) return;

            string bookmarkPath = Path.Combine(_currentRootPath, BOOKMARK_FILE_NAME);
            if (!File.Exists(bookmarkPath)) return;

            try
            {
                string json = File.ReadAllText(bookmarkPath);
                BookmarkWrapper wrapper = JsonUtility.FromJson<BookmarkWrapper>(json);
                if (wrapper != null && wrapper.Items != null)
                {
                    foreach (var relativePath in wrapper.Items)
                    {
                        // Blank entries are skipped, because combining an empty entry with the
                        // root would resolve to the root folder itself.
                        if (string.IsNullOrWhiteSpace(relativePath)) continue;
                        
                        // Reconstruct full path relative to current root
                        string fullPath = Path.GetFullPath(Path.Combine(_currentRootPath, relativePath));
                        // GetFullPath has already resolved any ".." segments, so root "C:\Media"
                        // with entry "..\Other\x.mp4" is stored as "C:\Other\x.mp4". Matching
                        // later is by exact string against MediaData.FilePath.
                        _bookmarkedPaths.Add(fullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through, such as malformed JSON or an unreadable file, is only
                // logged, and any entries added before it remain in the set.
                Debug.LogError($"[Bookmarks] Failed to load: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the bookmark set into the current root as relative paths, so moving or renaming
        /// the whole root folder keeps its bookmarks valid.
        /// </summary>
        private void SaveBookmarks()
        {
            if (string.IsNullOrEmpty(_currentRootPath)) return;

            string bookmarkPath = Path.Combine(_currentRootPath, BOOKMARK_FILE_NAME);
            
            // An empty set removes the file instead of writing an empty list, so roots with no
            // bookmarks carry no bookmark file.
            if (_bookmarkedPaths.Count == 0)
            {
                if (File.Exists(bookmarkPath)) File.Delete(bookmarkPath);
                return;
            }

            try
            {
                var relativePaths = new System.Collections.Generic.List<string>();
                // Each absolute path goes through GetRelativePath; a path outside the root becomes
                // a "..\" form that LoadBookmarks resolves back with GetFullPath.
                foreach (var fullPath in _bookmarkedPaths)
                {
                    // Convert to relative path
                    string relativePath = GetRelativePath(_currentRootPath, fullPath);
                    relativePaths.Add(relativePath);
                }

                var wrapper = new BookmarkWrapper { Items = relativePaths };
                // The second argument pretty-prints the JSON, so the file is indented and spread
                // over several lines.
                string json = JsonUtility.ToJson(wrapper, true);
                File.WriteAllText(bookmarkPath, json);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Bookmarks] Failed to save: {ex.Message}");
            }
        }

        /// <summary>
        /// Computes fullPath relative to rootPath through Uri.MakeRelativeUri. For example, root
        /// "C:\Media" and file "C:\Media\Clips\a b.mp4" give "Clips/a%20b.mp4", which unescapes to
        /// "Clips/a b.mp4", and on Windows becomes "Clips\a b.mp4".
        /// </summary>
        private string GetRelativePath(string rootPath, string fullPath)
        {
            // The trailing separator makes the root act as a directory. Without it, Uri treats
            // "Media" as a file name, and "C:\Media\a.mp4" comes out as "Media/a.mp4" relative to
            // "C:\".
            if (!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                rootPath += Path.DirectorySeparatorChar;
            }
            
            Uri rootUri = new Uri(rootPath);
            Uri fileUri = new Uri(fullPath);
            
            // When the schemes differ, the absolute path is kept as is. It survives loading,
            // because Path.Combine returns its second argument unchanged when that argument is
            // rooted.
            if (rootUri.Scheme != fileUri.Scheme) return fullPath; // Different scheme? Return absolute.

            // MakeRelativeUri yields an escaped, forward-slash URI string, so it is unescaped (for
            // example "%20" becomes a space) and its slashes are swapped for the platform
            // separator.
            string relativePath = Uri.UnescapeDataString(rootUri.MakeRelativeUri(fileUri).ToString());
            return relativePath.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Flips the bookmark state of the media's exact FilePath, reports the change in the status
        /// line, then persists the whole set and refreshes both the button and the tree. Media with
        /// no path is ignored.
        /// </summary>
        private void ToggleBookmark(MediaData media)
        {
            if (media == null || string.IsNullOrEmpty(media.FilePath)) return;
            string path = media.FilePath;

            if (_bookmarkedPaths.Contains(path))
            {
                _bookmarkedPaths.Remove(path);
                SetStatusMessage($"Bookmark Removed: {media.FileName}");
            }
            else
            {
                _bookmarkedPaths.Add(path);
                SetStatusMessage($"Bookmark Added: {media.FileName}");
            }
            
            SaveBookmarks();
            UpdateBookmarkButtonVisual();
            RefreshBookmarkList();
        }

        /// <summary>
        /// True only when the media's FilePath is in the set exactly as written; a path spelled
        /// differently, for example with ".." segments, will not match.
        /// </summary>
        private bool IsBookmarked(MediaData media)
        {
            if (media == null || string.IsNullOrEmpty(media.FilePath)) return false;
            return _bookmarkedPaths.Contains(media.FilePath);
        }

        /// <summary>
        /// Rebuilds the bookmark tree as a flat list of the bookmarked files that still exist; it
        /// does nothing before the tree view has been looked up.
        /// </summary>
        private void RefreshBookmarkList()
        {
            if (_bookmarksTreeView == null) return;

            var rootItems = new System.Collections.Generic.List<TreeViewItemData<MediaData>>();
            int id = 0;

            // Filter and verify existence
            System.Collections.Generic.List<string> validList = new System.Collections.Generic.List<string>();
            // Missing files are only hidden from the tree; they stay in _bookmarkedPaths and are
            // still written by SaveBookmarks.
            foreach(var p in _bookmarkedPaths)
            {
                if (File.Exists(p)) validList.Add(p);
            }
            // Sorting full paths with the default string comparer groups the entries by folder.
            validList.Sort(); // Keep some sort order

            foreach (var path in validList)
            {
                // A fresh MediaData is built for each entry, and ids restart at 0 on every
                // rebuild, so they are unique only within this tree.
                var media = new MediaData(path);
                rootItems.Add(new TreeViewItemData<MediaData>(id++, media));
            }

            _bookmarksTreeView.SetRootItems(rootItems);
            _bookmarksTreeView.Rebuild();
            
            // Let the tree fill the available height
            _bookmarksTreeView.style.height = StyleKeyword.Null;
            _bookmarksTreeView.style.flexGrow = 1f;
            _bookmarksTreeView.style.minHeight = 60f;
        }

        /// <summary>
        /// Styles the bookmark button for the selected media; with no selection, the button shows
        /// the off state.
        /// </summary>
        private void UpdateBookmarkButtonVisual()
        {
            if (_bookmarkButton == null) return;

            bool isBookmarked = false;
            if (_selectedMedia != null)
            {
                isBookmarked = IsBookmarked(_selectedMedia);
            }

            if (isBookmarked)
            {
                // When an icon is configured, it replaces the button text. Without one, only the
                // tint changes to gold, and the existing text stays.
                if (_viewConfig != null && _viewConfig.BookmarkOnIcon != null)
                {
                    _bookmarkButton.style.backgroundImage = new StyleBackground(_viewConfig.BookmarkOnIcon);
                    _bookmarkButton.style.unityBackgroundImageTintColor = new StyleColor(Color.white);
                    _bookmarkButton.text = ""; // Clear text
                }
                else 
                {
                    // Fallback to Gold if no icon assigned
                     _bookmarkButton.style.unityBackgroundImageTintColor = new StyleColor(new Color(1f, 0.84f, 0f));
                }
                
                // Both states share the same background colour and zero borders, so only the icon
                // or tint tells them apart; without a config, the background is a dark grey (0.2,
                // 0.2, 0.2).
                _bookmarkButton.style.backgroundColor = new StyleColor(_viewConfig != null ? _viewConfig.IconBackgroundColor : new Color(0.2f, 0.2f, 0.2f));
                _bookmarkButton.style.borderTopWidth = 0;
                _bookmarkButton.style.borderBottomWidth = 0;
                _bookmarkButton.style.borderLeftWidth = 0;
                _bookmarkButton.style.borderRightWidth = 0;
            }
            else
            {
                if (_viewConfig != null && _viewConfig.BookmarkOffIcon != null)
                {
                    _bookmarkButton.style.backgroundImage = new StyleBackground(_viewConfig.BookmarkOffIcon);
                    _bookmarkButton.style.unityBackgroundImageTintColor = new StyleColor(Color.white);
                    _bookmarkButton.text = ""; // Clear text
                }
                else
                {
                    // A white tint resets any gold tint left from the bookmarked state when no off
                    // icon is configured.
                    _bookmarkButton.style.unityBackgroundImageTintColor = new StyleColor(Color.white);
                }
                
                _bookmarkButton.style.backgroundColor = new StyleColor(_viewConfig != null ? _viewConfig.IconBackgroundColor : new Color(0.2f, 0.2f, 0.2f));
                _bookmarkButton.style.borderTopWidth = 0;
                _bookmarkButton.style.borderBottomWidth = 0;
                _bookmarkButton.style.borderLeftWidth = 0;
                _bookmarkButton.style.borderRightWidth = 0;
            }
        }

        private TimelineItem _selectedTimelineContext = null;

        private float _currentImageTime = 0f;

        private float _totalImageDuration = 0f;

        // Loop & Frame
        private Button _playPauseButton;
        private Button _timelineModeButton;
        private Button _bookmarkButton;
        private Button _rewindButton;
        private Button _moveToEndButton;
        private Button _repeatButton;
        private Button _textOverlayButton;
        private Slider _videoSeekSlider;
        private bool _isVideoSeekDragging = false;
        /// <summary>
        /// A null value means no override is active; it is paired with _overrideExpiryTime.
        /// </summary>
        private float? _overrideSliderValue = null;
        private float _overrideExpiryTime = 0f;
        /// <summary>
        /// A null value means no forced play/pause look; it is paired with
        /// _playPauseVisualOverrideExpiry.
        /// </summary>
        private bool? _playPauseVisualOverride = null;
        private float _playPauseVisualOverrideExpiry = 0f;
        private Label _timeLabel;
        private Slider _volumeSlider;
        private Button _muteButton;
        private Button _screenshotButton;
        private Button _expandPreviewButton;
        private Button _expandWidthButton;
        private Button _globalOverlayButton;
        private Button _fixedFrameButton;
        private VisualElement _fixedFrameOverlay;
        private bool _isFixedFrameEnabled = false;

        // Cut UI
        private VisualElement _seekMarkerContainer;
        private Button _cutButton;
        private Slider _cutSlider;
        private bool _isCutModeEnabled = false;

        // Range UI
        private Button _rangeButton;
        private VisualElement _rangeSliderContainer;
        private MinMaxSlider _rangeSlider;
        private bool _isRangeEnabled = false;
        private float _lastRangeMin;
        private float _lastRangeMax;
        private float _lastRangeSeekTime;
        private bool _isDraggingRange = false;

        // Overlay State
        private bool _isPreviewMaximized = false;
        private bool _isGlobalOverlayActive = false;
        private string _currentGlobalOverlayPath;

        // Event Handling State
        private bool _wasPlayingBeforeDrag = false;
        private bool _isDraggingFile = false;
        private MediaData _draggedMedia = null;
        private MediaData _lastClickedMedia;
        private float _lastClickTime = 0f;
        private const float DoubleClickThreshold = 0.3f;
        private Label _dragGhost;
        private VisualElement _dragInsertionLine; // For list view reordering
        private string _insertionTargetDir = null;
        private VisualElement _lastTargetRow = null;
        private Vector2 _dragStartPosition;

        private string _pendingRefreshPath;

        // Window Control
        private Button _openFolderButton;
        private Button _newFolderButton;
        private Button _windowModeButton;
        private Button _quitButton;
        private bool _isFullScreen = false;
        private Button _changeRootButton;

        private const string PREF_VIEW_MODE = "ViewMode";

        [Header("Effects Configuration")]
        [SerializeField] private Shader _defaultMediaEffectShader;
        private const float EffectThreshold = 0.01f;
        private const float HueEffectThreshold = 0.1f;
        private const float DefaultSaturation = 1f;
        private const float BooleanThreshold = 0.5f;

        private bool _isMetadataDirty;
        private float _metadataSaveTimer;
        internal bool _forceMosaicSync = false;
        private bool _isAudioPlayTriggered = false;

        private const float MetadataSaveDebounceTime = 0.5f;

        // Search UI
        private TextField _searchInput;
        private Toggle _searchNameToggle;
        private Toggle _searchTagsToggle;
        private Toggle _searchNoteToggle;
        private Toggle _searchMp4Toggle;
        private Toggle _searchPngToggle;
        private Toggle _searchJpgToggle;
        private Toggle _searchAudioToggle;
        private Button _searchButton;
        private Button _searchClearButton;

        private const string PREF_SEARCH_NAME = "DOUGA_Search_Name";
        private const string PREF_SEARCH_TAGS = "DOUGA_Search_Tags";
        private const string PREF_SEARCH_NOTE = "DOUGA_Search_Note";
        private CancellationTokenSource _exportCancellationTokenSource;

        // URL & Keyframe UI
        private TextField _urlField;
        private Button _openUrlButton;
        private Button _addKeyframeButton;
        private Button _removeKeyframeButton;
        private Button _prevKeyframeButton;
        private Button _nextKeyframeButton;
        private Label _audioIconLabel;
        private Foldout _mediaLibraryFoldout;

        /// <summary>
        /// Subscribes to the static file-drop event only while the component is enabled.
        /// </summary>
        private void OnEnable()
        {
            FileDragAndDrop.OnFilesDropped += OnFilesDropped;
        }

        /// <summary>
        /// Both handlers are detached here, because a static event would otherwise keep calling
        /// into this component after it is disabled or destroyed.
        /// </summary>
        private void OnDisable()
        {
            FileDragAndDrop.OnFilesDropped -= OnFilesDropped;
            Application.logMessageReceived -= HandleLogMessage;
        }

        /// <summary>
        /// Runs before Start: it resolves the tool paths, configures the players, and loads
        /// bookmarks for whatever root is already set.
        /// </summary>
        private void Awake()
        {
            string documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            _debugLogPath = Path.Combine(documentsPath, "log.txt");
            Application.logMessageReceived += HandleLogMessage;

            // Initialize FFmpeg components
            if (_viewConfig != null)
            {
                // A bundled copy under the Tools folder of the data path is preferred; otherwise
                // the configured value is used as given. For example, "ffmpeg.exe" becomes
                // "<dataPath>/Tools/ffmpeg.exe" if that file exists. An absolute configured path
                // passes through unchanged, because Path.Combine returns a rooted second argument
                // as is.
                string toolsDir = Path.Combine(Application.dataPath, "Tools");
                string ffmpegPathRaw = _viewConfig.FFmpegExecutablePath;
                string ffmpegPath = Path.Combine(toolsDir, ffmpegPathRaw);
                if (File.Exists(ffmpegPath)) FFmpegWrapper.FFmpegPath = ffmpegPath;
                else FFmpegWrapper.FFmpegPath = ffmpegPathRaw;

                string ffprobePathRaw = _viewConfig.FFprobeExecutablePath;
                string ffprobePath = Path.Combine(toolsDir, ffprobePathRaw);
                if (File.Exists(ffprobePath)) FFmpegWrapper.FFprobePath = ffprobePath;
                else FFmpegWrapper.FFprobePath = ffprobePathRaw;

                Debug.Log($"[DOUGA] FFmpeg Path: {FFmpegWrapper.FFmpegPath}");
            }

            // Repeat is forced on before the video player is configured.
            _isRepeatOn = true; // Always on
            SetupVideoPlayer();
            SetupAudioPlayer();

            // Explicitly stop video player to avoid default URL playback on start
            if (_videoPlayer != null)
            {
                // Turning off playOnAwake, clearing the URL and stopping keep the player idle
                // until a media item is chosen.
                _videoPlayer.playOnAwake = false;
                _videoPlayer.url = "";
                _videoPlayer.Stop();
            }

            // Explicitly stop video player to avoid default URL playback on start
            if (_videoPlayer != null)
            {
                _videoPlayer.playOnAwake = false;
                _videoPlayer.url = "";
                _videoPlayer.Stop();
            }

            // Load Bookmarks explicitly to ensure _bookmarkedPaths is populated
            LoadBookmarks();
        }

        /// <summary>
        /// RequireComponent normally supplies the AudioSource; the AddComponent branch covers the
        /// case where it is absent. Looping is turned off, and nothing plays on awake.
        /// </summary>
        private void SetupAudioPlayer()
        {
            _audioPlayer = GetComponent<AudioSource>();
            if (_audioPlayer == null)
            {
                _audioPlayer = gameObject.AddComponent<AudioSource>();
            }
            _audioPlayer.playOnAwake = false;
            _audioPlayer.loop = false;
        }

        /// <summary>
        /// Startup is async void, so it runs across several frames. Update can run before it
        /// finishes, and a failed integrity check returns early, before any UI setup.
        /// </summary>
        private async void Start()
        {
            // Check for drag and drop component
            if (GetComponent<FileDragAndDrop>() == null)
            {
                // The drag-and-drop component is added if absent, so the OnFilesDropped
                // subscription made in OnEnable can receive events.
                gameObject.AddComponent<FileDragAndDrop>();
            }

            // Lite Mode Integrity Check
            if (_isLiteMode)
            {
                 // Wait for UI Document to be ready
                 while (_uiDocument.rootVisualElement == null) await System.Threading.Tasks.Task.Delay(10);

                 // The absolutely positioned overlay added below stretches over the whole root,
                 // covering the UI while verification runs.
                 var root = _uiDocument.rootVisualElement;
                 
                 // Create Loading Overlay
                 var loadingOverlay = new VisualElement();
                 loadingOverlay.style.position = Position.Absolute;
                 loadingOverlay.style.left = 0; loadingOverlay.style.top = 0; loadingOverlay.style.right = 0; loadingOverlay.style.bottom = 0;
                 loadingOverlay.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f, 1f);
                 loadingOverlay.style.alignItems = Align.Center;
                 loadingOverlay.style.justifyContent = Justify.Center;
                 
                 var loadingLabel = new Label("Verifying Integrity...");
                 loadingLabel.style.color = Color.white;
                 loadingLabel.style.fontSize = 20;
                 loadingOverlay.Add(loadingLabel);
                 
                 root.Add(loadingOverlay);

                 // The short delay gives the overlay a chance to render before the verification
                 // awaits.
                 await System.Threading.Tasks.Task.Delay(50); // Slight visual delay

                 bool isValid = await IntegrityManager.VerifyIntegrityAsync();

                 // On failure, the overlay becomes a blocking message. The early return below
                 // means SetupUI, manager creation and root loading never run.
                 if (!isValid)
                 {
                     // Block everything
                     loadingOverlay.Clear();
                     loadingOverlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.95f);
                     
                     var lockLabel = new Label("Security Violation: File modification detected.\n\nアプリケーションのファイル構成が不正に変更されています。\n再インストールしてください。\n\n(Click to Exit)");
                     lockLabel.style.color = Color.red;
                     lockLabel.style.fontSize = 24;
                     lockLabel.style.whiteSpace = WhiteSpace.Normal;
                     lockLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
                     loadingOverlay.Add(lockLabel);
                     
                     // Any click on the blocking overlay quits the application.
                     loadingOverlay.RegisterCallback<ClickEvent>(evt => Application.Quit());
                     return; // Stop Start() execution
                 }
                 
                 Debug.Log("[Lite] Integrity Verified.");
                 // The overlay is removed only after verification succeeds.
                 root.Remove(loadingOverlay);
            }

            // Auto-initialize ThumbnailManager if missing
            if (ThumbnailManager.Instance == null)
            {
                // ThumbnailManager and MetadataManager are created on new GameObjects only when no
                // instance exists yet.
                var tmObj = new GameObject("ThumbnailManager");
                tmObj.AddComponent<ThumbnailManager>();
            }

            // Auto-initialize MetadataManager if missing
            if (MetadataManager.Instance == null)
            {
                var mmObj = new GameObject("MetadataManager");
                mmObj.AddComponent<MetadataManager>();
            }

            // Load Shader
            Shader shader = Shader.Find("Hidden/MediaEffects");
            // When the shader is not found, _effectMaterial stays null and startup continues
            // without it.
            if (shader != null)
            {
                _effectMaterial = new Material(shader);
            }
            else
            {
                Debug.LogError("MediaEffects shader not found!");
            }

            // SetupUI must run before the export dialog is attached to the same root element.
            SetupUI();

            // Initial Progress Dialog Setup
            _exportDialog = new ExportProgressDialog();
            _exportDialog.Setup(_uiDocument.rootVisualElement);
            OutputFontDiagnosticLog();
            string documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            _debugLogPath = Path.Combine(documentsPath, "log.txt");
            WriteToLog("--- Application Started (Runtime) ---");
            string defaultPath;
            // Lite and trial modes always start from the streaming assets folder. Otherwise, the
            // saved root is used, with _initialPath as the default.
            if (_isLiteMode || _isTrialMode)
            {
                defaultPath = Application.streamingAssetsPath;
            }
            else
            {
                defaultPath = PlayerPrefs.GetString(PREF_ROOT_PATH, _initialPath);

                // A missing or vanished root falls back first to the system Videos folder, then to
                // a "Videos" folder under Documents, which is created if needed.
                if (string.IsNullOrEmpty(defaultPath) || !Directory.Exists(defaultPath))
                {
                    // Default to the user's Videos folder, or a Videos folder under Documents
                    string videosFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos);
                    if (Directory.Exists(videosFolder))
                    {
                        defaultPath = videosFolder;
                    }
                    else
                    {
                        string docs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                        string fallbackFolder = Path.Combine(docs, "Videos");
                        if (!Directory.Exists(fallbackFolder))
                        {
                            try
                            {
                                Directory.CreateDirectory(fallbackFolder);
                            }
                            catch (Exception ex)
                            {
                                Debug.LogError($"[MainViewController] Failed to create fallback directory: {ex.Message}");
                                // If the folder cannot be created, the Documents folder itself
                                // becomes the root.
                                fallbackFolder = docs;
                            }
                        }
                        defaultPath = fallbackFolder;
                    }

                    // The chosen fallback is saved, so the next launch uses it without repeating
                    // the fallback steps.
                    PlayerPrefs.SetString(PREF_ROOT_PATH, defaultPath);
                    PlayerPrefs.Save();
                }
            }

            // The root list is awaited, so the ad and trial overlay are set up only after the list
            // has loaded.
            await RefreshList(defaultPath);
            SetupAd();
            SetupTrialOverlay();

            // Lite Mode Override
            if (_isLiteMode)
            {
                // In Lite Mode, default to Library only, but allow opening Preview
                if (!_isPreviewMaximized)
                {
                     // In lite mode, child 1 of RightSplitView (the preview) is collapsed, and
                     // _isPreviewMaximized is set to record that state.
                     var rightPane = _uiDocument.rootVisualElement.Q<TwoPaneSplitView>("RightSplitView");
                     if (rightPane != null)
                     {
                         _isPreviewMaximized = true;
                         rightPane.CollapseChild(1); // Collapse Preview, Show Library
                     }
                }
                
                var titleLabel = _uiDocument.rootVisualElement.Q<Label>("AppTitle");
                if (titleLabel != null) titleLabel.text = "[DOUGA Lite]";
            }
        }

        /// <summary>
        /// Runs each frame: global shortcuts first, then playback, the time display, the effect
        /// preview, and the metadata save check.
        /// </summary>
        private void Update()
        {
            HandleGlobalShortcuts();
            UpdateVideoPlayback();
            UpdateVideoTimeDisplay();
            UpdateEffectPreview();
            UpdateMetadataSave();
            // F12 switches the UI language and reloads.
            if (Input.GetKeyDown(KeyCode.F12))
            {
                ToggleLanguageAndReload();
            }
        }
    }
}
