using System;
using System.Collections.Generic;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// Effect slider values of one file. Every effect is off at 0 except Saturation, which is
    /// neutral at 1. Mosaic X, Y, Width and Height are fractions of the frame.
    /// </summary>
    [Serializable]
    public class EffectSettings
    {
        public float HueShift;
        public float NoiseAmount;
        public float MosaicScale;
        public float MosaicX, MosaicY, MosaicWidth, MosaicHeight;
        public float Saturation = 1f;
        public float Vignette;
        public float Blur;
        public float MirrorH, MirrorV;
        public List<MosaicKeyframe> MosaicKeyframes = new List<MosaicKeyframe>();
    }
}
