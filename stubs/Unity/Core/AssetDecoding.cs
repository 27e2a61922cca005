// What the stand-in reads from an asset's bytes (Resources files, downloads): an image's size from its PNG or
// JPEG header (textures keep no pixels), a WAV file's samples, an MP3 file's length from its frame headers (its
// samples stay silent: there is no decoder here).
using System;
using System.Text;

namespace UnityEngine
{
    internal static class AssetDecoding
    {
        internal static Texture2D Texture(byte[] data)
        {
            if (data == null) return null;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
                return new Texture2D(BigEndian(data, 16), BigEndian(data, 20));
            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < data.Length)
                {
                    if (data[i] != 0xFF) { i++; continue; }
                    byte marker = data[i + 1];
                    int length = (data[i + 2] << 8) | data[i + 3];
                    bool frame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (frame)
                        return new Texture2D((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                    i += 2 + length;
                }
            }
            return null;
        }

        static int BigEndian(byte[] data, int offset) => (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];

        // A clip from WAV or MP3 bytes; null when the bytes are neither.
        internal static AudioClip Audio(string name, byte[] data)
        {
            if (data == null) return null;
            if (data.Length >= 12 && Encoding.ASCII.GetString(data, 0, 4) == "RIFF" && Encoding.ASCII.GetString(data, 8, 4) == "WAVE")
                return Wav(name, data);
            return Mp3(name, data);
        }

        // 8/16-bit PCM.
        static AudioClip Wav(string name, byte[] data)
        {
            int channels = 1, frequency = 44100, bits = 16, i = 12;
            while (i + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, i, 4);
                int size = BitConverter.ToInt32(data, i + 4);
                int body = i + 8;
                if (id == "fmt " && body + 16 <= data.Length)
                {
                    channels = Math.Max(1, (int)BitConverter.ToInt16(data, body + 2));
                    frequency = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToInt16(data, body + 14);
                }
                else if (id == "data")
                {
                    int bytesPerSample = Math.Max(1, bits / 8);
                    int count = Math.Max(0, Math.Min(size, data.Length - body)) / bytesPerSample;
                    var samples = new float[count - count % channels];
                    for (int s = 0; s < samples.Length; s++)
                    {
                        int at = body + s * bytesPerSample;
                        samples[s] = bytesPerSample == 1 ? (data[at] - 128) / 128f : BitConverter.ToInt16(data, at) / 32768f;
                    }
                    AudioClip clip = AudioClip.Create(name, samples.Length / channels, channels, frequency, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                if (size < 0) break;
                i = body + size + (size & 1);
            }
            return AudioClip.Create(name, 0, channels, frequency, false);
        }

        static readonly int[] s_Mpeg1Layer3Bitrates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
        static readonly int[] s_Mpeg2Layer3Bitrates = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 };
        static readonly int[] s_Mpeg1Rates = { 44100, 48000, 32000, 0 };

        // Counts the MPEG audio layer III frames (after any ID3v2 tag) for the clip's length.
        static AudioClip Mp3(string name, byte[] data)
        {
            int i = 0;
            if (data.Length >= 10 && data[0] == (byte)'I' && data[1] == (byte)'D' && data[2] == (byte)'3')
                i = 10 + ((data[6] & 0x7F) << 21 | (data[7] & 0x7F) << 14 | (data[8] & 0x7F) << 7 | (data[9] & 0x7F));
            int frames = 0, frequency = 0, channels = 1, samplesPerFrame = 1152;
            while (i + 4 <= data.Length)
            {
                if (data[i] != 0xFF || (data[i + 1] & 0xE0) != 0xE0) { if (frames > 0) break; i++; continue; }
                int version = (data[i + 1] >> 3) & 3;          // 3: MPEG1, 2: MPEG2, 0: MPEG2.5
                int layer = (data[i + 1] >> 1) & 3;            // 1: layer III
                int bitrateIndex = data[i + 2] >> 4;
                int rateIndex = (data[i + 2] >> 2) & 3;
                int padding = (data[i + 2] >> 1) & 1;
                if (version == 1 || layer != 1 || rateIndex == 3 || bitrateIndex == 0 || bitrateIndex == 15) { if (frames > 0) break; i++; continue; }
                int rate = s_Mpeg1Rates[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
                int bitrate = (version == 3 ? s_Mpeg1Layer3Bitrates : s_Mpeg2Layer3Bitrates)[bitrateIndex] * 1000;
                samplesPerFrame = version == 3 ? 1152 : 576;
                int length = samplesPerFrame / 8 * bitrate / rate + padding;
                if (length <= 0) break;
                frequency = rate;
                channels = (data[i + 3] >> 6) == 3 ? 1 : 2;
                frames++;
                i += length;
            }
            if (frames == 0) return null;
            return AudioClip.Create(name, frames * samplesPerFrame, channels, frequency, false);
        }
    }
}
