// Stand-in for Spectrogram (not served here): only the members the app uses.
using System.Collections.Generic;
using NAudio.Wave;

namespace Spectrogram
{
    /// <summary>
    /// Reads audio files (through NAudio) as mono samples from -1 to 1 at the file's own sample
    /// rate; several channels are averaged.
    /// </summary>
    public static class Tools
    {
        public static float[] ReadWav(string path)
        {
            using (WaveFileReader reader = new WaveFileReader(path))
            {
                return ReadMono(reader);
            }
        }

        /// <summary>
        /// Decodes through Windows' ACM MP3 decoder.
        /// </summary>
        public static float[] ReadMp3(string path)
        {
            using (Mp3FileReader reader = new Mp3FileReader(path))
            {
                return ReadMono(reader);
            }
        }

        private static float[] ReadMono(WaveStream stream)
        {
            ISampleProvider provider = stream.ToSampleProvider();
            int channels = provider.WaveFormat.Channels;
            float[] buffer = new float[provider.WaveFormat.SampleRate * channels];
            List<float> mono = new List<float>();
            int read;
            while ((read = provider.Read(buffer)) > 0)
            {
                for (int i = 0; i + channels <= read; i += channels)
                {
                    float sum = 0;
                    for (int c = 0; c < channels; c++)
                        sum += buffer[i + c];
                    mono.Add(sum / channels);
                }
            }
            return mono.ToArray();
        }
    }
}
