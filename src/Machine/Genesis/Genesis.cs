/*
 * Emulates a Genesis/Mega Drive console. The constructor builds memory, both CPUs, the VDP, the
 * screen, sound and pads, and registers them with the save-state object. loadGame resets
 * everything, loads the ROM data and powers on, and a host thread then calls update once per
 * frame. Each update first handles pending state loads, SRAM flushing and reset requests, then
 * runs processGenesisFrame_accurate, which steps through the scanlines, interleaving 68000 and Z80
 * execution in fixed cycle slices, rendering visible lines and finishing with a sound frame and a
 * screen refresh. Power state is shared between threads: powerOff only sets a request flag and
 * waits for the frame loop to switch _power off.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.IO;

using Phoenix.Machine.CPU.M68000;
using Phoenix.Machine.CPU.Z80;
using Phoenix.Machine.CPU.Bus;
using Phoenix.Machine.Utils;
using Phoenix.Machine.Utils.Interface;

using Phoenix.Machine.Sound;
using Phoenix.Machine.Sound.Interface;

using Phoenix.Machine.Video;
using Phoenix.Machine.Video.Interface;

/// <summary>
/// Genesis/Megadrive Emulator
/// Class Manual Process
/// </summary>

namespace Phoenix.Machine.Genesis
{
    using Output;

    /// <summary>
    /// Genesis emulator class
    /// It instanciate the mangner Memory, VDP, CPu, Sound emulation
    /// </summary>
    public class Genesis
    {
        /// <summary>
        /// _power holds one of these. update runs a frame only while it is STATE_ON; both the end
        /// of a frame after a shutdown request and a render failure set it back to STATE_OFF.
        /// </summary>
        public enum STATE
        {
            STATE_OFF = 0x00,
            STATE_ON = 0x01
        }

        /// <summary>
        /// Region codes sit in the top bits so setMode can OR them straight into the version
        /// register value. MODE_AUTO is all ones and, like MODE_EUR, leaves _ntsc_mode false.
        /// </summary>
        public enum MODE : byte
        {
            MODE_JAP = 0x0,
            MODE_USA = 0x80,
            MODE_EUR = 0xC0,
            MODE_AUTO = 0xFF
        }

        /// <summary>
        /// Hardware version
        /// </summary>
        public const byte HW_VERSION = 0x01;
        /// <summary>
        /// OR'd with the region bits and HW_VERSION to form _hwMode, the value returned when offset
        /// 0 of the I/O area is read.
        /// </summary>
        public const byte SEGA_CD = 0x20;

        /// <summary>
        /// emulator framebuffer (uncorrected picture)
        /// </summary>
        public const int SCREEN_W = 320;
        /// <summary>
        /// Default visible height. processGenesisFrame_accurate switches to 240 lines when the VDP
        /// reports V30, and the screen object is constructed with this width and height.
        /// </summary>
        public const int SCREEN_H = 224;

        #region Components

        private bool _decodeRom;
        private IMachineLogger _logger;
        private Memory68K _mem;
        private MemoryZ80 _mem80;
        private CPU.Z80.Z80 _z80;
        private MODE _mode;
        private STATE _power;
        private IODevice _padA;
        private IODevice _padB;
        /// <summary>
        /// Frame routine invoked by update; powerOn binds it to processGenesisFrame_accurate each
        /// time it starts with a loaded ROM.
        /// </summary>
        private DGenesisMachineSimulate _machine;
        /// <summary>
        /// NTSC or PAL timing source chosen in powerOn. It supplies the clocks per line for both
        /// CPUs, the total scanlines and the master clock, and must be set before initSound or
        /// powerOff read it.
        /// </summary>
        private BaseGenesisMachine _genesisMachine;
        private Configurator _configurator;
        private Thread _thread;
        private EmulatorInfo _info;

        #endregion

        #region ffwd
        /// <summary>
        /// Fast-forward cycle length. _sframe counts 0..FFW_FRAMES-1 and only frames where it is 0
        /// are drawn, so with 2 every other frame is rendered.
        /// </summary>
        private const int FFW_FRAMES = 2;
        #endregion

        /// <summary>
        /// Value returned by the hardware-version register; it stays 0 until setMode runs with
        /// autoselect on.
        /// </summary>
        private byte _hwMode;
        private ThreadPriority _priority;

        #region Synchro

        /// <summary>
        /// 68000 cycles consumed in the current slice of a scanline. runCPU compares it against the
        /// slice end, and the frame loop subtracts the slice length so an instruction that overruns
        /// is charged to the next slice.
        /// </summary>
        private long _cycles;
        private bool _ntsc_mode;
        private bool _paused;
        private bool _pause;

        #endregion

        #region State

        private bool _screenSwitched;

        #endregion

        #region SRAM

        /// <summary>
        /// Frames counted while SRAM is dirty. It is not cleared when SRAM becomes clean, so
        /// partial counts carry into the next dirty period.
        /// </summary>
        private int _sramCountdown;
        #endregion

        #region Statistics

        private long _framesDone;
        private double _sampleDeviation;

        #endregion

        #region Speed counting

        // variables needed for speed counting
        private double _tPassed;
        private double _tLastUpdate;
        private double _tNow;

        #endregion

        #region MegaDrive Save State

        /// <summary>
        /// Aggregates the state of each component registered in the constructor; frames and ntsc
        /// are set on it here before saving.
        /// </summary>
        private GenesisSaveState _state = new GenesisSaveState();

        #endregion

        #region States

        private double _prof_t_total;
        private double _prof_t0;
        private double _prof_t1;
        private double _prof_t2;
        private int _prof_pc;

        #endregion

        private RandomSystem _randomSystem = new RandomSystem(0);

        #region other stuff
        private bool _sound_enabled = true;
        private bool _pal60mode = true;
        private bool _resume = true;
        private int _sample_rate_id = 3;

        /// <summary>
        /// Number of dirty frames to wait before flushing SRAM. With 60 the write happens on the
        /// 61st dirty update, since the counter must already equal this value.
        /// </summary>
        private int SRAM_SAVE_DELAY = 60;

        private bool mode_autoselect = true;
        private bool _isThrottle = true;
        private bool autofix = true;
        #endregion

        private string currentSavePath = "";

        // state request in progress
        private int _activeSaveSlot;
        private bool _stateSaveRequested;
        private bool _stateLoadRequested;
        private bool _softResetRequest;
        private bool _hardResetRequest;

        // skip Render or mute the Sound
        private bool _fastForward;

        private int _sframe; // for 60-50 fastForward

        private bool _forceSkipRender;
        private bool _forceMuteSound;


        /// <summary>
        /// Copied from _genesisMachine in powerOn; the frame loop reads these instead of the timing
        /// object.
        /// </summary>
        private int _num_scanlines;
        private int _num_visible_scanlines;

        private int _scanline;
        private int _clks_per_line;
        private int _clks_per_line_z80;

        #region Render layers

        private bool _renderScrollA;
        private bool _renderScrollB;
        private bool _renderSprites;

        #endregion

        /// <summary>
        /// shutdown machine emulation
        /// </summary>
        private bool _shutdown_requested;

        #region Processing

        /// <summary>
        /// Called with true after a requested save completes inside update; the direct saveState
        /// path does not invoke it.
        /// </summary>
        private SaveStateCompleted onSaveStateCompleted;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="conf"></param>
        /// <param name="logger"></param>
        public Genesis(Configurator conf, IMachineLogger logger, ISoundOutputHandler soundHandler, IVideoOutputHandler videoHandler)
        {
            _logger = logger;
            _priority = ThreadPriority.Highest;

            SetConfigurator(conf);

            // Order matters: buildConsole must create the pads before GenesisInput takes them, and
            // the save-state retrievers are added only once every component exists.
            if (buildConsole(soundHandler, videoHandler))
            {
                _input = new GenesisInput(_padA, _padB, _configurator);

                _state.AddStateRetriever(_68k);
                _state.AddStateRetriever(_mem);
                _state.AddStateRetriever(_mem80);
                _state.AddStateRetriever(_vdp);
                _state.AddStateRetriever(_z80);
                _state.AddStateRetriever(_sound.FM);
                _state.AddStateRetriever(_sound.PSG);
            }
            else
            {
                _logger.Log(LOG_LEVEL.ERROR, "Error on startup");
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Property for RomManager
        /// </summary>
        public IRomManager _rom { get; private set; }

        public bool DecodeRom
        {
            get { return _decodeRom; }
            set { _decodeRom = value; }
        }

        public M68K _68k { get; private set; }
        public Memory68K Mem68K { get { return _mem; } }

        public CPU.Z80.Z80 z80 { get { return _z80; } }

        public VDP _vdp { get; private set; }

        public IScreen _scr { get; private set; }

        public SoundSystem _sound { get; private set; }

        public GenesisInput _input { get; private set; }

        public EmulatorInfo info { get { return _info; } }

        /// <summary>
        /// Pal and NTSC mode on/off Properties 
        /// </summary>
        public bool NTSC_MODE { get; set; }
        public bool ntsc_mode { get { return _ntsc_mode; } }

        public int num_visible_scanlines
        {
            get { return _num_visible_scanlines; }
            set { _num_visible_scanlines = value; }
        }

        public int num_scanlines { get { return _num_scanlines; } }

        public bool IsAutoFix { get { return autofix; } }

        public bool render_scrolla { get { return _renderScrollA; } set { _renderScrollA = value; } }
        public bool render_scrollb { get { return _renderScrollB; } set { _renderScrollB = value; } }
        public bool render_win { get; set; }
        public bool render_sprites { get { return _renderSprites; } set { _renderSprites = value; } }

        /// <summary>
        /// Reset all components
        /// </summary>
        public void resetAll()
        {
            // Resets memories, Z80, pads, ROM manager and VDP but not the 68000 or sound, which
            // powerOn reinitialises afterwards.
            _mem.reset();
            _mem80.reset();
            _z80.reset();

            _padA.Reset();
            _padB.Reset();

            _rom.reset();
            _vdp.reset();
        }

        /// <summary>
        /// Load a ROM
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool loadGame(byte[] data)
        {
            // The decode flag is pushed to the ROM manager before loading so it applies to this
            // ROM. powerOff runs first and blocks until any running frame loop has stopped.
            _rom.DecodeRom = DecodeRom;
            powerOff();
            resetAll();

            _rom.loadROMData(data);

            // A failed load leaves the machine powered off, since powerOff already ran and powerOn
            // is skipped.
            if (_rom.ROMLoaded)
            {
                powerOn();
            }
            else
            {
                _logger.Log(LOG_LEVEL.ERROR, "The file is not a valid Genesis/MegaDrive Rom");
            }

            return _rom.ROMLoaded;
        }

        public void powerOn()
        {
            // Layer toggles are re-enabled even when no ROM is loaded and the method returns
            // early.
            render_scrolla = true;
            render_scrollb = true;
            render_win = true;
            render_sprites = true;

            if (!_rom.ROMLoaded)
            {
                _logger.Log(LOG_LEVEL.ERROR, "No ROM loaded");
                return;
            }


            this._machine = new DGenesisMachineSimulate(this.processGenesisFrame_accurate);

            // 60 Hz timing is used for NTSC carts and also for PAL carts when _pal60mode is set,
            // while the TV norm and the saved ntsc flag follow _ntsc_mode alone.
            NTSC_MODE = _ntsc_mode || _pal60mode;
            if (NTSC_MODE)
                this._genesisMachine = new NTSC();
            else
                this._genesisMachine = new PAL();

            _clks_per_line = _genesisMachine.CLOCK_PER_LINE;
            _clks_per_line_z80 = _genesisMachine.CLOCK_PER_LINE_Z80;
            _num_scanlines = _genesisMachine.SCANLINES;


            // The 68000 clock is the master clock divided by 7, the same figure initSound and
            // powerOff use.
            _68k.initCPU((long)(_genesisMachine.CLOCK / 7D));

            if (_ntsc_mode)
                _state.ntsc = 1;
            else
                _state.ntsc = 0;


            _z80.reset();

            // Both pads start in three-button mode; a match on the CRC below also leaves them in
            // that mode.
            _padA.SixButtonMode = false;
            _padB.SixButtonMode = false;
            if (this._rom.ROMCrc32 == unchecked((int)0xA5A9D343))
            {
                _padA.SixButtonMode = false;
                _padB.SixButtonMode = false;
            }
            _padA.Reset();
            _padB.Reset();

            // Memory gets a soft reset here rather than a full reset; on the loadGame path
            // resetAll has already done the full reset.
            _mem.softReset();
            _mem80.reset();
            _vdp.reset();


            _scr.set_60Hz_Mode(NTSC_MODE);
            _scr.set_TV_Norm(_ntsc_mode);
            _scr.switchON();

            // Sound must be initialised after _genesisMachine is chosen, because initSound reads
            // its scanline count and clock.
            initSound();

            if (_paused)
            {
                resumeEmulation();
            }

            // Only a cold start runs init; if the machine is already on, powerOn just flushes
            // SRAM.
            if (_power == STATE.STATE_OFF)
            {
                _power = STATE.STATE_ON;
                init();
            }
            else
            {
                if (_rom.SaveRam)
                    _rom.saveSRAM_PS();
            }
        }

        /// <summary>
        /// Loop for the Manual Process
        /// </summary>
        private void init()
        {
            _logger.Log(LOG_LEVEL.INFO, "Manual - Process run started...");

            _prof_t_total = 0;
            _vdp.RegStatus.OddFrame = 1;

            // main-loop
            _resume = true;

            _screenSwitched = false;

            // Enabled only when the loaded ROM's CRC matches this value, and left off for every
            // other ROM.
            _vdp.DmaFreezeActiveScan = (_rom.ROMCrc32 == 0x72ABFB2D);

            // The body clears _resume immediately, so it executes a single pass that zeroes the
            // frame, tick and profiling counters.
            while (_resume)
            {
                _resume = false;

                if (!_screenSwitched)
                {
                    _framesDone = 0;
                    _68k.resetCPUTicks();
                }
                _screenSwitched = false;


                _sampleDeviation = 0;
                _prof_t_total = _tLastUpdate;
                _prof_t0 = _tLastUpdate;

                _prof_t1 = _prof_t2 = 0;
            }
        }

        /// <summary>
        /// update emulator call vsyncEvent from Render Interface
        /// </summary>
        public void update(bool skipRender, bool muteSound)
        {
            // The skip and mute flags apply to the frame run by this call and are read inside
            // processGenesisFrame_accurate.
            _forceSkipRender = skipRender;
            _forceMuteSound = muteSound;

            if (_power == STATE.STATE_ON)
            {
                // A pending save takes priority; when both a save and a load are pending, the load
                // waits for the next update.
                if (_stateSaveRequested)
                {
                    _state.frames = (int)_framesDone;

                    _rom.saveState(_state, currentSavePath);

                    _stateSaveRequested = false;

                    if (this.onSaveStateCompleted != null)
                    {
                        onSaveStateCompleted(true);
                    }
                }

                else if (_stateLoadRequested)
                {
                    // The load reads from the path set by requestStateLoad. Pads are reset so no
                    // button state from before the load stays latched, and the frame counter is
                    // restored from the state.
                    _rom.loadState(_state, currentSavePath);

                    _padA.Reset(); _padB.Reset();

                    _framesDone = _state.frames;

                    _stateLoadRequested = false;
                }


                // Store Sram
                if (_rom.SaveRam)
                {
                    if (_mem.IsSramDirty)
                    {
                        if (_sramCountdown >= SRAM_SAVE_DELAY)
                        {
                            _rom.saveSRAM_PS();
                            _sramCountdown = 0;
                        }
                        else
                        {
                            _sramCountdown++;
                        }
                    }
                }

                // Resets run here on the emulation thread before the frame, so they never
                // interleave with CPU execution. If both are pending, the soft reset runs first
                // and the hard reset immediately after.
                if (_softResetRequest) { doSoftReset(); }

                if (_hardResetRequest) { doHardReset(); }

                // Runs one full frame; _framesDone counts frames and is written into save states.
                _machine();
                _framesDone++;
            }
        }

        /// <summary>
        /// Hard reset of all components
        /// </summary>
        public void doHardReset()
        {
            // Restarts the 68000 from the ROM's initial PC and stack pointer. Unlike doSoftReset,
            // it resets neither Z80 memory nor the PSG.
            try
            {
                _sound.stopSound();
                _sound.Enabled = _sound_enabled;

                this._68k.resetCPU(_rom.InitialPC, _rom.InitialSSP);
                _z80.reset();
                _sound.resetFM();
                _vdp.reset();
                _mem.softReset();
                _padA.Reset();
                _padB.Reset();
                _sampleDeviation = 0;
                _vdp.RegStatus.OddFrame = 1;

                _framesDone = 0;
                _68k.resetCPUTicks();
            }
            catch (Exception e)
            {
                _logger.Log(LOG_LEVEL.EXCEPTION, e.ToString());
            }
            finally
            {
                // Clearing the flag in finally stops a failing reset from being retried on every
                // update.
                _hardResetRequest = false;
            }
        }

        /// <summary>
        /// Soft reset of all components
        /// </summary>
        public void doSoftReset()
        {
            // Covers Z80 memory and the PSG as well as the parts doHardReset resets. Sound is
            // stopped first and its enabled flag is restored only at the end.
            try
            {
                // Sound Core Soft Reset
                _sound.stopSound();
                // M68k Soft Reset
                this._68k.resetCPU(_rom.InitialPC, _rom.InitialSSP);

                // Z80 Core Soft Reset
                _mem80.reset();
                _z80.reset();
                _sound.resetFM();
                _sound.resetPSG();

                // Video Core Soft Reset
                _mem.softReset();
                _vdp.reset();

                // Input Core Soft Reset
                _padA.Reset();
                _padB.Reset();

                _sampleDeviation = 0;
                _vdp.RegStatus.OddFrame = 1;

                _framesDone = 0;
                _68k.resetCPUTicks();

                _sound.Enabled = _sound_enabled;
            }
            catch (Exception e)
            {
                _logger.Log(LOG_LEVEL.EXCEPTION, e.ToString());
            }
            finally
            {
                _softResetRequest = false;
            }
        }

        /// <summary>
        /// resume emulation (unpause)
        /// </summary>
        public void resumeEmulation()
        {
            // Does nothing while powered off. Every pad button is released first, so keys held
            // when pausing do not stay pressed on resume.
            if (_power == STATE.STATE_OFF)
            {
                return;
            }

            if (_padA != null) _padA.ReleaseAll();
            if (_padB != null) _padB.ReleaseAll();

            _pause = _paused = false;
        }

        #region Sound Section
        public void initSound()
        {
            // The enabled flag is refreshed from the configurator on each sound initialisation;
            // the sample rate comes from the SAMPLE_RATE table at _sample_rate_id.
            _sound_enabled = _configurator.sound;
            // init PSG with genesis sample rate
            this._sound.init(SoundSystem.SAMPLE_RATE[_sample_rate_id], _genesisMachine.SCANLINES, this.NTSC_MODE);

            long M68KFamilyClk = (long)(_genesisMachine.CLOCK / 7D); // 7 is the M68k divider

            // The timer is driven from the 68000 clock and the frame rate, 60 or 50 depending on
            // NTSC_MODE.
            this._sound.activateSpecialTimer(this._68k, M68KFamilyClk, NTSC_MODE ? 60 : 50);

            _sound.Enabled = _sound_enabled;
        }
        #endregion

        /// <summary>
        /// Runs one frame in three phases: the visible lines, the first line after the active area
        /// where the Z80 interrupt is raised, and the remaining blanking lines up to
        /// _num_scanlines. Each line gives the 68000 slices of 34, clks_per_line-72 and 38 cycles,
        /// which add up to one line. The Z80 gets 12, clks_per_line_z80-26 and 14, and runs only
        /// while z80reset is 1 and z80busreq is 0.
        /// </summary>
        public void processGenesisFrame_accurate()
        {
            // 240 lines in V30 mode, else 224; the loop below renders exactly this many lines.
            _num_visible_scanlines = _vdp.V30Enabled ? 240 : SCREEN_H;

            _vdp.newFrameEvent();

            _cycles = 0;

            // With fast forward on, only frames where _sframe is 0 are drawn. _sframe alternates
            // 0,1,0,1, so every second frame renders; the host can also force skipping.
            bool skipRendering = ((_fastForward) && (_sframe != 0)) || _forceSkipRender;

            _sframe++;
            if (_sframe == FFW_FRAMES)
                _sframe = 0;

            _vdp.Scanline = 0;

            // main loop
            while (_vdp.Scanline < _num_visible_scanlines)
            {
                // start of H-blank
                // zero CPU_clk roll-ower
                _68k.resetTimer();

                _vdp.updateHCounter(0);
                _vdp.updateVCounter();

                // sync sound-renderer _with 68k timer
                _sound.synchronizeTimer(_vdp.Scanline);

                _cycles = 0;

                // Split line M68k top part
                runCPU(34);

                // run Z80
                if (_mem.z80reset == 1 && _mem.z80busreq == 0)
                    _z80.run(12, 0);

                // render ------> before IRQ (Legend of Galahad)
                if (!skipRendering)
                {
                    // The line is drawn after the first 68000 slice but before the rest of the
                    // line runs, so register writes made later in the line only show on following
                    // lines.
                    _vdp.processScanline(_vdp.Scanline, true);
                    _vdp.renderScanline(_vdp.Scanline);
                }
                // Subtracting the slice length carries any overrun into the next slice. If the
                // first slice ends at 36 cycles, the second starts at 2 and runs 2 fewer cycles
                // toward its limit.
                _cycles -= 34;

                // Split line M68k bottom part
                int limit = _clks_per_line - 72;

                runCPU(limit);

                // run Z80
                if (_mem.z80reset == 1 && _mem.z80busreq == 0)
                    _z80.run(_clks_per_line_z80 - 26, 0);

                _cycles -= limit;

                runCPU(38);

                // run Z80
                if (_mem.z80reset == 1 && _mem.z80busreq == 0)
                    _z80.run(14, 0);

                // The interrupt raised after active display stays asserted through the blanking
                // lines and the first visible line of the next frame, and is dropped after that
                // line's Z80 slices.
                if (_z80.InterruptLine)
                    _z80.InterruptLine = false;

                _vdp.Scanline++;

            }
            // ------ _num_visible_line



            // zero CPU_clk roll-over
            _68k.resetTimer();

            _68k.unfreeze(_68k.getFreeze() / 2);

            // synchronize timer with PSG / YM2612
            if (_sound_enabled)
                _sound.synchronizeTimer(_vdp.Scanline);

            // End of active display


            _vdp.updateVCounter();
            _vdp.updateHCounter(0);

            // This line splits into 74 plus clks_per_line-74 for the 68000 and 26 plus
            // clks_per_line_z80-26 for the Z80; the Z80 interrupt is raised between the two
            // halves.
            _cycles = 0;

            // Split line M68 top part
            runCPU(74);

            // run Z80
            if (_mem.z80reset == 1 && _mem.z80busreq == 0)
                _z80.run(26, 0);

            // interrupt set at scanline first line after active scan in PAL 240 NTSC 224
            _z80.InterruptLine = true;

            _cycles -= 74;
            // Split line M68 Bottom part

            runCPU(_clks_per_line - 74);

            // run Z80
            if (_mem.z80reset == 1 && _mem.z80busreq == 0)
                _z80.run(_clks_per_line_z80 - 26, 0);

            // Continues from the line after the first blanking line. The loop below has no render
            // step but uses the same slice split as the visible lines.
            _vdp.Scanline++;

            // PAL 312 lines total, NTSC 262 lines total; -
            while (_vdp.Scanline < _num_scanlines)
            {

                // The timer and V counter are updated as in the visible loop, but the H counter is
                // not explicitly reset here; runCPU updates it from _cycles, which restarts at 0.
                _68k.resetTimer();

                // synchronize timer with PSG / YM2612
                _sound.synchronizeTimer(_vdp.Scanline);

                _vdp.updateVCounter();

                // start of H-blank
                _cycles = 0;

                runCPU(34);

                // run Z80
                if (_mem.z80reset == 1 && _mem.z80busreq == 0)
                    _z80.run(12, 0);

                _cycles -= 34;

                // Split line M68 Bottom part

                runCPU(_clks_per_line - 72);

                // run Z80
                if (_mem.z80reset == 1 && _mem.z80busreq == 0)
                    _z80.run(_clks_per_line_z80 - 26, 0);

                _cycles -= _clks_per_line - 72;

                // rest of the 68K cycles
                runCPU(38);



                // run Z80
                if (_mem.z80reset == 1 && _mem.z80busreq == 0)
                    _z80.run(14, 0);

                _vdp.Scanline++;
            }


            // The sound frame is produced after all lines have run, unless the host asked to mute
            // this frame.
            if (!_forceMuteSound)
                _sound.playSoundFrame(false);

            if (!skipRendering)
            {
                _scr.refresh();

                // A failed refresh turns power off, which stops further frames.
                if (_scr.renderingFailed()) { notifyRenderFailure(); };
            }



            // Completing the shutdown at the end of a frame is what releases powerOff's wait loop.
            if (_shutdown_requested)
            {
                _power = STATE.STATE_OFF;
                _shutdown_requested = false;
            }


        }

        public void notifyRenderFailure()
        {
            _logger.Log(LOG_LEVEL.ERROR, "OpenGL error .. switching off");
            // Sets power off without the component resets that powerOff performs.
            _power = STATE.STATE_OFF;
        }

        #endregion // end of public methods

        #region private methods, not visible outside
        private void SetConfigurator(Configurator conf)
        {
            _configurator = conf;
            // Mode starts as MODE_AUTO; _hwMode is unaffected until setMode runs.
            _mode = MODE.MODE_AUTO;
        }

        /// <summary>
        /// startUp the emulator components
        /// </summary>
        /// <returns></returns>
        public bool buildConsole(ISoundOutputHandler soundHandler, IVideoOutputHandler handler)
        {
            // Creation order follows constructor dependencies: Z80 memory before the Z80, the VDP
            // and Z80 memory before 68000 memory, and 68000 memory before the 68000. The 68000
            // then registers the VDP as its interrupt-acknowledge listener.
            _sound = new SoundSystem(SoundSystem.SAMPLE.TWO_BYTE, SoundSystem.ENDIAN.LITTLE, soundHandler);

            _mem80 = new MemoryZ80(this);
            _z80 = new CPU.Z80.Z80(_mem80, _randomSystem);
            _z80.reset();

            _vdp = new VDP(this, _randomSystem);

            _mem = new Memory68K(_logger, this, _vdp, _mem80);
            _mem.reset();

            _68k = new M68K(_logger, _mem);
            _68k.addIntAckListener(_vdp);
            _68k.setIgnoreTASWriteBackCycle(true);

            _rom = new RomManager(_logger, this);

            _scr = new GenesisScreen(_logger, SCREEN_W, SCREEN_H, _vdp, handler);

            // Both pads are built from the configurator's key maps, so SetConfigurator must run
            // first.
            _padA = new IODevice(this, _configurator.GetPlayer1Keys(), true);
            _padB = new IODevice(this, _configurator.GetPlayer2Keys(), true);

            _info = new EmulatorInfo();

            return true;
        }

        /////////////////////////////////////
        // Genesis I/O registers
        // generally can be 8 or 16 bits wide
        //
        // 0xA10000 - 0xA10001 ----- hardware version
        // A10002 - A10003 Data A port
        // A10004 - A10005 Data B port
        // A10006 - A10007 Data C port
        // A10008 - A10009 Control A port
        // A1000A - A1000B Control B port
        // A1000C - A1000D Control C port
        // A1000E - A1000F ser_data_A
        // A10010 - A10011 ctl_data_A
        // A10012 - A10013 ser_trans_A
        // A10014 - A10015 ser_data_B
        // A10016 - A10017 ctl_data_B
        // A10018 - A10019 ser_trans_B
        // A1001A - A1001B ser_data_C
        // A1001C - A1001D ctl_data_C
        // A1001E - A1001F ser_trans_C

        #region IO / PAD

        public int ioRead_16(int address)
        {
            // Returns the same 8-bit value as ioRead_8, so the upper byte of a word read is 0.
            return ((ioRead_8(address))) & 0xFF;
        }

        public int ioRead_8(int address)
        {
            // Masking with 0xFE maps both bytes of a register to one case and drops every address
            // bit above the low byte. So 0xA10003 and 0xA10002 both reach case 0x002 and read pad
            // A data.
            switch (address & 0xFE)
            {
                case 0x000://8
                    // Region, add-on and version bits set by setMode, e.g. MODE_USA gives
                    // 0x80|0x20|0x01 = 0xA1.
                    return _hwMode & 0xFF;
                // MegaPad 1
                case 0x002://9
                    return _padA.ReadData();
                // MegaPad 2
                case 0x004://A
                    return _padB.ReadData();
                case 0x006://B
                    return 0x7F;
                case 0x008:// TxData pad1 (c)
                    return _padA.ReadCtrl();
                case 0x00A:// TxData pad2 (d)
                    return _padB.ReadCtrl();
                case 0x00C://E serial comm version, no work
                    return 0x00;
                case 0x00E://F serial comm
                    return 0xFF;
                case 0x010://here 40-48
                    return 0x00;
                case 0x012://11
                    return 0x00;
                case 0x014://12
                    return 0xFF;
                case 0x016://13
                    return 0x00;
                case 0x018://14
                    return 0x00;
                case 0x01A://15
                    return 0xFF;
                case 0x01C://16
                    return 0x00;
                case 0x01E://17 // probably default value
                    return 0x00;

            }

            // Masked offsets above 0x1E read as 0.
            return 0x00;
        }

        public void ioWrite_16(int address, int value)
        {
            // Only the low byte of a word write reaches the port.
            ioWrite_8(address, value & 0xFF);
        }

        public void ioWrite_8(int address, int value)
        {
            // Uses the same 0xFE masking as ioRead_8; only the pad data and control registers
            // accept writes.
            switch (address & 0xFE)
            {
                case 0x02:
                    _padA.WriteData(value);
                    return;
                case 0x04:
                    _padB.WriteData(value);
                    return;
                case 0x08:
                    _padA.WriteCtrl(value);
                    return;
                case 0x0A:
                    _padB.WriteCtrl(value);
                    return;
                case 0x00:
                    return;
                case 0x06:
                    return;
                case 0x0C:
                    return;
                case 0x0E:
                    return;
                case 0x10:
                    return;
                case 0x12:
                    return;
                case 0x14:
                    return;
                case 0x16:
                    return;
                case 0x18:
                    return;
                case 0x1A:
                    return;
                case 0x1C:
                    return;
                case 0x1E:
                    return;

            }
            // Offsets above 0x1E fall through the switch and are logged with address and value in
            // hex.
            _logger.Log(LOG_LEVEL.INFO, (address.ToString("X")) + " : " + value.ToString("X"));
        }

        #endregion

        ////////////////////////////////////

        /// <summary>
        /// requests the shutdown and waits until the machine has stopped
        /// </summary>
        public void powerOff()
        {
            // Does nothing when already off. The wait ends only once the frame loop, run by
            // whichever thread calls update, honours _shutdown_requested, or a render failure
            // switches power off. So this must be called from a different thread while frames are
            // still being driven; a paused machine is resumed first so frames can proceed.
            if (_power == STATE.STATE_ON)
            {
                _shutdown_requested = true;

                if (_pause || _paused)
                {
                    resumeEmulation();
                }

                while (_power == STATE.STATE_ON)
                {
                    try
                    {
                        Thread.Sleep(100);
                    }
                    catch (Exception e)
                    {
                        _logger.Log(e);
                    }
                }

                // SRAM is flushed after the loop has stopped. Then every component is reset, and
                // the screen and sound are switched off.
                if (_rom.SaveRam)
                    _rom.saveSRAM_PS();

                _68k.initCPU((long)(_genesisMachine.CLOCK / 7D)); // M68K divider
                _mem.softReset();
                _mem80.reset();
                _z80.reset();
                _scr.switchOFF();
                _vdp.reset();
                _padA.Reset();
                _padB.Reset();
                _sound.stopSound();
            }
        }

        public void requestStateLoad(string filePath)
        {
            // The load is deferred: update applies it at the start of the next frame on the
            // emulation thread.
            currentSavePath = filePath;
            _stateLoadRequested = true;
        }

        public bool saveState(string filePath)
        {
            // Saves immediately on the calling thread, without waiting for a frame boundary; any
            // exception is reported as false.
            try
            {
                _state.frames = (int)_framesDone;
                currentSavePath = filePath;
                return _rom.saveState(_state, currentSavePath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region other methods
        /// <summary>
        /// cycles is amount of M68K clks generated by latest M68K instruction execution
        /// </summary>
        public void runCPU(int M68K_clks)
        {
            // Runs 68000 instructions until _cycles passes M68K_clks, while bClk tracks the budget
            // left. With M68K_clks 34, _cycles 0 and instructions of 10, 12 and 14 cycles, _cycles
            // ends at 36 and bClk at -2, which is clamped to 0 before unfreeze. The test uses <=,
            // so one more instruction runs when _cycles lands exactly on the limit.
            bool cond = true;

            int bClk = M68K_clks - (int)_cycles;
            int lastCyc = 0;

            while (cond = _cycles <= M68K_clks)
            {
                if ((cond) && (!_68k.isFrozen()))
                {
                    lastCyc = _68k.execNextInstruction();

                    _cycles += lastCyc;
                    bClk -= lastCyc;

                    // The H counter follows each instruction, so VDP reads mid-line see the
                    // current position.
                    _vdp.updateHCounter((int)_cycles);
                }
                else
                {
                    // engage "idle" mode: instead of executing NOPs, just spend clock-cycles
                    // because CPU is held in RESET/BUSREQ state, it doesn't really matter
                    _cycles = M68K_clks;

                    break;
                }
            }

            _vdp.updateHCounter((int)_cycles);

            //if last instructions can't finish, take this delay before to continue the next run
            if (bClk < 0) bClk = 0;

            _68k.unfreeze(bClk);

        }


        /// <summary>
        /// Set Emulation mode
        /// </summary>
        /// <param name="mode"></param>
        public void setMode(MODE mode)
        {
            // set mode
            if (mode_autoselect)
            {
                // Ignored unless mode_autoselect is set. USA and Japan select NTSC timing, while
                // Europe and MODE_AUTO select PAL; e.g. MODE_EUR gives _hwMode 0xC0|0x20|0x01 =
                // 0xE1. The new timing only takes effect at the next powerOn.
                _mode = mode;

                _hwMode = (byte)((byte)_mode | SEGA_CD | HW_VERSION);

                // usually for NTSC 60Hz version games
                if (mode == MODE.MODE_USA || mode == MODE.MODE_JAP)
                {
                    _ntsc_mode = true;
                    return;
                }

                // usually for PAL 50Hz version games
                _ntsc_mode = false;
            }
        }

        public int getByteAt(int address)
        {
            return this._68k.readByteAt(address);
        }

        public int getValueAt(int address, bool isShort = true, bool isDecimal = true)
        {
            int output = 0;

            // A word or long is read through the 68000's address space.
            if (isShort)
                output = this._68k.readWordAt(address);
            else
                output = this._68k.readLongAt(address);

            // Each 4-bit group becomes one decimal digit, walking all eight groups from the top,
            // so 0x00001234 becomes 1234.
            if (!isDecimal)
            {
                // each hex digit is read as one decimal digit
                int digits = output;
                output = 0;
                for (int shift = 28; shift >= 0; shift -= 4)
                    output = output * 10 + ((digits >> shift) & 0xF);
            }

            return output;
        }

        public void setWorkingDir(string path)
        {
            // Save slots go into an sps subdirectory of the given path.
            _rom.setSaveSlotDir(Path.Combine(path, "sps/"));
        }
        #endregion

        #endregion

    }
}
