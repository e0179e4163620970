using System;

namespace NorsaFen.NtpBase
{
	/// <summary>
	/// The SNTP server's reply (RFC 4330) to one request: mode 4, the request's transmit time as
	/// originate time, and the current UTC time as receive and transmit time.
	/// </summary>
	public class NtpServerPacket
	{
		private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public byte[] Bytes { get; } = new byte[48];

		public DateTime UTCTime { get; }

		public NtpServerPacket(byte[] request)
		{
			UTCTime = DateTime.UtcNow;
			int version = request.Length > 0 ? (request[0] >> 3) & 7 : 4;
			Bytes[0] = (byte)(((version == 0 ? 4 : version) << 3) | 4); // no leap warning, server mode
			Bytes[1] = 1;                                                // stratum: primary reference
			Bytes[2] = request.Length > 2 ? request[2] : (byte)6;       // poll interval as asked
			Bytes[3] = unchecked((byte)-20);                             // precision about 1 µs
			Bytes[12] = (byte)'L'; Bytes[13] = (byte)'O'; Bytes[14] = (byte)'C'; Bytes[15] = (byte)'L';
			WriteTimestamp(16, UTCTime);                                 // reference time
			if (request.Length >= 48) Array.Copy(request, 40, Bytes, 24, 8); // originate = request's transmit time
			WriteTimestamp(32, UTCTime);                                 // receive time
			WriteTimestamp(40, UTCTime);                                 // transmit time
		}

		private void WriteTimestamp(int offset, DateTime utc)
		{
			TimeSpan since = utc - Epoch;
			ulong seconds = (ulong)since.Ticks / TimeSpan.TicksPerSecond;
			ulong fraction = ((ulong)since.Ticks % TimeSpan.TicksPerSecond << 32) / TimeSpan.TicksPerSecond;
			for (int i = 0; i < 4; i++)
			{
				Bytes[offset + i] = (byte)(seconds >> (24 - 8 * i));
				Bytes[offset + 4 + i] = (byte)(fraction >> (24 - 8 * i));
			}
		}
	}
}
