/*
 * Stand-in for the OpenAL binding that OpenALSoundOutputHandler calls (no registry serves it in
 * this form): exactly the members it uses, as P/Invoke into the machine's OpenAL library
 * (Debian's libopenal1, libopenal.so.1), with OpenAL's own constant values.
 */
using System;
using System.Runtime.InteropServices;

namespace OpenAL
{
    public static class AL10
    {
        private const string LIB = "libopenal.so.1";

        public const int AL_NO_ERROR = 0;
        public const int AL_TRUE = 1;
        public const int AL_SOURCE_RELATIVE = 0x202;
        public const int AL_PITCH = 0x1003;
        public const int AL_POSITION = 0x1004;
        public const int AL_DIRECTION = 0x1005;
        public const int AL_VELOCITY = 0x1006;
        public const int AL_GAIN = 0x100A;
        public const int AL_SOURCE_STATE = 0x1010;
        public const int AL_PLAYING = 0x1012;
        public const int AL_BUFFERS_PROCESSED = 0x1016;
        public const int AL_ROLLOFF_FACTOR = 0x1021;
        public const int AL_FORMAT_STEREO16 = 0x1103;

        [DllImport(LIB)] public static extern int alGetError();
        [DllImport(LIB)] public static extern void alGenBuffers(int n, uint[] buffers);
        [DllImport(LIB)] public static extern void alDeleteBuffers(int n, uint[] buffers);
        [DllImport(LIB)] public static extern void alGenSources(int n, out uint source);
        [DllImport(LIB)] public static extern void alDeleteSources(int n, ref uint source);
        [DllImport(LIB)] public static extern void alSourcef(uint source, int param, float value);
        [DllImport(LIB)] public static extern void alSource3f(uint source, int param, float v1, float v2, float v3);
        [DllImport(LIB)] public static extern void alSourcei(uint source, int param, int value);
        [DllImport(LIB)] public static extern void alGetSourcei(uint source, int param, out int value);
        [DllImport(LIB)] public static extern void alBufferData(uint buffer, int format, byte[] data, int size, int freq);
        [DllImport(LIB)] public static extern void alSourceQueueBuffers(uint source, int n, uint[] buffers);
        [DllImport(LIB)] public static extern void alSourceUnqueueBuffers(uint source, int n, uint[] buffers);
        [DllImport(LIB)] public static extern void alSourcePlay(uint source);
        [DllImport(LIB)] public static extern void alSourceStop(uint source);
    }

    public static class ALC10
    {
        private const string LIB = "libopenal.so.1";

        public const int ALC_FREQUENCY = 0x1007;
        public const int ALC_REFRESH = 0x1008;
        public const int ALC_SYNC = 0x1009;

        [DllImport(LIB)] public static extern IntPtr alcOpenDevice(string deviceName);
        [DllImport(LIB)] public static extern IntPtr alcCreateContext(IntPtr device, int[] attributes);
        [DllImport(LIB)] public static extern bool alcMakeContextCurrent(IntPtr context);
        [DllImport(LIB)] public static extern IntPtr alcGetCurrentContext();
    }
}
