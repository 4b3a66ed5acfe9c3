// Stand-in for the outside tool mkcramfs.exe, which is not on this machine: it hands the image to
// Debian's mkfs.cramfs (util-linux), then pads it or refuses it as ResImageMaker asks.
// Usage: mkcramfs src dest [-align N] [-size N], N in KB. All its messages go to standard output.
using System;
using System.Diagnostics;
using System.IO;

namespace mkcramfs
{
    class Program
    {
        static int Main(string[] args)
        {
            // ResImageMaker passes Windows paths; mkfs.cramfs wants '/'.
            String srcPath = args[0].Replace('\\', '/');
            String destPath = args[1].Replace('\\', '/');
            Process p = new Process();
            p.StartInfo.FileName = "/sbin/mkfs.cramfs";
            p.StartInfo.Arguments = String.Format("\"{0}\" \"{1}\"", srcPath, destPath);
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.Start();
            Console.Write(p.StandardError.ReadToEnd());
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                Console.WriteLine(String.Format("mkfs.cramfs failed with exit code {0}", p.ExitCode));
                return p.ExitCode;
            }

            for (int i = 2; i + 1 < args.Length; i += 2)
            {
                long size = long.Parse(args[i + 1]) * 1024;
                FileInfo image = new FileInfo(destPath);
                if (args[i] == "-align" && size > 0)
                {
                    using (FileStream stream = image.OpenWrite())
                    {
                        stream.SetLength((image.Length + size - 1) / size * size);
                    }
                }
                else if (args[i] == "-size" && size > 0 && image.Length > size)
                {
                    image.Delete();
                    Console.WriteLine(String.Format("image is {0} bytes, larger than {1} KB: deleted", image.Length, args[i + 1]));
                    return 1;
                }
            }
            Console.WriteLine(String.Format("{0} written", destPath));
            return 0;
        }
    }
}
