/*
 * Runs the converter's Main on a generated PRG file, captures what it prints and checks the TAP
 * bytes it writes. Cbm and Pause move a shared cursor through the image in the order the converter
 * writes it: header block, its repeat, a pause, the autostart block and its repeat, another pause,
 * then the turbo block. Each test works in its own temporary directory, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace slushload.Tests
{
    public class ProgramTests : IDisposable
    {
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets a fresh random directory.
	/// </summary>
	readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

	public void Dispose()
	{
		Directory.Delete(dir, true);
	}

	string Prg(ushort load_address, byte[] body)
	{
		string path = Path.Combine(dir, "game.prg");
		// The first two bytes carry the load address, low byte first, so 0x0900 is written as 00
		// 09.
		File.WriteAllBytes(path, new byte[] { (byte)load_address, (byte)(load_address >> 8) }.Concat(body).ToArray());
		return path;
	}

	static string Run(params string[] args)
	{
		var output = new StringWriter();
		var previous = Console.Out;
		Console.SetOut(output);
		// The finally block puts the console back even if Main throws, so later tests don't write
		// into this writer.
		try {
			Program.Main(args);
		} finally {
			Console.SetOut(previous);
		}
		return output.ToString();
	}

	// Skips the pilot, then decodes count CBM bytes: marker pair, 8 bits from the least
	// significant up, and a check pair that gives the byte odd parity.
	static byte[] Cbm(byte[] tap, ref int p, int count)
	{
		while (tap[p] == 0x2f) p++;
		var result = new byte[count];
		for (int k = 0; k < count; k++) {
			Assert.Equal(new byte[] { 0x57, 0x43 }, tap[p..(p + 2)]);
			p += 2;
			int ones = 0;
			// The ninth bit is the check bit. A 0x43 then 0x2f pair is a 1, and a 0x2f then 0x43
			// pair is a 0.
			for (int b = 0; b < 9; b++, p += 2) {
				int bit = tap[p] == 0x43 ? 1 : 0;
				Assert.Equal(bit == 1 ? 0x2f : 0x43, tap[p + 1]);
				ones += bit;
				if (b < 8) result[k] |= (byte)(bit << b);
			}
			Assert.Equal(1, ones % 2);
		}
		// The block ends with a 0x57, 0x2f pair.
		Assert.Equal(new byte[] { 0x57, 0x2f }, tap[p..(p + 2)]);
		p += 2;
		return result;
	}

	static void Pause(byte[] tap, ref int p)
	{
		while (tap[p] == 0x2f) p++;
		// A zero byte starts a pause, and the three bytes after it hold its length.
		Assert.Equal(0, tap[p]);
		p += 4;
	}

	[Fact]
	public void UsageWithoutFourArgumentsWritesNoFile()
	{
		string tap = Path.Combine(dir, "game.tap");
		// Only three arguments are given, so Main must stop after printing usage.
		string output = Run(Prg(0x0900, new byte[16]), "0x0900", tap);
		Assert.Contains("Usage: pointless", output);
		Assert.False(File.Exists(tap));
	}

	[Fact]
	public void ConversionWritesHeaderLoaderAutostartAndTurboBlocks()
	{
		byte[] body = Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 3)).ToArray();
		byte xor = body.Aggregate((byte)0, (x, b) => (byte)(x ^ b));
		string path = Path.Combine(dir, "game.tap");
		Assert.Contains("TAP file successfully created.", Run(Prg(0x0900, body), "0x0900", "MY_GAME_IS_LONGER", path));

		byte[] tap = File.ReadAllBytes(path);
		Assert.Equal("C64-TAPE-RAW", System.Text.Encoding.ASCII.GetString(tap, 0, 12));
		Assert.Equal(1, tap[12]);
		// Bytes 16 to 19 hold the length of the data after the 20-byte header.
		Assert.Equal(tap.Length - 20, BitConverter.ToInt32(tap, 16));

		int p = 20;
		// This is 9 countdown bytes, 192 data bytes and an XOR checksum byte.
		byte[] header = Cbm(tap, ref p, 9 + 192 + 1);
		Assert.Equal(new byte[] { 0x89, 0x88, 0x87, 0x86, 0x85, 0x84, 0x83, 0x82, 0x81 }, header[..9]);
		byte[] h = header[9..201];
		Assert.Equal(h.Aggregate((byte)0, (x, b) => (byte)(x ^ b)), header[201]);
		Assert.Equal(3, h[0]);
		// The name is cut to 16 characters, and underscores become spaces.
		Assert.Equal("MY GAME IS LONGE", System.Text.Encoding.ASCII.GetString(h, 5, 16));
		Assert.Equal(new byte[] { 0x8d, 0x00, 0x09 }, h[56..59]);
		Assert.Equal(new byte[] { 0xc9, 0x0a }, h[79..81]);
		Assert.Equal(new byte[] { 0xc9, 0x2c }, h[86..88]);
		Assert.Equal(new byte[] { 0xc9, xor }, h[101..103]);
		Assert.Equal(new byte[] { 0x4c, 0x00, 0x09 }, h[125..128]);
		Assert.Equal(0xa9, h[28]);
		Assert.Equal(0x60, h[191]);

		byte[] repeat = Cbm(tap, ref p, 202);
		// The repeat counts down 9 to 1, where the first copy uses 0x89 to 0x81.
		Assert.Equal(new byte[] { 9, 8, 7, 6, 5, 4, 3, 2, 1 }, repeat[..9]);
		Assert.Equal(header[9..], repeat[9..]);
		Pause(tap, ref p);

		// The autostart block points the vector at $0351, where the loader's code begins.
		Assert.Equal(new byte[] { 0x51, 0x03 }, Cbm(tap, ref p, 9 + 37 + 1)[9..11]);
		Cbm(tap, ref p, 9 + 37 + 1);
		Pause(tap, ref p);

		// Turbo block: the long pulse is a 1, most significant bit first; a one-second pause ends the tape.
		byte[] expected = Enumerable.Repeat((byte)0x40, 64).Append((byte)0x5a).Concat(body).Append((byte)0).ToArray();
		// Each bit takes one TAP byte, and the four bytes left over form the closing pause.
		Assert.Equal(expected.Length * 8, tap.Length - 4 - p);
		byte[] turbo = new byte[expected.Length];
		for (int k = 0; k < expected.Length * 8; k++) {
			Assert.Contains(tap[p + k], new byte[] { 15, 25 });
			turbo[k / 8] = (byte)(turbo[k / 8] << 1 | (tap[p + k] == 25 ? 1 : 0));
		}
		Assert.Equal(expected, turbo);
		Assert.Equal(0, tap[^4]);
	}

	/// <summary>
	/// 0x0400 lies below $0800. The other two ranges run past the top limit, and 0xff00 + 0x100
	/// goes beyond 0xFFFF.
	/// </summary>
	[Theory]
	[InlineData(0x0400, 16)]
	[InlineData(0xf000, 0x0ffb)]
	[InlineData(0xff00, 0x0100)]
	public void RangeOutsideMemoryMapWritesNoFile(int load_address, int length)
	{
		string tap = Path.Combine(dir, "game.tap");
		string output = Run(Prg((ushort)load_address, new byte[length]), "0x0900", "GAME", tap);
		Assert.Contains("Error: File needs to be in the memory area $0800-$FFFA", output);
		Assert.False(File.Exists(tap));
	}
    }
}
