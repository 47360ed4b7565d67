/*
 * Holds one timeline entry: a main media item with optional overlay and audio media, plus the
 * options used to combine them.
 */
using System;
using UnityEngine;
using IxriTor.DOUGA.Core;
using IxriTor.DOUGA.Data;

namespace IxriTor.DOUGA.Core
{
    [Serializable]
    public class TimelineItem
    {
        public MediaData MainMedia;
        public MediaData OverlayMedia;
        public MediaData AudioMedia;
        
        // 音声オプション
        public bool AudioLoop = false;
        public float AudioStart = 0f; // 0.0 - 1.0
        /// <summary>
        /// Unlike its neighbours, this field has no initializer, so a new item starts at 0.
        /// </summary>
        public float AudioEnd;   // 0.0 - 1.0

        // オーバーレイオプション
        public float OverlayOpacity = 1.0f; // 0.0 - 1.0
        public float ImageDuration = 5.0f; // 静止画の表示時間（秒）
        public Vector2 OverlayPosition = Vector2.zero; // 正規化座標 (-1.0 ~ 1.0)
        public float OverlayScale = 1.0f; // 0.1 - 1.0 (ベースの短辺に対する比率)
        
        // 音声エフェクト
        public float AudioVolume = 1.0f; // 0.0 - 1.0
        public float AudioPitch = 1.0f;  // 0.5 - 2.0

        public TimelineItem(MediaData main)
        {
            MainMedia = main;
        }

        /// <summary>
        /// Only the overlay is checked; AudioMedia can be set or null on its own.
        /// </summary>
        public bool HasOverlay => OverlayMedia != null;
    }
}
