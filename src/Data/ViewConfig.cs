/*
 * An asset holding the UI's editable settings: icon textures and sizes, a font override, button
 * labels and tooltip texts, list view and ad options, and the ffmpeg and ffprobe executable paths.
 * The values are plain serialized fields with defaults, and nothing here reads or validates them.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;
using UnityEngine.TextCore.Text;
using System.Collections.Generic;
using System;
using UnityEngine.Networking;

namespace IxriTor.DOUGA.Data
{
    /// <summary>
    /// CreateAssetMenu adds an entry to the editor's Create menu that makes a new asset with the
    /// default name ViewConfig.
    /// </summary>
    [CreateAssetMenu(fileName = "ViewConfig", menuName = "DOUGA/ViewConfig")]
    public class ViewConfig : ScriptableObject
    {
        [Header("Video Controls")]
        public Texture2D PlayIcon, PauseIcon, RewindIcon, RepeatIcon, TextOverlayIcon, MuteIcon, TimelineIcon;
        public Texture2D QuitIcon, NewFolderIcon, OpenFolderIcon, RangeIcon, CutIcon, CleanTrayIcon;
        public Texture2D BookmarkOnIcon, BookmarkOffIcon;
        public Texture2D ExpandIcon;
        public Texture2D ExpandWidthIcon;
        public Texture2D WindowModeIcon;
        public Texture2D FullScreenIcon;
        public Texture2D ChangeRootIcon;
        public Texture2D ViewModeIcon;
        public Texture2D SwitchLayoutIcon;
        public Texture2D RefreshIcon;
        public Texture2D ScreenshotIcon, GlobalOverlayIcon;
        public Texture2D FixedFrameIcon;

        public float IconSize = 30f;
        /// <summary>
        /// An alpha of zero by default makes the icon background fully transparent.
        /// </summary>
        public Color IconBackgroundColor = new Color(0f, 0f, 0f, 0f);
        
        [Header("Global Font Override (SDF)")]
        public FontAsset GlobalFontAsset;

        [Header("UI Text Localizations")]
        public string PlayText = "▶";
        public string PauseText = "⏸";
        public string RewindText = "⏪";
        public string TimelineText = "Seq";
        /// <summary>
        /// The Active and Muted variants hold the label text for a button's on state.
        /// </summary>
        public string TimelineActiveText = "Seq(On)";
        public string RepeatText = "Loop";
        public string RepeatActiveText = "Loop(On)";
        public string TextOverlayText = "Txt";
        public string TextOverlayActiveText = "Txt(On)";
        public string MuteText = "Mute";
        public string MutedText = "Muted";
        public string WindowModeText = "Win";
        public string FullScreenModeText = "Full";
        public string OpenFolderText = "Open";
        public string RefreshText = "Ref";

        [Header("UI Button Descriptions (Tooltip)")]
        public string PlayDescription = "動画の再生 / 一時停止";
        public string ScreenshotDescription = "スクリーンショットを保存 (エフェクト反映)";
        public string TimelineDescription = "シーケンス再生モードの切り替え";
        public string RewindDescription = "先頭に戻る";
        public string RepeatDescription = "ループ / プレイリストリピートの切り替え";
        public string TextOverlayDescription = "メモオーバーレイ表示の切り替え";
        public string MuteDescription = "音声ミュート / 解除";
        public string ExportDescription = "エフェクト付き動画のエクスポート";
        public string ConcatDescription = "ワークトレイの動画を連結";
        public string OpenFolderDescription = "現在のフォルダをエクスローラーで開く";
        public string NewFolderDescription = "新しいフォルダを作成";
        public string QuitDescription = "アプリケーションを終了";
        public string ExpandDescription = "プレビューの全幅表示切り替え";
        public string WindowModeDescription = "フルスクリーン / ウィンドウモード切り替え";
        public string ChangeRootDescription = "ルートフォルダの変更";
        public string RefreshDescription = "ファイルリストの更新";
        public string GlobalOverlayDescription = "全画面へのランダムオーバーレイ表示";
        public string FixedFrameDescription = "固定枠（出力範囲）の切り替え";
        public string RangeDescription = "再生範囲の指定";

        [Header("Tray Reorder Icons")]
        public Texture2D MoveLeftIcon;
        public Texture2D MoveRightIcon;
        
        [Header("List View Settings")]
        public bool ShowListIconBorder = true;
        public float MoveIconSize = 20f;
        public Color MoveIconBackgroundColor = new Color(0.2f, 0.2f, 0.2f);

        [Header("Ad Settings")]
        public bool ShowAd = true;
        public string AdLinkUrl = "https://example.com";
        /// <summary>
        /// Range limits edits in the Inspector to 0.1–0.9, but values set from code are not
        /// clamped.
        /// </summary>
        [Range(0.1f, 0.9f)]
        public float AdSplitRatio = 0.2f;
        public Texture2D AdImage;
        
        [Header("Lite Mode Ads")]
        public System.Collections.Generic.List<AdData> AdList;
        

        /// <summary>
        /// Serializable lets Unity show and save each AdData entry inside the AdList field.
        /// </summary>
        [Serializable]
        public class AdData
        {
            public Texture2D Image;
            public string Url;
        }

        [Header("Cut Feature")]
        public string CutDescription = "現在の位置で動画を2つに分割して出力";

        [Header("FFmpeg Settings")]
        public string FFmpegExecutablePath = "ffmpeg.exe";
        public string FFprobeExecutablePath = "ffprobe.exe";

    }
}
