/*
 * Command-line tool that takes exactly one TIFF path and prints the image's size, samples,
 * compression, row bytes, and its tile or strip layout. It logs success or failure through the
 * named logger and returns exit code 2 for wrong arguments, 1 if the file cannot be opened, and 0
 * otherwise.
 */
using System;
using System.Diagnostics;
using BitMiracle.LibTiff.Classic;
using Rendario.Applications;
using Rendario.Applications.Common.Utils;

// Prints the geometry of a TIFF file and logs what it did through LogHelper.
class Program
{
    static int Main(string[] args)
    {
        // Without this listener, nothing written to Trace, including the logger's lines, would
        // appear on the console.
        Trace.Listeners.Add(new ConsoleTraceListener());
        ILogHelper log = LogHelper.GetLogger("TiffInfo");
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono TiffInfo.exe FILE.tif");
            return 2;
        }
        // Tiff.Open returns null rather than throwing when the file cannot be opened, and a using
        // block accepts null and skips Dispose, so the null check can sit inside the block.
        using (Tiff tiff = Tiff.Open(args[0], "r"))
        {
            if (tiff == null)
            {
                log.Write("Cannot open " + args[0], LogHelperSeverity.Error);
                return 1;
            }
            Console.WriteLine("size:        {0} x {1}", tiff.Width(), tiff.Height());
            Console.WriteLine("samples:     {0} x {1} bits", tiff.SamplesPerPixel(), tiff.BitsPerSample());
            Console.WriteLine("compression: {0}", tiff.Compression());
            Console.WriteLine("row bytes:   {0}", tiff.Stride());
            // Tiled and stripped files lay out their data in different units, so only the layout
            // the file actually uses is printed.
            if (tiff.IsTiled())
                Console.WriteLine("tiles:       {0} x {1} of {2} x {3}", tiff.TileColumns(), tiff.TileRows(), tiff.TileWidth(), tiff.TileHeight());
            else
                Console.WriteLine("strips:      {0} of {1} rows", tiff.NumberOfStrips(), tiff.RowsPerStrip());
            log.Write("Read " + args[0]);
        }
        return 0;
    }
}
