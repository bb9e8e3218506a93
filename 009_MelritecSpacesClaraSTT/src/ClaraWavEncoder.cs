using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Melritec.Spaces.Clara.STT
{
    /// <summary>
    /// Utility class for encoding audio samples to WAV format.
    /// </summary>
    internal static class ClaraWavEncoder
    {
        /// <summary>
        /// Encodes float audio samples to WAV format with 16-bit PCM encoding.
        /// </summary>
        /// <param name="samples">Audio samples in float format (-1.0 to 1.0)</param>
        /// <param name="sampleRate">Sample rate in Hz (e.g., 16000)</param>
        /// <returns>Byte array containing the WAV file</returns>
        public static byte[] Encode(float[] samples, int sampleRate)
        {
            // Null input gives a valid 44-byte WAV with no audio data.
            if (samples == null)
            {
                samples = Array.Empty<float>();
            }

            // WAV file format:
            // - RIFF header (4 bytes): "RIFF"
            // - File size (4 bytes): bytes following this field
            // - WAVE header (4 bytes): "WAVE"
            // - fmt chunk (4 bytes): "fmt "
            // - fmt chunk size (4 bytes): 16 for PCM format
            // - Audio format (2 bytes): 1 for PCM
            // - Channels (2 bytes): 1 for mono
            // - Sample rate (4 bytes): e.g., 16000 Hz
            // - Byte rate (4 bytes): sample_rate * channels * bits_per_sample/8
            // - Block align (2 bytes): channels * bits_per_sample/8
            // - Bits per sample (2 bytes): 16
            // - Data chunk (4 bytes): "data"
            // - Data size (4 bytes): number of audio data bytes

            int dataSize = samples.Length * 2; // 16-bit = 2 bytes per sample
            // The RIFF size excludes the 8-byte "RIFF" and size fields. Example: 16000 samples
            // give a dataSize of 32000 and a fileSize of 32036.
            int fileSize = 36 + dataSize; // 36 bytes of header metadata + audio data

            byte[] wavBytes = new byte[44 + dataSize]; // 44 bytes header + audio data

            // RIFF header
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("RIFF"), 0, wavBytes, 0, 4);
            // BitConverter uses the platform byte order. WAV requires little-endian, which holds
            // on the usual Unity targets.
            Buffer.BlockCopy(BitConverter.GetBytes(fileSize), 0, wavBytes, 4, 4);

            // WAVE header
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("WAVE"), 0, wavBytes, 8, 4);

            // fmt chunk
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("fmt "), 0, wavBytes, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(16), 0, wavBytes, 16, 4); // PCM format
            Buffer.BlockCopy(BitConverter.GetBytes((short)1), 0, wavBytes, 20, 2); // Audio format = 1 (PCM)
            Buffer.BlockCopy(BitConverter.GetBytes((short)1), 0, wavBytes, 22, 2); // Channels = 1 (mono)
            Buffer.BlockCopy(BitConverter.GetBytes(sampleRate), 0, wavBytes, 24, 4); // Sample rate
            // Example: 16000 Hz mono 16-bit gives 32000 bytes per second.
            Buffer.BlockCopy(BitConverter.GetBytes(sampleRate * 1 * 16 / 8), 0, wavBytes, 28, 4); // Byte rate
            Buffer.BlockCopy(BitConverter.GetBytes((short)(1 * 16 / 8)), 0, wavBytes, 32, 2); // Block align
            Buffer.BlockCopy(BitConverter.GetBytes((short)16), 0, wavBytes, 34, 2); // Bits per sample

            // data chunk
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("data"), 0, wavBytes, 36, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(dataSize), 0, wavBytes, 40, 4);

            // Audio data (16-bit PCM, little-endian)
            int offset = 44;
            for (int i = 0; i < samples.Length; i++)
            {
                // Samples are clamped first so that 1.0 maps to 32767 and -1.0 to -32767. The cast
                // truncates toward zero.
                short value = (short)(Mathf.Clamp(samples[i], -1, 1) * short.MaxValue);
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, wavBytes, offset, 2);
                offset += 2;
            }

            return wavBytes;
        }
    }
}
