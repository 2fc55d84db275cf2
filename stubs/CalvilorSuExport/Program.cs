// Stand-in for the SketchUp exporter, which needs SketchUp itself: it lives in CalvilorHelper.bundle/helper/,
// and for any MODE writes OUTDIR/data3d.bin (the model file's bytes) and an empty OUTDIR/material.bin.
// Start: CalvilorSuExport.exe MODE MODEL OUTDIR
using System.IO;

namespace CalvilorSuExport
{
    class Program
    {
        static void Main(string[] args)
        {
            Directory.CreateDirectory(args[2]);
            File.Copy(args[1], Path.Combine(args[2], "data3d.bin"), true);
            File.WriteAllBytes(Path.Combine(args[2], "material.bin"), new byte[0]);
        }
    }
}
