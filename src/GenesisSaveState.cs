/*
 * Builds and restores a save-state byte array made of a 12-byte header and the blocks of each
 * registered retriever, in the order they were registered. The header holds the wall-clock date
 * and time, the played frame count and an NTSC flag. AddStateRetriever grows the total size, and
 * CurrentState asks every retriever to write its own slice. Restore hands the same offsets back,
 * so both sides need the same retrievers added in the same order. GetStateInfo turns a header on
 * its own into a readable line of text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Phoenix.Machine.Utils;


namespace Phoenix
{
    public class GenesisSaveState
    {

        static public int STATE_HEADER_SIZE = 12;

        /// <summary>
        /// Typed as object, but only IGenesisSaveStateRetriever instances are added, and list order
        /// fixes each block's offset in the array.
        /// </summary>
        private List<object> StateRetrievers = new List<object>();
        int stateTotalSize;
        sbyte[] internalBuffer;

        sbyte secs;
        sbyte mins;
        sbyte hrs;
        sbyte day;
        sbyte month;
        public sbyte ntsc;
        int year;
        public int frames;


        public int Size {
            get
            {
                return stateTotalSize + STATE_HEADER_SIZE;
            }
        }

        

        public GenesisSaveState() {
        
            stateTotalSize = 0;
            internalBuffer = null;
        
        }
   
        public void AddStateRetriever(IGenesisSaveStateRetriever sr) {
        
            // A retriever that is already present is skipped, so its size is not counted twice.
            if( !  StateRetrievers.Contains(sr)){
                
                stateTotalSize +=sr.StateSize;
                StateRetrievers.Add(sr);
            }
        
        }

        

        	/// <summary>
        	/// Pads to two digits for the info text, e.g. 7 gives "07" and 12 gives "12".
        	/// </summary>
        	private static string Expand (int i)
        	{
        		if (i >= 10) {
        			return i + "";
        		}
        
        		return "0" + i;
        	}



		public sbyte[] CurrentState() {
			if (stateTotalSize <= 0 || StateRetrievers.Count <= 0) {
				return null;
			}
			sbyte[] state = new sbyte[Size];
			DateTime now = DateTime.Now;
			day = (sbyte)now.Day;
			month = (sbyte)now.Month;
			year = now.Year;
			mins = (sbyte)now.Minute;
			secs = (sbyte)now.Second;
			hrs = (sbyte)now.Hour;
			state[0] = day;
			state[1] = month;
			// The year is stored big-endian across two bytes, and frames across four (bytes 4 to
			// 7).
			state[2] = (sbyte)((year >> 8) & 0xFF);
			state[3] = (sbyte)((year) & 0xFF);
			state[4] = (sbyte)((frames >> 24) & 0xFF);
			state[5] = (sbyte)((frames >> 16) & 0xFF);
			state[6] = (sbyte)((frames >> 8) & 0xFF);
			state[7] = (sbyte)((frames) & 0xFF);
			state[8] = secs;
			state[9] = mins;
			state[10] = hrs;
			state[11] = ntsc;
			int offset = STATE_HEADER_SIZE;
			int size;
			foreach (IGenesisSaveStateRetriever sr in StateRetrievers) {
				size = sr.StateSize;
				// Each retriever fills StateSize bytes at its offset; e.g. sizes 100 and 50 land
				// at offsets 12 and 112, for a total of 162.
				sr.RetrieveState(state, offset, size);
				offset += size;
			}
			return state;
		}

        public void Restore(sbyte[]  state) {
            // An array whose length is not Size, such as one built with a different set of
            // retrievers, is ignored without any error.
            if ( state==null || stateTotalSize <= 0 || StateRetrievers.Count <= 0 ||  state.Length != Size) {
                return;
            }
            day = state[0];
            month = state[1];
            year = EmulatorUtils.ShortFromByteArray( state, 2);
            frames = EmulatorUtils.IntFromByteArray(state, 4);
            secs   = state[8];
            mins   = state[9];
            hrs   = state[10];
            ntsc =  state[11];
            int offset = STATE_HEADER_SIZE;
            foreach ( IGenesisSaveStateRetriever sr in StateRetrievers) {
     
                  sr.RestoreState(state,offset);

                  offset += sr.StateSize;
            }
        }

		public static string GetStateInfo (sbyte[] stateHeader)
		{
			if (stateHeader == null || stateHeader.Length != STATE_HEADER_SIZE) {
				return "";
			}

			string info = "Created: ";
			info += EmulatorUtils.ShortFromByteArray (stateHeader, 2) + ".";
			info += Expand (stateHeader [1]) + ".";
			info += Expand (stateHeader [0]);
			info += "  " + Expand (stateHeader [10]) + ":";
			info += Expand (stateHeader [9]) + ":";
			info += Expand (stateHeader [8]);
			int frames = EmulatorUtils.IntFromByteArray (stateHeader, 4);
			// The frame count becomes seconds at 60 per second when byte 11 is 1 and at 50
			// otherwise; e.g. 216000 NTSC frames is 3600 s, shown as 01:00:00.
			int secs = stateHeader [11] == 1 ? frames / (60) : frames / (50);


			info += "  |  Total time played: " + Expand (secs / 3600) + ":" + Expand ((secs % 3600) / 60) + ":" + Expand (secs % 60);
			return info;
		}


    }
}
