// Stand-in for the outside text-to-speech service behind POST /narration/v1: no voice is made, only an MP3 of silence
// as long as the text's words take to say (150 a minute), MPEG-1 layer III frames of 48 kHz mono at 32 kbit/s whose
// side information and main data are all zero.
using System;

namespace QuanoRen.Server
{
    static class Narration
    {
        const double SecondsPerWord = 0.4;
        const int FrameBytes = 144 * 32000 / 48000;   // 1152 samples a frame
        const double FrameSeconds = 1152 / 48000.0;

        public static byte[] SilentMp3(string text)
        {
            int words = (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
            var mp3 = new byte[(int)Math.Ceiling(words * SecondsPerWord / FrameSeconds) * FrameBytes];
            for (int i = 0; i < mp3.Length; i += FrameBytes)
            {
                // Frame sync, MPEG-1, layer III, no CRC; bitrate index 1 (32 kbit/s), rate index 1 (48 kHz), no padding; mono.
                (mp3[i], mp3[i + 1], mp3[i + 2], mp3[i + 3]) = (0xFF, 0xFB, 0x14, 0xC0);
            }
            return mp3;
        }
    }
}
