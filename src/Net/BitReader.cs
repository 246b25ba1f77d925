using System;
using System.Text;
namespace NoQuarter.Net;

/// <summary>A malformed message: a read past its end or a value it may not hold.</summary>
public sealed class NetProtocolException : Exception
{
	public NetProtocolException(string message) : base(message) { }
}

/// <summary>
/// Bit-granular reader matching <c>BitWriter</c>. Reads past the
/// window throw <c>NetProtocolException</c>; strings are capped by their own maximum.
/// </summary>
public sealed class BitReader
{
	byte[] buffer;
	int bitEnd;
	int bitPosition;

	public BitReader(byte[] data, int offset = 0, int count = -1) { Reset(data, offset, count); }

	public void Reset(byte[] data, int offset = 0, int count = -1)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		if (count < 0) count = data.Length - offset;
		if (offset < 0 || count < 0 || (long)offset + count > data.Length) throw new ArgumentOutOfRangeException(nameof(count));
		// Positions are bit counts held in int, so the buffer end in bits must fit int, about 256
		// MB.
		if ((long)(offset + count) * 8 > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(count), "message over 256 MB");
		this.buffer = data;
		bitPosition = offset * 8;
		bitEnd = (offset + count) * 8;
	}

	public int BitsRemaining => bitEnd - bitPosition;
	public bool EndOfData => bitPosition >= bitEnd;

	/// <summary>Read an unsigned value of <c>bits</c> bits; throws past the end of the message.</summary>
	public uint ReadBits(int bits)
	{
		if (bits is <= 0 or > 32) throw new ArgumentOutOfRangeException(nameof(bits));
		// Checked before any bit is consumed, so a failed read leaves the position unchanged.
		if (bits > BitsRemaining) throw new NetProtocolException("read past end of message");
		uint result = 0;
		for (int i = 0; i < bits; i++)
		{
			int byteIndex = bitPosition >> 3, bitIndex = bitPosition & 7;
			if ((buffer[byteIndex] & (1 << bitIndex)) != 0) result |= 1u << i;
			bitPosition++;
		}
		return result;
	}

	public bool ReadBool() => ReadBits(1) != 0;

	public byte ReadByte() => (byte)ReadBits(8);

	public ushort ReadUShort() => (ushort)ReadBits(16);

	public int ReadInt() => (int)ReadBits(32);

	public float ReadFloat() => BitConverter.Int32BitsToSingle((int)ReadBits(32));

	/// <summary>Inverse of <see cref="BitWriter.WriteRanged"/>.</summary>
	public int ReadRanged(int min, int max)
	{
		// Must compute the width the same way as the writer; it does no clamping, so a value above
		// max in the field comes back unchanged and the caller has to range-check it.
		int bits = BitWriter.BitsFor((uint)(max - min));
		if (bits == 0) return min;
		return min + (int)ReadBits(bits);
	}

	/// <summary>Inverse of <see cref="BitWriter.WriteQuantized"/>.</summary>
	public float ReadQuantized(float min, float max, int bits)
	{
		uint levels = (uint)(bits >= 32 ? -1 : (1 << bits) - 1);
		return min + (max - min) * ((float)ReadBits(bits) / levels);
	}

	/// <summary>Inverse of <see cref="BitWriter.WriteVarUInt"/>; more than five groups or bits past 32 are a bad message.</summary>
	public uint ReadVarUInt()
	{
		uint result = 0;
		for (int shift = 0; shift <= 28; shift += 7)
		{
			uint group = ReadBits(8);
			// The fifth group carries bits 28-31 only; any higher payload bit or a continuation
			// flag would go past 32 bits.
			if (shift == 28 && (group & 0xF0u) != 0) throw new NetProtocolException("varuint over 32 bits");
			result |= (group & 0x7Fu) << shift;
			if ((group & 0x80u) == 0) return result;
		}
		throw new NetProtocolException("varuint too long");
	}

	/// <summary>A string with no limit of its own beyond the message.</summary>
	public string ReadString() => ReadString(int.MaxValue);

	/// <summary>
	/// Inverse of <see cref="BitWriter.WriteString"/>. Null comes back from a length of 0, the empty string from 1,
	/// and a length of N as N - 1 bytes; a string over <paramref name="maxBytes"/> is a bad message, never a
	/// truncated string, and so is a length the message cannot hold.
	/// </summary>
	public string ReadString(int maxBytes)
	{
		uint prefix = ReadVarUInt();
		if (prefix == 0) return null;
		// Done in long so the largest prefix cannot wrap when it is multiplied into bits below.
		long length = prefix - 1;
		// Both limits are checked before decoding, so an oversized prefix never allocates or
		// copies.
		if (length > maxBytes) throw new NetProtocolException("string longer than its limit");
		if (length * 8 > BitsRemaining) throw new NetProtocolException("string length exceeds message");
		// Aligned strings decode straight from the buffer; misaligned ones first take a byte copy.
		if ((bitPosition & 7) == 0)
		{
			string value = Encoding.UTF8.GetString(buffer, bitPosition >> 3, (int)length);
			bitPosition += (int)length * 8;
			return value;
		}
		return Encoding.UTF8.GetString(ReadBytes((int)length));
	}

	/// <summary>Read raw bytes at the current bit position into a fresh array. <c>count</c> must fit the message.</summary>
	public byte[] ReadBytes(int count)
	{
		CheckByteCount(count);
		var data = new byte[count];
		ReadBytesUnchecked(data, 0, count);
		return data;
	}

	/// <summary>Read raw bytes into <paramref name="destination"/>[offset..offset+count], looping when misaligned. Throws past the end.</summary>
	public void ReadBytes(byte[] destination, int offset, int count)
	{
		if (destination == null) throw new ArgumentNullException(nameof(destination));
		if (offset < 0 || count < 0 || (long)offset + count > destination.Length) throw new ArgumentOutOfRangeException(nameof(count));
		CheckByteCount(count);
		ReadBytesUnchecked(destination, offset, count);
	}

	//count is bounded by the message, not only by the ReadBits below it: a huge length prefix must fail as a
	//malformed message before any copy or allocation sized by it
	void CheckByteCount(int count)
	{
		// Negative counts are malformed rather than argument errors, since they come from the
		// message.
		if (count < 0 || (long)count * 8 > BitsRemaining) throw new NetProtocolException("byte count exceeds message");
	}

	void ReadBytesUnchecked(byte[] destination, int offset, int count)
	{
		if ((bitPosition & 7) == 0)
		{
			System.Buffer.BlockCopy(buffer, bitPosition >> 3, destination, offset, count);
			bitPosition += count * 8;
		}
		else for (int i = 0; i < count; i++) destination[offset + i] = ReadByte();
	}

	/// <summary>Skip to the next byte boundary, mirroring <see cref="BitWriter.Align"/>.</summary>
	public void Align() { int fill = (8 - (bitPosition & 7)) & 7; bitPosition = Math.Min(bitEnd, bitPosition + fill); }
}
