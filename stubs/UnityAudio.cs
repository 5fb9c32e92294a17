// Stand-in for Unity's audio (AudioClip, AudioSource, AudioMixerGroup) and for loading a clip
// through UnityWebRequest. Nothing is heard: a playing source only moves its time on each frame.
// A request reads a local file at once and decodes it for its length: WAV from its header, OGG
// through NVorbis, MP3 through NLayer.
using System;
using System.IO;
using System.Text;
using NLayer;
using NVorbis;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, OGGVORBIS, WAV, MPEG }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public AudioDataLoadState loadState { get; internal set; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true;
        public bool loop;
        public float spatialBlend;
        public float volume = 1f;
        public bool mute;
        public float time;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        /// <summary>
        /// Called by the frame loop: moves the time on and stops at the clip's end unless it loops.
        /// </summary>
        internal void Advance(float deltaTime)
        {
            if (!isPlaying) return;
            time += deltaTime;
            if (time < clip.length) return;
            if (loop) time %= clip.length;
            else Stop();
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public sealed class UnityWebRequestAsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string uri;
        private readonly AudioType audioType;
        internal AudioClip clip;

        internal UnityWebRequest(string uri, AudioType audioType)
        {
            this.uri = uri;
            this.audioType = audioType;
        }

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Reads and decodes the file before it returns, so the operation is already done.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            byte[] data;
            try
            {
                // Only the uri's local path is read from disk, so a web address is never
                // downloaded here, unlike Unity, which fetches it over the network.
                data = File.ReadAllBytes(new Uri(uri).LocalPath);
            }
            catch (IOException e)
            {
                return Done(Result.ConnectionError, e.Message);
            }
            try
            {
                float seconds = Seconds(data);
                if (!(seconds > 0f)) return Done(Result.DataProcessingError, "No audio data");
                // The clip carries only its length and load state; Unity's clip also holds the
                // decoded sample data.
                clip = new AudioClip { length = seconds, loadState = AudioDataLoadState.Loaded };
                return Done(Result.Success, null);
            }
            catch (Exception e)
            {
                return Done(Result.DataProcessingError, "Cannot decode audio: " + e.Message);
            }
        }

        private UnityWebRequestAsyncOperation Done(Result outcome, string message)
        {
            result = outcome;
            error = message;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        private float Seconds(byte[] data)
        {
            switch (audioType)
            {
                case AudioType.WAV:
                    return WavSeconds(data);
                case AudioType.OGGVORBIS:
                    using (var vorbis = new VorbisReader(new MemoryStream(data), true))
                        return (float)vorbis.TotalTime.TotalSeconds;
                case AudioType.MPEG:
                    using (var mpeg = new MpegFile(new MemoryStream(data)))
                        return (float)mpeg.Duration.TotalSeconds;
                default:
                    throw new InvalidDataException("Unsupported audio type " + audioType);
            }
        }

        /// <summary>
        /// The data chunk's size over the byte rate in the fmt chunk.
        /// </summary>
        private static float WavSeconds(byte[] data)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF WAVE file");
            int byteRate = 0;
            for (int pos = 12; pos + 8 <= data.Length;)
            {
                string id = Encoding.ASCII.GetString(data, pos, 4);
                int size = BitConverter.ToInt32(data, pos + 4);
                if (size < 0) break;
                if (id == "fmt ") byteRate = BitConverter.ToInt32(data, pos + 16);
                else if (id == "data" && byteRate > 0) return (float)size / byteRate;
                pos += 8 + size + (size & 1);
            }
            throw new InvalidDataException("no fmt and data chunks");
        }

        /// <summary>
        /// An empty body in this stub; Unity's Dispose frees the request's native resources and its
        /// download handler.
        /// </summary>
        public void Dispose() { }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
