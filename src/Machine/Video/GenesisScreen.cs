/*
 * Keeps a 320x240 frame of 32-bit pixels for the video output. Scan lines are copied into a work
 * buffer. refresh then copies the whole buffer into a second one, which was linked to the output
 * handler at construction, so the handler only sees completed frames.
 */
using System;
using Phoenix.Machine.Video.Interface;
using Phoenix.Output;

namespace Phoenix.Machine.Video
{
	[Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.ArrayBoundsChecks, false), Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false)]
	public class GenesisScreen : IScreen
	{
		private const int SCREEN_W = 320, SCREEN_H = 240;
		private const float H_STRETCH = 1.25f;
		private const float V_STRETCH = 1.0714285f;
		private const int RENDER_FAIL_TIMEOUT = 5;


		private const int SIZE_OF_INT = sizeof(int);
		private long serialVersionUID = 8;
		
		private int[] rgb, backupRgb;
		private int w, h;
  
		private bool NTSC_TV = true, HZ60 = true;
		private VDP _vdp;
		private bool _renderingFailed;
		private bool isON = false;
		private bool isInit = false;
		private bool firstRun = true;
		private bool toggleFsMode;
		private bool showDeviceInfo = true;
		private IVideoOutputHandler videoHandler;
		private IMachineLogger logger;
		private int renderTries;

		public GenesisScreen(IMachineLogger logger, int width, int height, VDP vdp, IVideoOutputHandler videoHandler)
		{

			this.logger = logger;
			_vdp = vdp;
			w = width;
			h = height;
			if (vdp != null)
				_vdp.useGenesisColors = true;
			// Both buffers are sized from the constants, not from width and height.
			rgb = new int[SCREEN_W * SCREEN_H];
			backupRgb = new int[SCREEN_W * SCREEN_H];
			this.videoHandler = videoHandler;
			this.videoHandler.Link(backupRgb, SCREEN_W, SCREEN_H);
			firstRun = true;
			isInit = false;
			toggleFsMode = false;
			showDeviceInfo = true;

		}

		public void clearScreen()
		{
			System.Array.Clear(rgb, 0, rgb.Length);
		}

		public void drawOSDMessage(string message, int timer)
		{
		}

		public void refresh()
		{
			// Buffer.BlockCopy counts bytes, hence the SIZE_OF_INT factor: 76800 pixels are 307200
			// bytes.
			Buffer.BlockCopy(rgb, 0, backupRgb, 0, rgb.Length * SIZE_OF_INT);
		}

		public bool renderingFailed()
		{
			return _renderingFailed;
		}
  
		public void set_60Hz_Mode(bool on)
		{
			HZ60 = on;
		}

		public void set_TV_Norm(bool ntsc)
		{
			NTSC_TV = ntsc;
		}
		

		public void switchOFF()
		{
			isON = false;
		}

		/// <summary>
		/// Logs only on an off-to-on change, but every call clears the work buffer, resets the
		/// output handler and clears the failure state.
		/// </summary>
		public void switchON()
		{
			if (!isON)
				logger.Log(LOG_LEVEL.INFO, "Switching screen ON...");
			_renderingFailed = false;
			renderTries = 0;
			_vdp.set_RGBA_Mode(true);
			System.Array.Clear(rgb, 0, rgb.Length);
			videoHandler.Reset();
			isON = true;
		}


		public void updateScanline(int[] linepixels, int line, int xpos, int offset, int length)
		{
			// xpos indexes linepixels and offset indexes the frame, both in pixels: xpos 8, offset
			// 3200, length 320 fills row 10 from source pixel 8. Ranges beyond either array make
			// BlockCopy throw.
			Buffer.BlockCopy(linepixels, xpos * SIZE_OF_INT, rgb, offset * SIZE_OF_INT, length * SIZE_OF_INT);
		}
	}

}
