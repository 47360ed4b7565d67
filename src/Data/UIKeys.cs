/*
 * Gathers the string names of UI elements as constants, grouped by screen area. Because they are
 * const, each value is copied into the using code at compile time, so other assemblies see a
 * change only after they are rebuilt. The values are plain strings, so the compiler does not catch
 * a mismatch with an element's actual name.
 */
using UnityEngine.UIElements;

namespace IxriTor.DOUGA.Data
{
    public static class UIKeys
    {
        // TreeView & Layout
        public const string FileTreeView = "FileTreeView";
        /// <summary>
        /// Every value equals its constant's name except four, which are noted where they appear.
        /// </summary>
        public const string MainSplitView = "MainSplitView";
        public const string LibraryPane = "LibraryPane";
        public const string RightSplitView = "RightSplitView";
        public const string SwitchLayoutButton = "SwitchLayoutButton";
        public const string StatusLabel = "StatusLabel";
        public const string LibraryContent = "LibraryContent"; // ライブラリ部の内容を切り替えるコンテナ
        public const string LibraryFoldout = "LibraryFoldout";
        public const string LibraryAdSplitView = "LibraryAdSplitView";
        public const string PreviewContainer = "PreviewContainer";
        public const string AppTitle = "AppTitle";

        // Search
        public const string SearchInput = "SearchInput";
        /// <summary>
        /// Three toggles are named for fields, and the four from SearchMp4Toggle on are named for
        /// file types.
        /// </summary>
        public const string SearchNameToggle = "SearchNameToggle";
        public const string SearchTagsToggle = "SearchTagsToggle";
        public const string SearchNoteToggle = "SearchNoteToggle";
        public const string SearchButton = "SearchButton";
        public const string SearchClearButton = "SearchClearButton";
        public const string SearchMp4Toggle = "SearchMp4Toggle";
        public const string SearchPngToggle = "SearchPngToggle";
        public const string SearchJpgToggle = "SearchJpgToggle";
        public const string SearchAudioToggle = "SearchAudioToggle";

        // Properties
        public const string NameField = "NameField";
        public const string RenameButton = "RenameButton";
        public const string TagsField = "TagsField";
        public const string NotesField = "NotesField";
        public const string RatingSlider = "RatingSlider";
        public const string ConvertImageButton = "ConvertImageButton";
        /// <summary>
        /// First exception: UrlField holds "URL", so the name being matched is "URL", not
        /// "UrlField".
        /// </summary>
        public const string UrlField = "URL";

        // Effects
        public const string HueSlider = "HueSlider";
        public const string NoiseSlider = "NoiseSlider";
        public const string MosaicSlider = "MosaicSlider";
        public const string MosaicXSlider = "MosaicXSlider";
        public const string MosaicYSlider = "MosaicYSlider";
        public const string MosaicWidthSlider = "MosaicWidthSlider";
        public const string MosaicHeightSlider = "MosaicHeightSlider";
        public const string SaturationSlider = "SaturationSlider";
        public const string VignetteSlider = "VignetteSlider";
        public const string BlurSlider = "BlurSlider";
        public const string MirrorHSlider = "MirrorHSlider";
        public const string MirrorVSlider = "MirrorVSlider";
        public const string ResetEffectsButton = "ResetEffectsButton";
        /// <summary>
        /// Distinct from OpacitySlider further down; the two strings name different elements.
        /// </summary>
        public const string OverlayOpacitySlider = "OverlayOpacitySlider";

        // Audio options
        public const string AudioVolumeSlider = "AudioVolumeSlider";
        public const string AudioPitchSlider = "AudioPitchSlider";

        // Export
        public const string ExportButton = "ExportButton";
        public const string ExportProgressBar = "ExportProgressBar";
        
        // Tabs
        public const string TabAdjust = "TabAdjust";
        public const string TabTimeline = "TabTimeline";
        /// <summary>
        /// Second exception: a lowercase, hyphenated value rather than the constant's name.
        /// </summary>
        public const string TimelineItemLabel = "main-label";
        public const string TabContentAdjust = "TabContentAdjust";
        public const string TabContentTimeline = "TabContentTimeline";
        public const string WorkTrayContent = "WorkTrayContent";
        public const string WorkTrayScrollView = "WorkTrayScrollView";
        public const string ConcatButton = "ConcatButton";
        public const string ConcatProgressBar = "ConcatProgressBar";
        public const string AddCurrentFolderButton = "AddCurrentFolderButton";
        public const string TraySettingsFooter = "TraySettingsFooter";
        public const string OpacitySlider = "OpacitySlider";
        public const string DurationSlider = "DurationSlider";
        
        // Video Controls
        public const string VideoControls = "VideoControls";
        public const string PlayPauseButton = "PlayPauseButton";
        public const string TimelineModeButton = "TimelineModeButton";
        public const string RewindButton = "RewindButton";
        public const string RepeatButton = "RepeatButton";
        public const string TextOverlayButton = "TextOverlayButton";
        public const string BookmarkButton = "BookmarkButton";
        public const string RangeButton = "RangeButton";
        public const string RangeSliderContainer = "RangeSliderContainer";
        public const string RangeSlider = "RangeSlider";
        public const string VideoSeekSlider = "VideoSeekSlider";
        public const string TimeLabel = "TimeLabel";
        /// <summary>
        /// VolumeSlider here and AudioVolumeSlider under the audio options are different strings.
        /// </summary>
        public const string VolumeSlider = "VolumeSlider";
        public const string MuteButton = "MuteButton";
        public const string ScreenshotButton = "ScreenshotButton";
        public const string ExpandPreviewButton = "ExpandPreviewButton";
        public const string OpenFolderButton = "OpenFolderButton";
        public const string NewFolderButton = "NewFolderButton";
        
        public const string QuitButton = "QuitButton";
        public const string WindowModeButton = "WindowModeButton";
        public const string ExpandWidthButton = "ExpandWidthButton";
        public const string PreviewPlaceholder = "PreviewPlaceholder";
        public const string PreviewImage = "PreviewImage";
        public const string PreviewOverlayImage = "PreviewOverlayImage";
        public const string PreviewNoteLabel = "PreviewNoteLabel";
        public const string FixedFrameOverlay = "FixedFrameOverlay";
        public const string DragInsertionLine = "DragInsertionLine";
        public const string RefreshButton = "RefreshButton";
        public const string ChangeRootButton = "ChangeRootButton";
        
        // Screenshot Effects
        public const string GlobalOverlayButton = "GlobalOverlayButton";
        public const string FixedFrameButton = "FixedFrameButton";

        // Cut List
        public const string CutButton = "CutButton";
        public const string CutSlider = "CutSlider";
        public const string CleanTrayButton = "CleanTrayButton";
        public const string CommandsFoldout = "CommandsFoldout";
        public const string GenerateAllThumbnailsButton = "GenerateAllThumbnailsButton";

        // Language
        public const string LanguageToggleButton = "LanguageToggleButton";

        // Bookmarks
        public const string BookmarksFoldout = "BookmarksFoldout";
        public const string BookmarksTreeView = "BookmarksTreeView";
        /// <summary>
        /// Last two exceptions: the short lowercase values "name" and "icon".
        /// </summary>
        public const string ItemNameLabel = "name";
        public const string ItemIcon = "icon";
    }
}
