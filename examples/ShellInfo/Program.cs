using System;
using System.Drawing;
using System.IO;

namespace ShellInfo
{
    /// <summary>
    /// Prints, for each path given, its type name, system icon index and large icon size, then the
    /// serial number of the volume that holds the first path.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: ShellInfo.exe PATH...");
                return 1;
            }

            var shell = new ShellIcons.ShellIcons();
            shell.GetImListHandle();
            foreach (string path in args)
            {
                uint attributes = Directory.Exists(path) ? (uint)ShellIcons.ShellIcons.SHGetFileInfoConstants.FILE_ATTRIBUTE_DIRECTORY : 0;
                int index = shell.IconIndex(path, attributes, 0);
                using (Icon icon = shell.GetIconAt(index, ShellIcons.ShellIcons.IconSize.SHIL_LARGE))
                {
                    string size = icon == null ? "none" : icon.Width + "x" + icon.Height;
                    Console.WriteLine("{0}: {1}, icon {2}, large icon {3}", path, shell.GetFileTypeInfo(path), index, size);
                }
            }

            // GetVolumeSerialNo takes the root of the volume.
            string root = Path.GetPathRoot(Path.GetFullPath(args[0]));
            Console.WriteLine("volume serial number of {0}: {1}", root, ShellIcons.ShellIcons.GetVolumeSerialNo(root));
            return 0;
        }
    }
}
