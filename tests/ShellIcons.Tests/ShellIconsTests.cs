/*
 * Checks ShellIcons against the live system: registry file-type keys, shell type descriptions,
 * system image-list indices and handles, icon sizes, view image-list attachment, image file
 * loading and volume serial numbers. Tests that add registry keys or temp files give them unique
 * GUID-based names and remove them in finally blocks, so the machine is left as found even when an
 * assertion fails. Instance tests call GetImListHandle before reading handles or icons, because
 * the handle properties start out zero.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ShellIcons.Tests
{
    public class ShellIconsTests
    {
        /// <summary>
        /// Enum members are cast to uint once here so they can be passed as attribute and flag
        /// arguments, where the tests pass plain 0 for none.
        /// </summary>
        private const uint FILE_ATTRIBUTE_DIRECTORY = (uint)ShellIcons.SHGetFileInfoConstants.FILE_ATTRIBUTE_DIRECTORY;
        private const uint SHGFI_OPENICON = (uint)ShellIcons.SHGetFileInfoConstants.SHGFI_OPENICON;

        [Fact]
        public void ListExtensionsListsDottedClassesRootKeysOnly()
        {
            // The "N" format gives 32 hex digits with no hyphens, so the key name is unique and
            // cannot clash with a real file type.
            string name = "shellicons-test-" + Guid.NewGuid().ToString("N");
            Registry.ClassesRoot.CreateSubKey("." + name).Close();
            // An undotted twin key is created so the test can show that only names beginning with
            // a dot are listed.
            Registry.ClassesRoot.CreateSubKey(name).Close();
            try
            {
                var extensions = new ShellIcons().ListExtensions();
                Assert.Contains("." + name, extensions);
                Assert.DoesNotContain(name, extensions);
            }
            finally
            {
                // Both keys are deleted even when an assertion throws, so repeated runs do not
                // pile up registry entries.
                Registry.ClassesRoot.DeleteSubKey("." + name);
                Registry.ClassesRoot.DeleteSubKey(name);
            }
        }

        [Fact]
        public void GetFileTypeInfoDescribesTheTypeOfTheName()
        {
            var shell = new ShellIcons();
            Assert.Equal("plain text document", shell.GetFileTypeInfo("notes.txt"));
            Assert.Equal("PNG image", shell.GetFileTypeInfo("photo.png"));
        }

        [Fact]
        public void IconIndexFollowsTypeAndFolderAttributes()
        {
            var shell = new ShellIcons();
            int text = shell.IconIndex("a.txt", 0, 0);
            int png = shell.IconIndex("b.png", 0, 0);
            int folder = shell.IconIndex("dir", FILE_ATTRIBUTE_DIRECTORY, 0);
            int openFolder = shell.IconIndex("dir", FILE_ATTRIBUTE_DIRECTORY, SHGFI_OPENICON);

            // A different name of the same type must give the same index, so the index depends on
            // the type and not on the file name.
            Assert.Equal(text, shell.IconIndex("b.txt", 0, 0));
            // Text, PNG, closed folder and open folder must give four different indices; the
            // open-icon flag alone must change the folder's index.
            Assert.Equal(4, new[] { text, png, folder, openFolder }.Distinct().Count());
        }

        [Fact]
        public void ShilOperateMapsFoldersAndRegisteredExtensionsToTheirIndices()
        {
            string extension = ".shellicons-test-" + Guid.NewGuid().ToString("N");
            Registry.ClassesRoot.CreateSubKey(extension).Close();
            try
            {
                var shell = new ShellIcons();
                var map = shell.SHIL_Operate();
                Assert.Equal(shell.IconIndex("Folder", FILE_ATTRIBUTE_DIRECTORY, 0), map["Folder"]);
                Assert.Equal(shell.IconIndex("Folder", FILE_ATTRIBUTE_DIRECTORY, SHGFI_OPENICON), map["FolderOpen"]);
                Assert.Equal(shell.IconIndex(extension, 0, 0), map[extension]);
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKey(extension);
            }
        }

        [Fact]
        public void GetImListHandleFillsTheHandleProperties()
        {
            var shell = new ShellIcons();
            // The lambda reads the properties again on each call, so the same code gives the
            // values before and after the fetch.
            Func<IntPtr[]> handles = () => new[] { shell.LargeImageListHandle, shell.SmallImageListHandle,
                shell.ExtraLargeImageListHandle, shell.SysSmallImageListHandle, shell.JumboImageListHandle };
            Assert.All(handles(), handle => Assert.Equal(IntPtr.Zero, handle));

            shell.GetImListHandle();

            // A jumbo list is expected only when the OS major version is above 5. Otherwise only
            // the first four handles must be non-zero, and the jumbo handle must stay zero.
            bool jumbo = Environment.OSVersion.Version.Major > 5;
            var fetched = handles().Take(jumbo ? 5 : 4).ToArray();
            Assert.DoesNotContain(IntPtr.Zero, fetched);
            Assert.Equal(fetched.Length, fetched.Distinct().Count());
            Assert.Equal(jumbo, shell.JumboImageListHandle != IntPtr.Zero);
        }

        [Fact]
        public void GetIconAtGivesTheListsSizeAndNullForAnUnknownIndex()
        {
            var shell = new ShellIcons();
            shell.GetImListHandle();
            int text = shell.IconIndex("a.txt", 0, 0);
            // On the same version split, the jumbo list holds 256-pixel icons, or 48-pixel icons
            // where the jumbo size falls back.
            int jumbo = Environment.OSVersion.Version.Major > 5 ? 256 : 48;

            Assert.Equal(new Size(16, 16), shell.GetIconAt(text, ShellIcons.IconSize.SHIL_SMALL).Size);
            Assert.Equal(new Size(32, 32), shell.GetIconAt(text, ShellIcons.IconSize.SHIL_LARGE).Size);
            Assert.Equal(new Size(48, 48), shell.GetIconAt(text, ShellIcons.IconSize.SHIL_EXTRALARGE).Size);
            Assert.Equal(new Size(jumbo, jumbo), shell.GetIconAt(text, ShellIcons.IconSize.SHIL_JUMBO).Size);
            // An index past the end of the list gives null rather than throwing.
            Assert.Null(shell.GetIconAt(int.MaxValue, ShellIcons.IconSize.SHIL_LARGE));
        }

        [Fact]
        public void GetIconAtThreadGivesAFilesIconInOneCall()
        {
            // The static call needs no instance and no earlier GetImListHandle; it resolves the
            // name and fetches the icon in one step.
            Icon icon = ShellIcons.GetIconAtThread("a.txt", 0, 0, ShellIcons.IconSize.SHIL_LARGE);
            Assert.Equal(new Size(32, 32), icon.Size);
        }

        [Fact]
        public void ViewsKeepTheAttachedImageList()
        {
            var shell = new ShellIcons();
            shell.GetImListHandle();
            IntPtr small = shell.SmallImageListHandle;

            using (var listView = new ListView())
            {
                var LVSIL_SMALL = (IntPtr)ShellIcons.lvMessage.LVSIL_SMALL;
                ShellIcons.SetListViewImageList(listView, small, LVSIL_SMALL);
                // LVM_SETIMAGELIST returns the list it replaces. Setting the large list must
                // therefore return the small handle, which shows the earlier call really attached
                // it.
                Assert.Equal(small, ShellIcons.SendMessage(listView, (int)ShellIcons.lvMessage.LVM_SETIMAGELIST, LVSIL_SMALL, shell.LargeImageListHandle));
            }
            using (var treeView = new TreeView())
            {
                var TVSIL_NORMAL = (IntPtr)ShellIcons.wparam.TVSIL_NORMAL;
                ShellIcons.SetTreeViewImageList(treeView, small, TVSIL_NORMAL);
                // The library sends to a TreeView only through its private SendMessage import.
                MethodInfo sendMessage = typeof(ShellIcons).GetMethod("SendMessage", BindingFlags.NonPublic | BindingFlags.Static);
                // As with the ListView, the returned previous list must be the small handle set
                // just before.
                Assert.Equal(small, sendMessage.Invoke(null, new object[] { treeView.Handle, (int)ShellIcons.wparam.TVM_SETIMAGELIST, TVSIL_NORMAL, shell.LargeImageListHandle }));
            }
        }

        [Fact]
        public void GetIcoReadsAnImageFileAndThrowsOnOtherFiles()
        {
            string text = Path.GetTempFileName();
            // The PNG path sits beside the temp file, so both are deleted in the finally block.
            string png = Path.ChangeExtension(text, ".png");
            try
            {
                using (var bitmap = new Bitmap(24, 20))
                    bitmap.Save(png, ImageFormat.Png);
                File.WriteAllText(text, "no image here");

                Assert.Equal(new Size(24, 20), ShellIcons.GetIco(png).Size);
                // A file with text content and no image must make GetIco throw.
                Assert.ThrowsAny<Exception>(() => ShellIcons.GetIco(text));
            }
            finally
            {
                File.Delete(png);
                File.Delete(text);
            }
        }

        [Fact]
        public void GetVolumeSerialNoIsTheLowHalfOfTheFileSystemId()
        {
            var stat = Process.Start(new ProcessStartInfo("stat", "-f -c %i /") { RedirectStandardOutput = true, UseShellExecute = false });
            string id = stat.StandardOutput.ReadToEnd().Trim();
            stat.WaitForExit();
            // Keeps the last 8 hex digits of the id, drops leading zeros and upper-cases them. For
            // example, "1a2b3c4d0e6f7081" becomes "0e6f7081" and then "E6F7081".
            string low = id.Substring(Math.Max(0, id.Length - 8)).TrimStart('0').ToUpperInvariant();

            Assert.Equal(low == "" ? "0" : low, ShellIcons.GetVolumeSerialNo("/"));
            // A path that does not exist gives "0", the same text as an all-zero id.
            Assert.Equal("0", ShellIcons.GetVolumeSerialNo("/no/such/path-" + Guid.NewGuid().ToString("N")));
        }
    }
}
