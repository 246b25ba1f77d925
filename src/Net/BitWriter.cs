using System;
using System.Text;
namespace NoQuarter.Net;

/// <summary>
/// Bit-granular writer, LSB-first. The buffer grows by doubling up to a hard 128 MB ceiling.
/// </summary>
public sealed class BitWriter
{
	byte[] buffer;
	int bitLength;

	public BitWriter(int capacityBytes = 256) { buffer = new byte[Math.Max(16, capacityBytes)]; }

	/// <summary>Bits written so far.</summary>
	public int BitLength => bitLength;

	/// <summary>Bytes those bits occupy.</summary>
	public int ByteLength => (bitLength + 7) >> 3;

	internal byte[] Buffer => buffer;

	/// <summary>The reused-writer case: start the next message over without reallocating the one the last took.</summary>
	public void Reset() => bitLength = 0;

	public byte[] ToArray()
	{
		var result = new byte[ByteLength];
		System.Buffer.BlockCopy(buffer, 0, result, 0, result.Length);
		return result;
	}

	void Ensure(long extraBits)
	{
		// Rounds up to whole bytes; long arithmetic keeps a huge count from overflowing before the
		// ceiling check.
		long needed = (bitLength + extraBits + 7) >> 3;
		if (needed <= buffer.Length) return;
		if (needed >= (128 << 20)) throw new InvalidOperationException("BitWriter would exceed 128 MB");
		// Doubling keeps appends amortised constant; the larger of double and needed covers one
		// big write.
		Array.Resize(ref buffer, (int)Math.Max(needed, (long)buffer.Length * 2));
	}

	/// <summary>Write the low <c>bits</c> bits of <c>value</c> (1-32, LSB first).</summary>
	public void WriteBits(uint value, int bits)
	{
		if (bits is <= 0 or > 32) throw new ArgumentOutOfRangeException(nameof(bits));
		Ensure(bits);
		for (int i = 0; i < bits; i++)
		{
			int byteIndex = bitLength >> 3, bitIndex = bitLength & 7;
			// Each byte is zeroed on its first bit, so a reused buffer after Reset never leaks
			// stale bits into the message.
			if (bitIndex == 0) buffer[byteIndex] = 0;
			if (((value >> i) & 1u) != 0) buffer[byteIndex] |= (byte)(1 << bitIndex);
			bitLength++;
		}
	}

	/// <summary>One bit, the same layout as a zero-or-one <see cref="WriteBits"/> of 1.</summary>
	public void WriteBool(bool value) => WriteBits(value ? 1u : 0u, 1);

	public void WriteByte(byte value) => WriteBits(value, 8);

	public void WriteUShort(ushort value) => WriteBits(value, 16);

	public void WriteInt(int value) => WriteBits((uint)value, 32);

	public void WriteFloat(float value) => WriteBits((uint)BitConverter.SingleToInt32Bits(value), 32);

	/// <summary>Smallest field that holds <c>min</c>..<c>max</c>; clamps into range.</summary>
	public void WriteRanged(int value, int min, int max)
	{
		if (value < min) value = min;
		if (value > max) value = max;
		// Width comes from the span alone: 0..5 takes 3 bits, and min == max takes none at all.
		int bits = BitsFor((uint)(max - min));
		if (bits > 0) WriteBits((uint)(value - min), bits);
	}

	/// <summary>Float mapped linearly from [<c>min</c>,<c>max</c>] onto an unsigned <c>bits</c>-bit range, clamped.</summary>
	public void WriteQuantized(float value, float min, float max, int bits)
	{
		// With 8 bits there are 255 steps, so 0 and 255 hit min and max exactly; 32 bits uses
		// all-ones since 1 << 32 would wrap.
		uint levels = (uint)(bits >= 32 ? -1 : (1 << bits) - 1);
		float t = max > min ? (value - min) / (max - min) : 0f;
		// NaN and values below min both go to the bottom of the range, and a degenerate range
		// always sends 0.
		if (t < 0f || float.IsNaN(t)) t = 0f;
		if (t > 1f) t = 1f;
		WriteBits((uint)Math.Round(t * levels), bits);
	}

	/// <summary>Generalized varint, 7 payload bits per group; the shape lengths and counts use.</summary>
	public void WriteVarUInt(uint value)
	{
		do
		{
			uint group = value & 0x7Fu;
			value >>= 7;
			// The high bit marks another group: 300 is written as 0xAC 0x02.
			WriteBits(group | (value != 0 ? 0x80u : 0u), 8);
		} while (value != 0);
	}

	/// <summary>Bytes a word takes as a <see cref="WriteVarUInt"/>.</summary>
	public static int VarUIntSize(uint value)
	{
		int size = 1;
		while (value >= 0x80u) { value >>= 7; size++; }
		return size;
	}

	/// <summary>
	/// A length-prefixed string: the length is one <see cref="WriteVarUInt"/>, 0 then meaning a null, which carries
	/// no text apart from that; 1 then is the empty string and N the string's N - 1 bytes. A null and an empty string
	/// are different on this wire.
	/// </summary>
	public void WriteString(string value)
	{
		if (value == null) { WriteVarUInt(0); return; }
		byte[] bytes = Encoding.UTF8.GetBytes(value);
		// The length is shifted by one so 0 can stand for null: "ab" goes out as prefix 3.
		WriteVarUInt((uint)bytes.Length + 1);
		WriteBytes(bytes, 0, bytes.Length);
	}

	/// <summary>Raw bytes at the current bit position; <see cref="System.Buffer.BlockCopy"/> when the position is byte-aligned.</summary>
	public void WriteBytes(byte[] data, int offset, int count)
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		if (offset < 0 || count < 0 || (long)offset + count > data.Length) throw new ArgumentOutOfRangeException(nameof(count));
		// Only the aligned path copies in bulk; misaligned data is written byte by byte through
		// WriteBits.
		if ((bitLength & 7) == 0)
		{
			Ensure((long)count * 8);
			System.Buffer.BlockCopy(data, offset, buffer, bitLength >> 3, count);
			bitLength += count * 8;
		}
		else for (int i = 0; i < count; i++) WriteByte(data[offset + i]);
	}

	/// <summary>Zero bits to the next byte boundary.</summary>
	public void Align() { int fill = (8 - (bitLength & 7)) & 7; if (fill > 0) WriteBits(0, fill); }

	/// <summary>
	/// Align, then zero-pad the message to at least <paramref name="byteLength"/> bytes. Only grows; the padding
	/// is part of the message.
	/// </summary>
	public void PadToBytes(int byteLength)
	{
		Align();
		if (byteLength <= ByteLength) return;
		Ensure((long)(byteLength - ByteLength) * 8);
		Array.Clear(buffer, ByteLength, byteLength - ByteLength);
		// The new bytes are cleared explicitly, since growing past the old length skips the
		// zeroing WriteBits does.
		bitLength = (byteLength - ByteLength) * 8 + bitLength;
	}

	/// <summary>Smallest <c>bits</c> with 2^bits &gt; <paramref name="maxValue"/>.</summary>
	public static int BitsFor(uint maxValue)
	{
		int bits = 0;
		// Counts significant bits: 7 gives 3, 8 gives 4, 0 gives 0.
		while (maxValue > 0) { bits++; maxValue >>= 1; }
		return bits;
	}
}
