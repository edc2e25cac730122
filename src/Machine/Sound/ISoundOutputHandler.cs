/*
 * Contract for the sound output stage: Init gives it an ISoundSystem with sample rate, scanline
 * count and TV timing, PlaySoundFrame emits one frame, and StoreMode says whether output is
 * buffered.
 */
using Unity.IL2CPP.CompilerServices;

namespace Phoenix.Machine.Sound
{
    using Phoenix.Machine.Sound.Interface;
    using System;

    public interface ISoundOutputHandler
    {
        bool Enabled { set; }
        ISoundSystem SoundSystem { get; }

        void Init(ISoundSystem system, int SampleRate, int numScanlines, bool ntsc_timing);
  
        void PlaySoundFrame(bool correction);

        StoreMode StoreMode { get; }
    }

    public enum StoreMode
    {
        None, Buffer
    }
}
