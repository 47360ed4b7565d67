/*
 * Turns mosaic keyframes into a region for a given time, either as a Rect computed here or as an
 * FFmpeg expression string that performs the same interpolation per frame. Both paths sort
 * keyframes by Time, hold the first and last values outside the keyed range, and interpolate
 * linearly between neighbours. Rects use 0–1 fractions; the expression can instead use whole
 * pixels when given a size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using IxriTor.DOUGA.Core;

namespace IxriTor.DOUGA.Core
{
    public static class MosaicLogic
    {
        /// <summary>
        /// 指定した時間（秒）における、補間されたモザイク領域を取得
        /// </summary>
        public static Rect GetInterpolatedMosaicRect(EffectSettings settings, float time)
        {
            // A null settings object covers the whole frame.
            if (settings == null) return new Rect(0, 0, 1, 1);

            if (settings.MosaicKeyframes == null || settings.MosaicKeyframes.Count == 0)
            {
                // Without keyframes the static values are used; a width or height at or below
                // 0.001 means "to the far edge", so MosaicX 0.25 with width 0 gives 0.75.
                float w = settings.MosaicWidth > 0.001f ? settings.MosaicWidth : (1.0f - settings.MosaicX);
                float h = settings.MosaicHeight > 0.001f ? settings.MosaicHeight : (1.0f - settings.MosaicY);
                return new Rect(settings.MosaicX, settings.MosaicY, w, h);
            }

            if (settings.MosaicKeyframes.Count == 1)
            {
                var k = settings.MosaicKeyframes[0];
                return new Rect(k.X, k.Y, k.Width, k.Height);
            }

            // 時間でソートされているはずだが、念のため確認
            var keyframes = settings.MosaicKeyframes.OrderBy(k => k.Time).ToList();
            // OrderBy with ToList builds a new list, so settings.MosaicKeyframes keeps its own
            // order.
            if (time <= keyframes[0].Time)
            {
                var k = keyframes[0];
                return new Rect(k.X, k.Y, k.Width, k.Height);
            }
            if (time >= keyframes[keyframes.Count - 1].Time)
            {
                var k = keyframes[keyframes.Count - 1];
                return new Rect(k.X, k.Y, k.Width, k.Height);
            }

            for (int i = 0; i < keyframes.Count - 1; i++)
            {
                var k1 = keyframes[i];
                var k2 = keyframes[i + 1];

                if (time >= k1.Time && time <= k2.Time)
                {
                    // Example: keys at 2s (X 0.1) and 4s (X 0.5) at time 3s give t = 0.5 and X =
                    // 0.3.
                    float t = Mathf.InverseLerp(k1.Time, k2.Time, time);
                    float x = Mathf.Lerp(k1.X, k2.X, t);
                    float y = Mathf.Lerp(k1.Y, k2.Y, t);
                    float w = Mathf.Lerp(k1.Width, k2.Width, t);
                    float h = Mathf.Lerp(k1.Height, k2.Height, t);

                    return new Rect(x, y, w, h);
                }
            }

            // Reached only when time is NaN; every other value falls into an end case or into a
            // segment of the sorted list.
            return new Rect(0, 0, 1, 1);
        }

        /// <summary>
        /// 指定したプロパティを時系列で補間するFFmpeg式を生成
        /// scaleTo: 正の値の場合、ストリームの実幅/高さにスケール（環境依存を避けるため）
        /// </summary>
        public static string GenerateFFmpegExpression(List<MosaicKeyframe> keyframes, System.Func<MosaicKeyframe, float> selector, float totalDuration, int scaleTo = 0)
        {
            // An empty list yields the constant "0".
            if (keyframes == null || keyframes.Count == 0) return "0";
            
            // 時系列でソート
            var sorted = keyframes.OrderBy(k => k.Time).ToList();
            
            // f1 > f2 は単なる比較を行わず、区間同士が重複しないように設計
            var sb = new StringBuilder();
            
            // 0秒前から最初のキーまでは最初のキーの値を維持
            sb.Append(string.Format(CultureInfo.InvariantCulture, "({0} * lte(t, {1:F3}))", FormatVal(selector(sorted[0]), scaleTo), sorted[0].Time));
            
            // The terms are summed, and each is multiplied by lte/gt factors that are 1 inside one
            // time range and 0 elsewhere; the ranges up to the first key, each (k1, k2], and after
            // the last key do not overlap, so only one term is nonzero at any t.
            for (int i = 0; i < sorted.Count - 1; i++)
            {
                var k1 = sorted[i];
                var k2 = sorted[i + 1];
                float v1 = selector(k1);
                float v2 = selector(k2);
                
                // 線形補間式
                float duration = k2.Time - k1.Time;
                // Keys at the same time have no span between them; their term would divide by
                // zero and make the whole sum NaN.
                if (duration <= 0) continue;
                // Example for keys (1s, 0.2) and (3s, 0.6) without scaling: "0.2000 + (0.6000 -
                // 0.2000) * (t - 1.000) / 2.000". Times are printed with three decimals.
                string interp = string.Format(CultureInfo.InvariantCulture, "{0} + ({1} - {2}) * (t - {3:F3}) / {4:F3}", 
                    FormatVal(v1, scaleTo), 
                    FormatVal(v2, scaleTo), 
                    FormatVal(v1, scaleTo), 
                    k1.Time, 
                    duration);
                
                // 条件反転 (x > a) を避ける
                sb.Append(string.Format(CultureInfo.InvariantCulture, " + ({0}) * gt(t, {1:F3}) * lte(t, {2:F3})", interp, k1.Time, k2.Time));
            }
            
            // 最終キー以降は最終値を維持
            var lastK = sorted[sorted.Count - 1];
            // With a single key, this tail and the head term together give that key's value at
            // every t, because lte(t, T) + gt(t, T) is always 1.
            sb.Append(string.Format(CultureInfo.InvariantCulture, " + ({0} * gt(t, {1:F3}))", FormatVal(selector(lastK), scaleTo), lastK.Time));
            
            return sb.ToString();
        }

        /// <summary>
        /// With scaleTo 1920, a value of 0.25 becomes "480"; otherwise the value is printed with
        /// four decimals and a "." separator, whatever the system locale.
        /// </summary>
        private static string FormatVal(float val, int scaleTo)
        {
            if (scaleTo > 0) // ピクセル単位の整数に変換
            {
                return Mathf.RoundToInt(val * scaleTo).ToString();
            }
            return val.ToString("F4", CultureInfo.InvariantCulture);
        }
    }
}
