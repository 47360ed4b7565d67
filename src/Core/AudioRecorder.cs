/*
 * Captures the audio that passes through this component's filter callback into one growing float
 * buffer, then writes it out as a 16-bit PCM WAV file. StartRecording clears the buffer and turns
 * capture on, and StopRecording turns it off. SaveToWav copies the buffer under the same lock the
 * audio thread uses, so saving can run while capture goes on. The channel count comes from the
 * latest callback and the sample rate from the output settings at start.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using System;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// Unity標準の音声出力をフックして録音し、WAVファイルとして保存するユーティリティ
    /// </summary>
    public class AudioRecorder : MonoBehaviour
    {
        /// <summary>
        /// Interleaved samples in the order the audio thread delivers them. The buffer is shared
        /// with that thread, so it is only touched under _lockObject.
        /// </summary>
        private List<float> _capturedAudio = new List<float>();
        private bool _isRecording = false;
        private int _sampleRate = 44100;
        private int _channels = 2;

        private readonly object _lockObject = new object();

        public bool IsRecording => _isRecording;

        public void StartRecording()
        {
            // 実際のサンプルレートを使用（Androidでは48000Hzが多い）
            _sampleRate = AudioSettings.outputSampleRate;
            
            lock (_lockObject)
            {
                _capturedAudio.Clear();
                _isRecording = true;
            }
        }

        public void StopRecording()
        {
            lock (_lockObject)
            {
                _isRecording = false;
            }
        }

        public void Clear()
        {
            lock (_lockObject)
            {
                _capturedAudio.Clear();
            }
        }

        // Unityのオーディオスレッドで呼ばれる
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (!_isRecording) return;
            
            // チャンネル数を更新（必要に応じて）
            _channels = channels;

            lock (_lockObject)
            {
                _capturedAudio.AddRange(data);
            }
        }

        /// <summary>
        /// 録音したデータをWAVファイルとして保存します
        /// </summary>
        public bool SaveToWav(string filePath)
        {
            float[] data;
            lock (_lockObject)
            {
                data = _capturedAudio.ToArray();
            }

            // When nothing was recorded, the method returns false without creating a file.
            if (data.Length == 0) return false;

            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Create))
                using (var writer = new BinaryWriter(fileStream))
                {
                    // WAVヘッダー書き込み
                    int headerSize = 44;
                    // Two bytes per sample per channel, so 48000 Hz stereo gives 48000*2*2 =
                    // 192000 bytes per second.
                    int byteRate = _sampleRate * _channels * 2;
                    // The RIFF size counts everything after its own 8-byte header, which is 36
                    // header bytes plus the data. For example, 1000 samples give 2000 + 36 = 2036.
                    int totalSize = data.Length * 2 + headerSize - 8;
                    int subChunk2Size = data.Length * 2;

                    writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                    writer.Write(totalSize);
                    writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
                    writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
                    writer.Write(16); // PCM
                    writer.Write((short)1); // AudioFormat (1 = PCM)
                    writer.Write((short)_channels);
                    writer.Write(_sampleRate);
                    writer.Write(byteRate);
                    writer.Write((short)(_channels * 2)); // BlockAlign
                    writer.Write((short)16); // BitsPerSample
                    writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                    writer.Write(subChunk2Size);

                    // PCMデータ書き込み (float -> short)
                    foreach (float sample in data)
                    {
                        float s = sample;
                        // Clamping to [-1, 1] before scaling makes loud samples saturate at ±32767
                        // instead of wrapping when cast to short.
                        if (s > 1.0f) s = 1.0f;
                        if (s < -1.0f) s = -1.0f;
                        writer.Write((short)(s * 32767f));
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"[AudioRecorder] Failed to save WAV: {e.Message}");
                return false;
            }
        }
    }
}
