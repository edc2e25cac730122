/*
 * Copies the 65536-entry timing byte table into a caller's int array, ignoring null or wrongly
 * sized arrays.
 */
namespace Phoenix.Machine.CPU.M68000
{
	public partial class M68KTimings
	{
		public static readonly byte[] timings;

		public static void fillTimingTable(int[] table)
		{
			if (table == null)
			{
				return;
			}
			if (table.Length != 65536)
			{
				return;
			}
			for (int i = 0; i < 65536; i++)
			{
				table[i] = M68KTimings.timings[i];
			}
		}
	}
}
