/*
 * Checks how a received command byte array is split into its command byte and its length-prefixed
 * fields.
 */
using Xunit;

namespace DirectBT.Tests
{
	public class DirectBtCommandTests
	{
		[Fact]
		public void parseSplitsConnectFieldsWithinLengthAndKeepsOnlyFirstByteOfOthers()
		{
			// Within 8 bytes: 0x05, then length 2 with {1,2}, then length 3 with {7,8,9}; the two
			// 99s past the limit are dropped.
			var connect = new DirectBtCommand(new byte[] { 0x05, 2, 1, 2, 3, 7, 8, 9, 99, 99 }, 8);
			Assert.Equal(0x05, connect.getCommand());
			Assert.Equal(new[] { new byte[] { 1, 2 }, new byte[] { 7, 8, 9 } }, connect.getData());

			var scan = new DirectBtCommand(new byte[] { 0x03, 2, 1, 2 });
			Assert.Equal(0x03, scan.getCommand());
			Assert.Empty(scan.getData());
		}
	}
}
