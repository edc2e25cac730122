/*
 * Streams emulated audio through OpenAL. Init sets up the sound system, opens the device and
 * context once, recreates a source with four buffers, primes them and starts playback.
 * PlaySoundFrame generates one frame per call, collects two frames in doubleBuffer and hands them
 * to PlaySound, which refills whichever queued buffers OpenAL has finished with. When StoreMode is
 * Buffer, submitted audio is also copied into soundBuffer under a lock.
 */
using System;
using System.Collections.Generic;

using Phoenix.Output;
using Phoenix.Machine.Sound.Interface;
using Phoenix.Machine.CPU.M68000;

namespace Phoenix.Machine.Sound
{
    public class OpenALSoundOutputHandler : ISoundOutputHandler
    {
        /// <summary>
        /// Four buffers circulate: all are queued at start, and PlaySound refills and requeues them
        /// as OpenAL finishes playing them.
        /// </summary>
        private const int NUM_BUFFERS = 4;

        private uint[] buffers;
        private uint source;
        /// <summary>
        /// Sample rate and timing of the last Init. A repeat call with both unchanged skips OpenAL
        /// setup, and PlaySound uploads data at this rate.
        /// </summary>
        private int oldSampleRate;
        private bool oldNTSC;
        private bool isInited;

        private IntPtr alcDevice;
        private IntPtr alcContext;

        /// <summary>
        /// Starts false and is only changed through the Enabled setter. PlaySoundFrame does nothing
        /// until a caller enables it, and a failed Init disables it.
        /// </summary>
        private bool enabled;

        public bool Enabled
        {
            set { enabled = value; }
        }
        private ISoundSystem _soundSystem;

        /// <summary>
        /// Holds two consecutive frames; PlaySoundFrame fills the first half, then the second, then
        /// submits both together.
        /// </summary>
        private byte[] doubleBuffer;
        private int currentBufferIndex = 0;
        private int bufferSize;

        public ISoundSystem SoundSystem { get { return _soundSystem; } private set { _soundSystem = value; } }

        /// <summary>
        /// Buffer names OpenAL has finished with, waiting to be refilled in the order they were
        /// unqueued.
        /// </summary>
        private List<uint> processedBuffers;

        #region BLIP Streams

        /// <summary> Buffer to store sound data. </summary>
        private byte[] soundBuffer;

        /// <summary> Length of the buffer in bytes. </summary>
        private int bufferLength;

        /// <summary> Maximum size of sound buffer in bytes. </summary>
        public const int MAX_SOUND_BUFFER_LENGTH = 131072;

        // Sound Stream Mode
        private StoreMode _storeMode;

        /// <summary> Object representing the sync lock inside the sound thread </summary>
        private object lockSoundBufferObj = new object();

        public void Init(ISoundSystem system, int SampleRate, int numScanlines, bool ntsc_timing)
        {
            this.SoundSystem = system;
            // The sound system is set up with the new rate and timing on every call, even when the
            // early return below skips OpenAL setup and buffer sizing.
            system.setup(SampleRate, numScanlines, ntsc_timing);
            try
            {
                // Skip one the init procesure
                if ((isInited == true) && (SampleRate == oldSampleRate) && (ntsc_timing == oldNTSC))
                    return;
                //Open the default device.
                if (alcDevice == IntPtr.Zero)
                {
                    // The device and context are opened only once; later calls just delete and
                    // recreate the source and buffers.
                    alcDevice = OpenAL.ALC10.alcOpenDevice(null);

                    int[] attribute = new[] {OpenAL.ALC10.ALC_FREQUENCY, 0,
                                            OpenAL.ALC10.ALC_REFRESH, 0,
                                            OpenAL.ALC10.ALC_SYNC, 1,
                                            0xA004};
                    // The frequency and refresh slots are filled from the arguments; the refresh
                    // is the frame rate, 60 or 50.
                    attribute[1] = SampleRate;
                    attribute[3] = ntsc_timing ? 60 : 50;

                    alcContext = OpenAL.ALC10.alcCreateContext(alcDevice, attribute);
                    OpenAL.ALC10.alcMakeContextCurrent(alcContext);

                    buffers = new uint[NUM_BUFFERS];
                }
                else
                {
                    if ((buffers != null) && (source != 0))
                    {
                        //Stop the source and delete the buffers and source.
                        OpenAL.AL10.alSourceStop(source);
                        OpenAL.AL10.alDeleteSources(1, ref source);
                        OpenAL.AL10.alDeleteBuffers(NUM_BUFFERS, buffers);
                    }
                }

                OpenAL.AL10.alGenBuffers(NUM_BUFFERS, buffers);
                // check throws on any OpenAL error, which the catch below turns into a disabled
                // handler.
                check();
                OpenAL.AL10.alGenSources(1, out source);
                check();

                OpenAL.AL10.alSourcef(source, OpenAL.AL10.AL_PITCH, 1.0f);
                OpenAL.AL10.alSourcef(source, OpenAL.AL10.AL_GAIN, 1.0f);
                OpenAL.AL10.alSource3f(source, OpenAL.AL10.AL_POSITION, 0f, 0f, 0f);
                OpenAL.AL10.alSource3f(source, OpenAL.AL10.AL_VELOCITY, 0f, 0f, 0f);
                OpenAL.AL10.alSource3f(source, OpenAL.AL10.AL_DIRECTION, 0f, 0f, 0.0f);
                OpenAL.AL10.alSourcef(source, OpenAL.AL10.AL_ROLLOFF_FACTOR, 0.0f);
                OpenAL.AL10.alSourcei(source, OpenAL.AL10.AL_SOURCE_RELATIVE, OpenAL.AL10.AL_TRUE);

                // Do this for each buffer

                for (int i = 0; i < buffers.Length; i++)
                {
                    // Each buffer is primed with the sound system's current buffer so the source
                    // has queued data before play starts.
                    OpenAL.AL10.alBufferData(buffers[i], OpenAL.AL10.AL_FORMAT_STEREO16, this.SoundSystem.getBuffer(), this.SoundSystem.getBufferSize(), SampleRate);
                }

                // Queue the buffers on the source
                OpenAL.AL10.alSourceQueueBuffers(source, NUM_BUFFERS, buffers);

                OpenAL.AL10.alSourcePlay(source);

            }
            catch (Exception)
            {
                // do an emulation with a null ouput
                Enabled = false;
            }

            // prepare for copy / play
            isInited = true;
            // These are set even if setup failed, so a later Init with the same rate and timing
            // returns early without retrying.
            oldNTSC = ntsc_timing;
            oldSampleRate = SampleRate;

            processedBuffers = new List<uint>();

            // Done the init processing, now let's calculate the buffer size
            bufferSize = this.SoundSystem.getBufferSize();

            // Sized for two frames of bufferSize bytes, e.g. 3200 bytes per frame gives 6400.
            doubleBuffer = new byte[bufferSize * 2];
        }


        public void PlaySoundFrame(bool correction)
        {
            if (enabled == true)
            {


                // Generates one frame of samples, which is then copied into the half of
                // doubleBuffer selected by currentBufferIndex.
                this.SoundSystem.update(this.SoundSystem.getIntSamplesPerFrame(), correction);
                try
                {
                    Buffer.BlockCopy(this.SoundSystem.getBuffer(), 0, doubleBuffer, currentBufferIndex, bufferSize);

                    // The first frame only advances the index; the second resets it to 0 and
                    // submits both frames, so audio reaches OpenAL on every other call.
                    if (currentBufferIndex == 0)
                    {
                        currentBufferIndex = currentBufferIndex + bufferSize;
                    }
                    else
                    {
                        currentBufferIndex = 0;
                        PlaySound(doubleBuffer);

                        if (!this.SoundSystem.isEmptyBuffer() && StoreMode == StoreMode.Buffer)
                        {
                            lock (this.lockSoundBufferObj)
                            {
                                // Give the sound data to the buffer
                                if (this.bufferLength + doubleBuffer.Length < MAX_SOUND_BUFFER_LENGTH)
                                {
                                    Buffer.BlockCopy(doubleBuffer, 0, this.soundBuffer, this.bufferLength, doubleBuffer.Length);
                                    this.bufferLength = this.bufferLength + doubleBuffer.Length;
                                }
                            }
                        }
                        // Restarts a source that has stopped, for example after running out of
                        // queued buffers.
                        if (playing() == false)
                        {
                            OpenAL.AL10.alSourcePlay(source);
                        }
                    }


                }
                catch (Exception)
                {
                    // do nothing
                }
            }
        }

        /// <summary>
        /// Shared one-element array used to pass a single buffer name to the unqueue and queue
        /// calls.
        /// </summary>
        uint[] pointer = new uint[1];

        private bool playing()
        {

            int state;
            OpenAL.AL10.alGetSourcei(source, OpenAL.AL10.AL_SOURCE_STATE, out state);
            return state == OpenAL.AL10.AL_PLAYING;
        }

        private void check()
        {
            if (OpenAL.AL10.alGetError() != OpenAL.AL10.AL_NO_ERROR)
                throw new InvalidOperationException("OpenAL buffer or source generation failed");
        }

        public void UpdateContext(bool focusStatus)
        {
            // This handler's context is restored only when focus is regained and another context
            // is current.
            if (focusStatus == true
                && OpenAL.ALC10.alcGetCurrentContext() != alcContext)
            {
                OpenAL.ALC10.alcMakeContextCurrent(alcContext);
            }
        }
        #endregion

        #region BLIP Stream Routines
        public StoreMode StoreMode
        {
            get { return _storeMode; }
        }

        /// <summary>
        /// Copies the sound data to the buffer.
        /// </summary>
        public bool PlaySound(byte[] soundData, bool isEmpty = false)
        {


            int processed;
            try
            {
                // Every buffer OpenAL has finished is unqueued into processedBuffers before new
                // data is placed.
                OpenAL.AL10.alGetSourcei(source, OpenAL.AL10.AL_BUFFERS_PROCESSED, out processed);
                if (processed > 0)
                {
                    for (uint i = 0; i < processed; i++)
                    {
                        OpenAL.AL10.alSourceUnqueueBuffers(source, 1, pointer);
                        processedBuffers.Add(pointer[0]);
                    }
                }

                if (soundData != null && soundData.Length > 0)
                {
                    // With no free buffer the data is dropped and false is returned. Otherwise the
                    // oldest free buffer is refilled at oldSampleRate and queued.
                    if (processedBuffers.Count > 0)
                    {
                        pointer[0] = processedBuffers[0];
                        processedBuffers.RemoveAt(0);
                        OpenAL.AL10.alBufferData(pointer[0], OpenAL.AL10.AL_FORMAT_STEREO16, soundData, soundData.Length, oldSampleRate);
                        OpenAL.AL10.alSourceQueueBuffers(source, 1, pointer);

                    }
                    else
                        return false;
                    
                    if (playing() == false)
                    {
                        OpenAL.AL10.alSourcePlay(source);
                    }
                }
                else
                {
                    // Null or empty data only recycles processed buffers and returns false.
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        #endregion

    }
}
