/*
 * Pairs a start address with a count, both zero by default.
 */
namespace TCPModbus
{
	public class ReadItem
	{
		public ushort StartAddress { get; set; }
		public ushort Count { get; set; }

		public ReadItem()
		{
			StartAddress = 0;
			Count = 0;
		}
	}
}
