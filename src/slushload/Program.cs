/*
 * Prints a banner and usage text. Given exactly four arguments, it builds a tape image from the
 * program file, hex start address and name, then writes that image to the output path.
 */
using System;
using System.Linq;
using System.IO;

namespace slushload
{
    public class Program
    {

	public static void Main(string[] args)
	{
		Console.WriteLine("Pointless tape loading system (C) 2021 John Doe Example");
		Console.WriteLine("Supports files from $0800-$fffa");
		Console.WriteLine("Usage: pointless <binary.prg> <start_address_in_hex> <\"C64 FILENAME IN CAPS\"> <tap_filename.tap>");
		Console.WriteLine("Example: pointless bestestgame.prg 0x0900 \"BESTEST GAME\" bestest_tape.tap\n");
			
		if (args.Count() == 4) {
			tape t = new tape(args[0], args[1], args[2]);
			t.render_prg(0);
			// render_prg leaves raw_image null when the file's load range is rejected, so nothing
			// is written.
			if (t.raw_image == null) {
				return;
			}
			File.WriteAllBytes(args[3], t.raw_image);
			Console.WriteLine("TAP file successfully created.");
		}
	}
    }
}
