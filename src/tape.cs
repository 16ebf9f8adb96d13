/*
 * Turns a program file into a raw tape image held in memory. The constructor stores the source
 * path, the parsed start address and a 16-byte name. render_prg reads the file and patches those
 * values, the file's load range and its checksum into a loader table. It then appends pulse bytes
 * to tap_data: two standard-encoded blocks, each sent twice, followed by the program as fast
 * pulses. Every write_ helper appends to tap_data, so render_prg must create the list before
 * calling them. The list then becomes raw_image with a 20-byte header written over its start.
 */
using System;
using System.Collections.Generic;
using System.IO;

class tape
{
	public string image_path;
	public byte[] raw_image;
	List<byte> tap_data;
	ushort start_address;
	public byte[] c64_filename;

	public tape(string binary_path, string in_start_address, string filename)
	{
		image_path = binary_path;
		// Parsed as base 16, so "0x0900" gives 2304. A value above 0xffff throws
		// OverflowException.
		start_address = Convert.ToUInt16(in_start_address, 16);
		Console.WriteLine("Start_address : {0}", start_address);
		c64_filename = new byte[16];
		// At most 16 ASCII bytes are copied. A shorter name leaves the remaining bytes zero.
		Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(filename), 0, c64_filename, 0, Math.Min(filename.Length, 16));
		//convert underscores to whitespaces
		for (uint i = 0; i < 16; i++) {
			if (c64_filename[i] == 0x5f) {
				c64_filename[i] = 0x20;
			}
		}
	}
	void write_pause(double seconds)
	{
		// Converts seconds to cycles at 985248 per second, so 0.3 s gives 295574.
		uint length = (uint)(seconds * 985248.0);
		// A zero byte marks a pause, followed by its length as three little-endian bytes. For
		// 295574 these are 0x96, 0x82, 0x04; anything above 24 bits loses its top byte.
		tap_data.Add(0);
		byte ins = (byte)(length & 0x000000ff);
		tap_data.Add(ins);
		ins = (byte)((length & 0x0000ff00) >> 8);
		tap_data.Add(ins);
		ins = (byte)((length & 0x00ff0000) >> 16);
		tap_data.Add(ins);
	}
	void write_pulse(byte pulse_length)
	{
		tap_data.Add(pulse_length);
	}
	void write_cbm_pilots(int pilot_count)
	{
		for (int i = 0; i < pilot_count; i++) {
			// 0x2f is also the short pulse used inside standard-encoded bits.
			tap_data.Add(0x2f);
		}
	}
	void write_cbm_new_data()
	{
		tap_data.Add(0x57);
		tap_data.Add(0x43);
	}
	void write_cbm_end_data()
	{
		tap_data.Add(0x57);
		tap_data.Add(0x2f);
	}
	/// <summary>
	/// Sends bits least significant first, with a long pulse for 1 and a short pulse for 0.
	/// </summary>
	void write_turbobyte_lsb(byte in_byte, byte short_pulse, byte long_pulse)
	{
		for (uint i = 0; i < 8; i++) {
			if ((in_byte & 0x01) == 0) {
				tap_data.Add(short_pulse);
			} else
				tap_data.Add(long_pulse);
			in_byte >>= 1;
		}
	}

	/// <summary>
	/// Same as the LSB version, but sends the most significant bit first.
	/// </summary>
	void write_turbobyte_msb(byte in_byte, byte short_pulse, byte long_pulse)
	{
		for (uint i = 0; i < 8; i++) {
			if ((in_byte & 0x80) == 0x80) {
				tap_data.Add(long_pulse);
			} else if ((in_byte & 0x80) == 0x00) {
				tap_data.Add(short_pulse);
			}
			in_byte <<= 1;
		}
	}

	void write_turboblock(byte[] binary_data, int offset, int blocksize, byte short_pulse, byte long_pulse, int lsb)
	{
		for (int i = 0; i < blocksize; i++) {
			if (lsb == 1) {
				write_turbobyte_lsb(binary_data[offset + i], short_pulse, long_pulse);
			} else {
				write_turbobyte_msb(binary_data[offset + i], short_pulse, long_pulse);
			}
		}
	}

	void write_turbopilotbytes(int pilot_count, byte pilot_byte, byte short_pulse, byte long_pulse, int lsb)
	{
		for (int i = 0; i < pilot_count; i++) {
			if (lsb == 1) {
				write_turbobyte_lsb(pilot_byte, short_pulse, long_pulse);
			} else {
				write_turbobyte_msb(pilot_byte, short_pulse, long_pulse);
			}
		}

	}

	/// <summary>
	/// A start marker comes first, then each bit as a pulse pair: 0x2f then 0x43 for 0, reversed
	/// for 1. pulse_changer flips on every 1 bit, so the closing pair is a 1 when the byte held an
	/// even number of ones. This makes the total odd; for example, 0x03 ends with 0x43, 0x2f.
	/// </summary>
	void write_cbm_byte(byte in_byte)
	{
		uint pulse_changer = 1;
		write_cbm_new_data();
		for (uint i = 0; i < 8; i++) {
			if ((in_byte & 0x01) == 0) {

				tap_data.Add(0x2f);
				tap_data.Add(0x43);
			} else if ((in_byte & 0x01) == 1) {
				tap_data.Add(0x43);
				tap_data.Add(0x2f);
				pulse_changer ^= 1;
			}
			in_byte >>= 1;
		}
		if (pulse_changer == 0) {
			tap_data.Add(0x2f);
			tap_data.Add(0x43);
		} else if (pulse_changer == 1) {
			tap_data.Add(0x43);
			tap_data.Add(0x2f);

		}


	}

	/// <summary>
	/// XORs size bytes beginning at start_byte onto xor_init.
	/// </summary>
	byte calc_xor(byte[] binary_data, uint size, uint start_byte, byte xor_init)
	{
		byte in_xor = xor_init;
		for (uint i = start_byte; i < (start_byte + size); i++) {
			in_xor ^= binary_data[i];
		}
		return in_xor;
	}


	/// <summary>
	/// Nine countdown bytes precede the data: 0x89 down to 0x81 for the first copy, or 0x09 down to
	/// 0x01 when repeat_header is 1. The data is read from index 0, followed by its XOR and the end
	/// marker.
	/// </summary>
	void write_cbm_block(byte[] binary_data, int offset, uint blocksize, int repeat_header)
	{
		if (repeat_header == 1) {
			for (uint i = 0; i < 9; i++) {
				write_cbm_byte((byte)(0x09 - i));
			}
		} else {
			for (uint i = 0; i < 9; i++) {
				write_cbm_byte((byte)(0x89 - i));
			}
		}

		for (uint i = 0; i < blocksize; i++) {
			write_cbm_byte(binary_data[i]);
		}
		write_cbm_byte(calc_xor(binary_data, blocksize, 0, 0));
		write_cbm_end_data();
	}

	/// <summary>
	/// Uses pulses of 15 and 25 for 0 and 1, most significant bit first. It sends 64 bytes of value
	/// 64, then 90, then the file bytes after the two-byte load address, a trailing zero byte and a
	/// one-second pause.
	/// </summary>
	void write_slushload_block(byte[] binary_data, int offset)
	{
		uint size = (uint)binary_data.Length;
		byte short_pulse = 15;
		byte long_pulse = 25;
		for (uint i = 0; i < 64; i++) {
			write_turbobyte_msb(64, short_pulse, long_pulse);
		}

		write_turbobyte_msb(90, short_pulse, long_pulse);

		for (uint i = 2; i < size; i++) {
			write_turbobyte_msb(binary_data[i], short_pulse, long_pulse);
		}
		write_turbobyte_msb(0, short_pulse, long_pulse);
		write_pause(1.0);

	}

	public void render_prg(uint offset)
	{
		byte[] loader = {
			0x03, 0x9f, 0x02, 0xa1, 0x2, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
			0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0xa9, 0x05, 0x85, 0x1, 0x8d,
			0x11, 0xd0, 0xa9, 0x70, 0x8d, 0x04, 0xdd, 0xa9, 0x00, 0x8d, 0x05, 0xdd,
			0x78, 0xa9, 0x19, 0x8d, 0x0e, 0xdd, 0xa9, 0x00, 0x85, 0xf7, 0x20, 0xe5, 0x03, 0x20, 0xd0,
			0x03, 0xc6, 0x01, 0x8d, 0x00, 0x10, 0xe6, 0x01, 0x45, 0xf7, 0x85, 0xf7, 0xee, 0x75, 0x03,
			0xd0, 0x03, 0xee, 0x76, 0x03, 0xad, 0x76, 0x03, 0x8d, 0x20, 0xd0, 0xc9, 0x20, 0xd0,
			0xe0, 0xad, 0x75, 0x03, 0xc9, 0x00, 0xd0, 0xd9, 0xa9, 0x1b, 0x8d, 0x11, 0xd0, 0xa9, 0x37,
			0x85, 0x1, 0xa5, 0xf7, 0xc9, 0xd3, 0xd0, 0x17, 0xa2, 0x0c, 0x20, 0xbd, 0xfc, 0x58, 0xad,
			0x75, 0x03, 0x85, 0x2d, 0x85, 0xae, 0xad, 0x76, 0x03, 0x85, 0x2e, 0x85, 0xaf, 0x4c, 0xae,
			0xa7, 0x4c, 0xe2, 0xfc, 0xa9, 0x10, 0x2c, 0x0d, 0xdc, 0xf0, 0xfb, 0xad, 0x0d, 0xdd, 0x4a,
			0xa9, 0x19, 0x8d, 0x0e, 0xdd, 0x60, 0xa2, 0x08, 0x20, 0xbf, 0x03, 0x26, 0xf6, 0xad, 0x20,
			0xd0, 0x49, 0x05, 0x8d, 0x20, 0xd0, 0xca, 0xd0, 0xf0, 0xa5, 0xf6, 0x60, 0x20, 0xbf, 0x03,
			0x26, 0xf6, 0xa5, 0xf6, 0xc9, 0x40, 0xd0, 0xf5, 0x20, 0xd0, 0x03, 0xc9, 0x40, 0xf0, 0xf9,
			0xc9, 0x5a, 0xd0, 0xea, 0x60
		};

		byte[] autostart =
		{
			0x51, // loaded over the IRQ vector at $029F: $0351, the loader's code
			0x3,
			0x53, 0x4c, 0x55, 0x53, 0x48, 0x4c, 0x4f, 0x41, 0x44, 0x20, 0x28, 0x43,
			0x29, 0x20, 0x32, 0x30, 0x32, 0x31, 0x20, 0x4a, 0x4f, 0x48, 0x4e, 0x20, 0x44, 0x4f, 0x45,
			0x20, 0x45, 0x58, 0x41, 0x4d, 0x50, 0x4c, 0x45,
		};

		byte[] image;
		uint load_address = 0;
		uint end_address = 0;
		uint xor = 0;
		image = File.ReadAllBytes(image_path);
		//calculate and insert load values before saving.

		xor = calc_xor(image, (uint)(image.Length - 2), 2, 0);
		// The address is little-endian: bytes 0x01, 0x08 give 0x0801, and a 0x1002-byte file then
		// ends at 0x1801.
		load_address = (ushort)((image[1] << 8) | (image[0]));
		end_address = (ushort)(load_address + (image.Length - 2));

		//write in start address to backward loader 
		loader[126] = (byte)(start_address & 0xff);
		loader[127] = (byte)((start_address >> 8) & 0xff);
		// The name overwrites loader bytes 5 to 20.
		Buffer.BlockCopy(c64_filename, 0, loader, 5, 16);

		//create initial header
		tap_data = new List<byte>();
		// Twenty placeholder bytes reserve room for the header written at the end.
		for (uint a = 0; a < 20; a++) {
			tap_data.Add(0x00);
		}

		// populate bootloader
		//basic start address
		loader[57] = (byte)(load_address & 0xff);
		loader[58] = (byte)((load_address >> 8) & 0xff);
		//basic end address
		loader[87] = (byte)(end_address & 0xff);


		//top of memory
		loader[80] = (byte)((end_address >> 8) & 0xff);
		//crc sum
		loader[102] = (byte)(xor);

		loader[29] = 0xa0;
		loader[34] = 0x00;

		// check that we won't do load beyond the required memory map
		if (load_address < 0x0800 || end_address < load_address || end_address >
							     0xfffa) {
			// Returning here leaves raw_image null, even though the loader table has already been
			// patched.
			Console.WriteLine("Error: File needs to be in the memory area $0800-$FFFA");
			return;
		}
		// Each table is sent as a block behind a long pilot, then again with the repeat countdown
		// behind a short pilot.
		write_cbm_pilots(5376); //write pilot - basic loader
		write_cbm_block(loader, 0, 0xc0, 0);
		write_cbm_pilots(79);
		write_cbm_block(loader, 0, 0xc0, 1);
		write_cbm_pilots(78);
		write_pause(0.3);


		write_cbm_pilots(5376);  //write pilot - sys loader
		write_cbm_block(autostart, 0, 37, 0);
		write_cbm_pilots(79);
		write_cbm_block(autostart, 0, 37, 1);
		write_cbm_pilots(78);

		write_pause(0.3);
		write_slushload_block(image, (int)offset);

		raw_image = tap_data.ToArray();

		// Overwrites the first 16 placeholder bytes with a fixed signature.
		Buffer.BlockCopy(new byte[]{0x43,0x36,0x34,0x2d,0x54,0x41,0x50,0x45,0x2d,0x52,0x41,0x57,0x01,0x00,0x00,0x00}, 0, raw_image, 0, 16);
		// Stores the count of bytes after the 20-byte header, in BitConverter's byte order.
		Buffer.BlockCopy(BitConverter.GetBytes((uint)(raw_image.Length - 20)), 0, raw_image, 16, 4);


	}
};
