/*
 * Wraps the Windows shell icon APIs. SHGetFileInfo maps a file name or extension to an index in
 * the system image list. SHGetImageList (shell32 ordinal 727) fetches that list for a given size,
 * both as an IImageList COM object and as a raw handle, and IImageList.GetIcon turns an index into
 * a managed Icon. For instance use, the constructor initializes COM, GetImListHandle (also called
 * by SHIL_Operate) caches the five lists and handles, the handles are attached to a ListView or
 * TreeView by message, and GetIconAt reads icons from the cached lists. GetIconAtThread runs the
 * whole chain in one static call with no cached state, and the remaining helpers read registry
 * extensions, type names, volume serials and embedded icons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ShellIcons
{
    /// <summary>
    /// Holds cached COM image lists and their handles per icon size; instance methods that read
    /// them depend on GetImListHandle having run first.
    /// </summary>
    public class ShellIcons
    {
        /// <summary>
        /// SHGetFileInfo flags, combined with bitwise OR; SHGFI_LARGEICON is 0, so large is what
        /// you get when no size bit is set.
        /// </summary>
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_LARGEICON = 0x0;
        private const uint SHGFI_SMALLICON = 0x1;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint SHGFI_TYPENAME = 0x400;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const int SHGFI_OPENICON = 0x2;
        /// <summary>
        /// Image list selectors for SHGetImageList, with the same values as the IconSize enum.
        /// </summary>
        private const int SHIL_LARGE = 0x0;
        private const int SHIL_SMALL = 0x1;
        private const int SHIL_EXTRALARGE = 0x2;
        private const int SHIL_SYSSMALL = 0x3;
        private const int SHIL_JUMBO = 0x4;
        /// <summary>
        /// Message ids are offsets from each control's base: LVM_SETIMAGELIST is 0x1000 + 3 =
        /// 0x1003 and TVM_SETIMAGELIST is 0x1100 + 9 = 0x1109.
        /// </summary>
        private const int LVM_FIRST = 0x1000;
        private const int LVM_SETIMAGELIST = LVM_FIRST + 3;
        /// <summary>
        /// wParam values naming which of the ListView's image lists a LVM_SETIMAGELIST message
        /// replaces.
        /// </summary>
        private const int LVSIL_NORMAL = 0x0;
        private const int LVSIL_SMALL = 0x1;
        private const int LVSIL_STATE = 0x2;
        private const int TV_FIRST = 0x1100;
        private const int TVM_SETIMAGELIST = TV_FIRST + 9;
        private const int TVSIL_NORMAL = 0x0;
        private const int TVSIL_STATE = 0x2;
        /// <summary>
        /// Makes SHGetFileInfo fill iIcon with an index into the system image list instead of
        /// creating an icon handle.
        /// </summary>
        private const int SHGFI_SYSICONINDEX = 0x4000;

        //Begin Shell apis
        [DllImport("shell32.dll", EntryPoint = "#727")]
        private static extern IntPtr SHGetImageList(int iImageList, ref Guid riid, out IImageList ppv);

        /// <summary>
        /// Same ordinal-727 export as SHGetImageList, declared a second time so the out value comes
        /// back as a raw image-list handle that can be sent in window messages.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "#727")]
        private static extern int SHGetImageListHandle(int iImageList, ref Guid riid, ref IntPtr handle);

        /// <summary>
        /// Raw overload; the public SendMessage(ListView, ...) below forwards to it with the
        /// control's window handle.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Auto)]
        extern private static IntPtr SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// With SHGFI_USEFILEATTRIBUTES the path need not exist: the shell works from the name's
        /// extension and the dwFileAttributes passed in, without touching the disk.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, int cbSizeFileInfo, uint uFlags);
        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(IntPtr pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, int cbFileInfo, uint uFlags);

        /// <summary>
        /// Called from the constructor so COM is initialized on the constructing thread before
        /// IImageList methods are called there; the returned HRESULT is not examined.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CoInitialize(IntPtr pvReserved);
        /// <summary>
        /// 关闭打开的对象句柄
        /// 所有在调用process服务内创建的对象句柄
        /// 在调用进程终止之前都应该关闭
        /// 如果应用程序不能关闭对象句柄，就会出现资源泄漏。
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Fills handles for the icon at nIconIndex of an exe, dll or ico file; the caller owns
        /// them and must free each with DestroyIcon, as GetIco does.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern int ExtractIconEx(string stExeFileName, int nIconIndex, ref IntPtr phiconLarge, ref IntPtr phiconSmall, int nIcons);
        /// <summary>
        /// CharSet = CharSet.Auto -->按平台自动选择编码
        /// SetLastError = true -->从 GetLastError 方法取回设置了该标志的错误代码
        /// CallingConvention = CallingConvention.StdCall -->使用默认的StdCall调用约定
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        extern private static bool GetVolumeInformation(
            string RootPathName,
            StringBuilder VolumeNameBuffer,
            int VolumeNameSize,
            out uint VolumeSerialNumber,
            out uint MaximumComponentLength,
            out FileSystemFeature FileSystemFlags,
            StringBuilder FileSystemNameBuffer,
            int nFileSystemNameSize);

        /// <summary>
        /// Frees an unmanaged icon handle; GetManagedIcon calls it once the handle has been cloned
        /// into a managed Icon.
        /// </summary>
        [DllImport("user32")]
        public static extern int DestroyIcon(IntPtr hIcon);
        //End Shell apis

        public enum SHGetFileInfoConstants : uint
        {
            /// <summary>
            /// Values are bit flags and are ORed together before being cast to uint for
            /// SHGetFileInfo.
            /// </summary>
            SHGFI_ICON = 0x100,
            SHGFI_DISPLAYNAME = 0x200,
            SHGFI_TYPENAME = 0x400,
            SHGFI_ATTRIBUTES = 0x800,
            SHGFI_ICONLOCATION = 0x1000,
            SHGFI_EXETYPE = 0x2000,
            SHGFI_SYSICONINDEX = 0x4000,       // get system icon index 
            SHGFI_LINKOVERLAY = 0x8000,
            SHGFI_SELECTED = 0x00010000,
            SHGFI_ATTR_SPECIFIED = 0x00020000, // get only specified attributes
            SHGFI_LARGEICON = 0x0,             // get large icon
            SHGFI_SMALLICON = 0x1,             // get small icon
            SHGFI_OPENICON = 0x2,              // get open icon
            SHGFI_SHELLICONSIZE = 0x00000004,  // get shell size icon
            SHGFI_USEFILEATTRIBUTES = 0x10,    // use passed dwFileAttribute
            SHGFI_ADDOVERLAYS = 0x00000020,    // apply the appropriate overlays
            SHGFI_OVERLAYINDEX = 0x00000040,   // Get the index of the overlay
            /// <summary>
            /// This is a file attribute, not an SHGFI flag; it goes in dwFileAttributes, as when
            /// SHIL_Operate asks for the folder icon by the name "Folder".
            /// </summary>
            FILE_ATTRIBUTE_DIRECTORY = 0x00000010,
        }
        /// <summary>
        /// Flags that GetVolumeInformation writes to FileSystemFlags; they combine, so 0x3 means
        /// case-sensitive search plus case-preserved names.
        /// </summary>
        [Flags]
        public enum FileSystemFeature : uint
        {
            /// <summary>
            /// The file system supports case-sensitive file names.
            /// </summary>
            CaseSensitiveSearch = 0x00000001,

            /// <summary>
            /// The file system preserves the case of file names when it places a name on disk.
            /// </summary>
            CasePreservedNames = 0x00000002,

            /// <summary>
            /// The file system supports Unicode in file names as they appear on disk.
            /// </summary>
            UnicodeOnDisk = 0x00000004,

            /// <summary>
            /// The file system preserves and enforces ACLs. For example, NTFS preserves and enforces ACLs, and FAT does not.
            /// </summary>
            PersistentACLS = 0x00000008,

            /// <summary>
            /// The file system supports file-based compression.
            /// </summary>
            FileCompression = 0x00000010,

            /// <summary>
            /// The file system supports disk quotas.
            /// </summary>
            VolumeQuotas = 0x00000020,

            /// <summary>
            /// The file system supports sparse files.
            /// </summary>
            SupportsSparseFiles = 0x00000040,

            /// <summary>
            /// The file system supports re-parse points.
            /// </summary>
            SupportsReparsePoints = 0x00000080,

            /// <summary>
            /// The specified volume is a compressed volume, for example, a DoubleSpace volume.
            /// </summary>
            VolumeIsCompressed = 0x00008000,

            /// <summary>
            /// The file system supports object identifiers.
            /// </summary>
            SupportsObjectIDs = 0x00010000,

            /// <summary>
            /// The file system supports the Encrypted File System (EFS).
            /// </summary>
            SupportsEncryption = 0x00020000,

            /// <summary>
            /// The file system supports named streams.
            /// </summary>
            NamedStreams = 0x00040000,

            /// <summary>
            /// The specified volume is read-only.
            /// </summary>
            ReadOnlyVolume = 0x00080000,

            /// <summary>
            /// The volume supports a single sequential write.
            /// </summary>
            SequentialWriteOnce = 0x00100000,

            /// <summary>
            /// The volume supports transactions.
            /// </summary>
            SupportsTransactions = 0x00200000,
        }

        /// <summary>
        /// GetIconAt and GetIconAtThread pass ILD_TRANSPARENT to GetIcon so the extracted icon
        /// keeps its transparency mask.
        /// </summary>
        public enum ImageListDrawItemConstants
        {
            ILD_NORMAL = 0x0,
            ILD_TRANSPARENT = 0x1,
            ILD_BLEND25 = 0x2,
            ILD_SELECTED = 0x4,
            ILD_MASK = 0x10,
            ILD_IMAGE = 0x20,
            ILD_ROP = 0x40,
            ILD_PRESERVEALPHA = 0x1000,
            ILD_SCALE = 0x2000,
            ILD_DPISCALE = 0x4000
        }

        /// <summary>
        /// Each value is cast to int and passed directly as the SHGetImageList selector; SHIL_JUMBO
        /// is requested only when the OS major version is above 5.
        /// </summary>
        public enum IconSize : uint
        {
            SHIL_LARGE = 0x0,
            SHIL_SMALL = 0x1,
            SHIL_EXTRALARGE = 0x2,
            SHIL_SYSSMALL = 0x3,
            SHIL_JUMBO = 0x4,
        }

        /// <summary>
        /// SetTreeViewImageList takes TVM_SETIMAGELIST from here; the numbers are the same as the
        /// private constants above.
        /// </summary>
        public enum wparam
        {
            LVM_FIRST = 0x1000,
            LVM_SETIMAGELIST = LVM_FIRST + 3,

            LVSIL_NORMAL = 0x0,
            LVSIL_SMALL = 0x1,
            LVSIL_STATE = 0x2,

            TV_FIRST = 0x1100,
            TVM_SETIMAGELIST = TV_FIRST + 9,
            TVSIL_NORMAL = 0x0,
            TVSIL_STATE = 0x2
        }

        /// <summary>
        /// LVM_SETCOLUMNWIDTH is 0x1000 + 30 = 0x101E; LVSCW_AUTOSIZE (-1) and
        /// LVSCW_AUTOSIZE_USEHEADER (-2) go in lParam as the width, to size a column to its content
        /// or to its header.
        /// </summary>
        public enum lvMessage
        {
            LVM_FIRST = 0x1000,
            LVM_SETIMAGELIST = LVM_FIRST + 3,
            LVM_SETCOLUMNWIDTH = LVM_FIRST + 30,

            LVSIL_NORMAL = 0x0,
            LVSIL_SMALL = 0x1,
            LVSIL_STATE = 0x2,

            LVSCW_AUTOSIZE = -1,
            LVSCW_AUTOSIZE_USEHEADER = -2,

            TV_FIRST = 0x1100,
            TVM_SETIMAGELIST = TV_FIRST + 9,
            TVSIL_NORMAL = 0x0,
            TVSIL_STATE = 0x2
        }

        /// <summary>
        /// Layout must match the native structure: SizeConst 260 and 80 fix the inline buffer
        /// lengths, and Marshal.SizeOf(shinfo) passed as the size argument reports that layout to
        /// the shell. Only the fields matching the requested flags are filled.
        /// </summary>
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            /// <summary>
            /// With SHGFI_SYSICONINDEX this is an index into the system image list; the same index
            /// selects the same icon in every size of list returned by SHGetImageList.
            /// </summary>
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        /// <summary>
        /// The GUID is the image-list interface ID; every iidImageList built in this class must use
        /// the same string.
        /// COM calls go by vtable slot, not by name, so these methods must stay in exactly this
        /// order, unused ones included. PreserveSig returns the HRESULT as an int instead of
        /// throwing.
        /// </summary>
        [ComImport()]
        [Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IImageList
        {
            [PreserveSig]
            int Add(IntPtr hbmImage, IntPtr hbmMask, ref int pi);

            [PreserveSig]
            int ReplaceIcon(int i, IntPtr hicon, ref int pi);

            [PreserveSig]
            int SetOverlayImage(int iImage, int iOverlay);

            [PreserveSig]
            int Replace(int i, IntPtr hbmImage, IntPtr hbmMask);

            [PreserveSig]
            int AddMasked(IntPtr hbmImage, int crMask, ref int pi);

            [PreserveSig]
            int Draw(ref IMAGELISTDRAWPARAMS pimldp);

            [PreserveSig]
            int Remove(int i);

            /// <summary>
            /// Creates a new icon handle for image i; the caller owns it and must free it with
            /// DestroyIcon, which GetManagedIcon does.
            /// </summary>
            [PreserveSig]
            int GetIcon(int i, int flags, ref IntPtr picon);

            [PreserveSig]
            int GetImageInfo(int i, ref IMAGEINFO pImageInfo);

            [PreserveSig]
            int Copy(int iDst, IImageList punkSrc, int iSrc, int uFlags);

            [PreserveSig]
            int Merge(int i1, IImageList punk2, int i2, int dx, int dy, ref Guid riid, ref IntPtr ppv);

            [PreserveSig]
            int Clone(ref Guid riid, ref IntPtr ppv);

            [PreserveSig]
            int GetImageRect(int i, ref Rectangle prc);

            [PreserveSig]
            int GetIconSize(ref int cx, ref int cy);

            [PreserveSig]
            int SetIconSize(int cx, int cy);

            [PreserveSig]
            int GetImageCount(ref int pi);

            [PreserveSig]
            int SetImageCount(int uNewCount);

            [PreserveSig]
            int SetBkColor(int clrBk, ref int pclr);

            [PreserveSig]
            int GetBkColor(ref int pclr);

            [PreserveSig]
            int BeginDrag(int iTrack, int dxHotspot, int dyHotspot);

            [PreserveSig]
            int EndDrag();

            [PreserveSig]
            int DragEnter(IntPtr hwndLock, int x, int y);

            [PreserveSig]
            int DragLeave(IntPtr hwndLock);

            [PreserveSig]
            int DragMove(int x, int y);

            [PreserveSig]
            int SetDragCursorImage(ref IImageList punk, int iDrag, int dxHotspot, int dyHotspot);

            [PreserveSig]
            int DragShowNolock(int fShow);

            [PreserveSig]
            int GetDragImage(ref Point ppt, ref Point pptHotspot, ref Guid riid, ref IntPtr ppv);

            [PreserveSig]
            int GetItemFlags(int i, ref int dwFlags);

            [PreserveSig]
            int GetOverlayImage(int iOverlay, ref int piIndex);
        };

        // The signature of IImageList::Draw
        [StructLayout(LayoutKind.Sequential)]
        private struct IMAGELISTDRAWPARAMS
        {
            /// <summary>
            /// Must hold the size of this structure before it is passed to Draw.
            /// </summary>
            public int cbSize;
            public IntPtr himl;
            public int i;
            public IntPtr hdcDst;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public int xBitmap;    // x offset from the upperleft of bitmap
            public int yBitmap;    // y offset from the upperleft of bitmap
            public int rgbBk;
            public int rgbFg;
            public int fStyle;
            public int dwRop;
            public int fState;
            public int Frame;
            public int crEffect;
        };

        // The IMAGEINFO structure
        [StructLayout(LayoutKind.Sequential)]
        private struct IMAGEINFO
        {
            public IntPtr hbmImage;
            public IntPtr hbmMask;
            public int Unused1;
            public int Unused2;
            public Rectangle rcImage;
        };

        /// <summary>
        /// COM image lists per size, filled by GetImListHandle and read by GetIconAt. They stay
        /// null until GetImListHandle runs, and Jumboiml stays null when the OS major version is 5
        /// or lower.
        /// </summary>
        private IImageList Largeiml;
        private IImageList Smalliml;
        private IImageList Extralargeiml;
        private IImageList Jumboiml;
        private IImageList syssmalliml;

        //相当于c里自定义变量
        private IntPtr LargeHandle;
        /// <summary>
        /// Raw image-list handles for the same lists, exposed through the properties for ListView
        /// and TreeView messages.
        /// </summary>
        private IntPtr SmallHandle;
        private IntPtr ExtralargeHandle;
        private IntPtr JumboHandle;
        private IntPtr syssmallHandle;

        //构造函数
        public ShellIcons()
        {
            // Starting at zero means the handle properties return IntPtr.Zero if they are read
            // before GetImListHandle runs.
            LargeHandle = IntPtr.Zero;
            SmallHandle = IntPtr.Zero;
            ExtralargeHandle = IntPtr.Zero;
            JumboHandle = IntPtr.Zero;
            syssmallHandle = IntPtr.Zero;
            CoInitialize(IntPtr.Zero);
        }

        /// <summary>
        /// 列出系统中所有文件扩展名
        /// </summary>
        public List<string> ListExtensions()
        {
            List<string> aList = new List<string>();
            // Each subkey of HKEY_CLASSES_ROOT whose name starts with a dot is a file extension
            // key such as ".txt"; other names, such as ProgIDs, are skipped.
            foreach (string subKeyName in Registry.ClassesRoot.GetSubKeyNames())
            {
                if (subKeyName.StartsWith("."))
                {
                    // Names keep their leading dot and registry spelling; registry subkey names
                    // are unique, so the list holds no duplicates.
                    aList.Add(subKeyName);
                }
            }
            return aList;
        }

        //目的是：获得文件扩展名和DefaultIcon
        public Dictionary<string, int> SHIL_Operate()
        {
            // Caches the lists and handles first, so the indices collected here can be shown
            // through LargeImageListHandle and the other handle properties.
            GetImListHandle();

            List<string> extensionList = ListExtensions();
            Dictionary<string, int> aDict = new Dictionary<string, int>();

            // A single SHFILEINFO is reused for every call below; each call overwrites iIcon
            // before it is read.
            SHFILEINFO shinfo = new SHFILEINFO();

            // "Folder" need not exist: the directory attribute together with USEFILEATTRIBUTES
            // makes the shell return the closed-folder icon index.
            SHGetFileInfo("Folder", (uint)SHGetFileInfoConstants.FILE_ATTRIBUTE_DIRECTORY,
                ref shinfo, Marshal.SizeOf(shinfo), (uint)(SHGetFileInfoConstants.SHGFI_SYSICONINDEX | SHGetFileInfoConstants.SHGFI_USEFILEATTRIBUTES));
            // "Folder" and "FolderOpen" cannot collide with the extension keys, which all start
            // with a dot; Dictionary.Add would throw on a duplicate key.
            aDict.Add("Folder", shinfo.iIcon);

            // Adding SHGFI_OPENICON asks for the open-folder image instead of the closed one.
            SHGetFileInfo("Folder", (uint)SHGetFileInfoConstants.FILE_ATTRIBUTE_DIRECTORY, ref shinfo, Marshal.SizeOf(shinfo), (uint)(SHGetFileInfoConstants.SHGFI_SYSICONINDEX | SHGetFileInfoConstants.SHGFI_USEFILEATTRIBUTES | SHGetFileInfoConstants.SHGFI_OPENICON));
            aDict.Add("FolderOpen", shinfo.iIcon);

            foreach (string currExt in extensionList)
            {
                // With attributes 0 and USEFILEATTRIBUTES, the icon is resolved from the extension
                // alone, so ".txt" yields the index of the text-file icon without any file being
                // read.
                SHGetFileInfo(currExt, 0, ref shinfo, Marshal.SizeOf(shinfo),
                (uint)(SHGetFileInfoConstants.SHGFI_SYSICONINDEX | SHGetFileInfoConstants.SHGFI_USEFILEATTRIBUTES));

                // The result maps names to system image list indices, such as {"Folder": a,
                // "FolderOpen": b, ".txt": c}; an item whose ImageIndex is set to c then shows
                // that icon once the list is attached.
                aDict.Add(currExt, shinfo.iIcon);
            }
            return aDict;
        }

        //设置ListView的图像列表
        public static void SetListViewImageList(ListView listView, IntPtr ImgListHandle, IntPtr wParam)
        {
            // wParam picks which ListView list is replaced (LVSIL_NORMAL 0 for large icons,
            // LVSIL_SMALL 1 for small icons, LVSIL_STATE 2), and lParam is the image-list handle,
            // for example SmallImageListHandle for details view.
            SendMessage(listView.Handle, (int)lvMessage.LVM_SETIMAGELIST, wParam, ImgListHandle);
        }

        //利用Windows api 向ListView发送消息
        public static IntPtr SendMessage(ListView lView, int lvMessage, IntPtr wParam, IntPtr lParam)
        {
            return SendMessage(lView.Handle, lvMessage, wParam, lParam);
        }

        //设置TreeView的图像列表
        public static void SetTreeViewImageList(TreeView treeView, IntPtr ImgListHandle, IntPtr wParam)
        {
            // TVM_SETIMAGELIST is 0x1109; wParam is TVSIL_NORMAL (0) for item images or
            // TVSIL_STATE (2) for state images.
            SendMessage(treeView.Handle, (int)wparam.TVM_SETIMAGELIST, wParam, ImgListHandle);
        }

        //获取文件的类型归属
        public string GetFileTypeInfo(string pszFile)
        {
            SHFILEINFO shinfo = new SHFILEINFO();
            // SHGFI_TYPENAME fills szTypeName with the description the shell shows for the file
            // type; attributes 0 with USEFILEATTRIBUTES means only the name's extension is used
            // and the file need not exist.
            SHGetFileInfo(pszFile, 0, ref shinfo, Marshal.SizeOf(shinfo),
                (uint)(SHGetFileInfoConstants.SHGFI_TYPENAME | SHGetFileInfoConstants.SHGFI_USEFILEATTRIBUTES));
            return shinfo.szTypeName;
        }

        /// <summary>
        /// 返回的整数是相应系统交替图标数组的位置编号
        /// </summary>
        /// <param name="filename">文件名，可以是全路径文件名或扩展名</param>
        /// <param name="attributes">文件在文件系统的属性值</param>
        /// <param name="flags">标识符选项</param>
        public int IconIndex(string filename, uint attributes, uint flags)
        {
            SHFILEINFO shinfo = new SHFILEINFO();
            // These two flags are always ORed in, so callers may pass 0 for flags while any bits
            // they add are kept: IconIndex("a.txt", 0, 0) gives the .txt index, and IconIndex("x",
            // 0x10, 0x2) gives the open-folder index.
            flags |= (uint)(SHGetFileInfoConstants.SHGFI_SYSICONINDEX | SHGetFileInfoConstants.SHGFI_USEFILEATTRIBUTES);
            SHGetFileInfo(filename, attributes, ref shinfo, Marshal.SizeOf(shinfo), flags);
            return shinfo.iIcon;
        }

        public IntPtr GetImListHandle()
        {
            // Must be the IImageList interface ID, the same string as the interface's Guid
            // attribute, or the call returns no usable list.
            Guid iidImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");

            // Each size is fetched twice from the same export: once as a COM object for GetIcon
            // and once as a raw handle for window messages.
            IntPtr hresult = SHGetImageList((int)IconSize.SHIL_LARGE, ref iidImageList, out Largeiml);
            SHGetImageListHandle((int)IconSize.SHIL_LARGE, ref iidImageList, ref LargeHandle);

            hresult = SHGetImageList((int)IconSize.SHIL_SMALL, ref iidImageList, out Smalliml);
            SHGetImageListHandle((int)IconSize.SHIL_SMALL, ref iidImageList, ref SmallHandle);

            hresult = SHGetImageList((int)IconSize.SHIL_EXTRALARGE, ref iidImageList, out Extralargeiml);
            SHGetImageListHandle((int)IconSize.SHIL_EXTRALARGE, ref iidImageList, ref ExtralargeHandle);

            hresult = SHGetImageList((int)IconSize.SHIL_SYSSMALL, ref iidImageList, out syssmalliml);
            SHGetImageListHandle((int)IconSize.SHIL_SYSSMALL, ref iidImageList, ref syssmallHandle);

            // Jumbo lists exist only on systems reporting major version 6 or higher; on older ones
            // Jumboiml stays null and JumboHandle stays zero.
            if (Environment.OSVersion.Version.Major > 5)
            {
                hresult = SHGetImageList((int)IconSize.SHIL_JUMBO, ref iidImageList, out Jumboiml);
                SHGetImageListHandle((int)IconSize.SHIL_JUMBO, ref iidImageList, ref JumboHandle);
            }

            // Only the HRESULT of the last SHGetImageList call is returned (the jumbo one when it
            // was requested, otherwise SHIL_SYSSMALL), carried in an IntPtr; 0 means success.
            return hresult;
        }

        /// <summary>
        /// This readonly property provides the handle of large image list in the current state.
        /// </summary>
        public IntPtr LargeImageListHandle
        {
            get
            {
                return LargeHandle;
            }
        }

        /// <summary>
        /// This readonly property provides the handle of small image list.
        /// </summary>
        public IntPtr SmallImageListHandle
        {
            get
            {
                return SmallHandle;
            }
        }

        /// <summary>
        /// This readonly property provides the handle of extra large image list.
        /// </summary>
        public IntPtr ExtraLargeImageListHandle
        {
            get
            {
                return ExtralargeHandle;
            }
        }

        /// <summary>
        /// This readonly property provides the handle of jumbo image list.
        /// </summary>
        public IntPtr JumboImageListHandle
        {
            get
            {
                return JumboHandle;
            }
        }

        /// <summary>
        /// Handle of the SHIL_SYSSMALL list; it is zero until GetImListHandle runs.
        /// </summary>
        public IntPtr SysSmallImageListHandle
        {
            get
            {
                return syssmallHandle;
            }
        }

        /// <summary>
        /// System.drawing.Icon is a one dimension array
        /// </summary>
        public Icon GetIconAt(int index, IconSize size)
        {
            IntPtr hIcon = IntPtr.Zero;

            IImageList imlist = null;
            // Chooses a cached list by size; a value outside the five cases leaves imlist null.
            switch (size)
            {
                case IconSize.SHIL_SMALL:
                    imlist = Smalliml;
                    break;
                case IconSize.SHIL_LARGE:
                    imlist = Largeiml;
                    break;
                case IconSize.SHIL_EXTRALARGE:
                    imlist = Extralargeiml;
                    break;
                case IconSize.SHIL_JUMBO:
                    // Below major version 6 there is no jumbo list, so the extra-large list is
                    // used instead; because indices are shared across sizes, the same index still
                    // selects the right icon.
                    if (Environment.OSVersion.Version.Major < 6)
                    {
                        imlist = Extralargeiml;
                    }
                    else
                    {
                        imlist = Jumboiml;
                    }
                    break;
                case IconSize.SHIL_SYSSMALL:
                    imlist = syssmalliml;
                    break;
            }
            // If GetImListHandle has not run, imlist is null and this call throws; the exception
            // is shown in a message box and the method returns null. With PreserveSig, a failing
            // HRESULT does not throw and only leaves hIcon at zero.
            try
            {
                //从ilist的index处取得图标并赋值给hIcon
                imlist.GetIcon(index, (int)ImageListDrawItemConstants.ILD_TRANSPARENT, ref hIcon);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // A zero handle means GetIcon produced nothing, for example for an index past the end
            // of the list, so null is returned.
            if (hIcon != IntPtr.Zero)
            {
                //引用hIcon将其转换成icon
                return GetManagedIcon(hIcon);
            }
            else
                return null;
        }

        /// <summary>
        /// 将系统图标句柄转换成Icon类型
        /// </summary>
        private static Icon GetManagedIcon(IntPtr pointer)
        {
            //Returns a System.Drawing.Icon representing the icon associated with a specified window handle.
            Icon tmp = (Icon)Icon.FromHandle(pointer).Clone();
            //free the unmanaged icon
            DestroyIcon(pointer);

            // Icon.FromHandle does not own the handle, while the clone owns its own copy, so tmp
            // stays valid after DestroyIcon has freed the original.
            return tmp;
        }

        /// <summary>
        /// Reads the volume serial with GetVolumeInformation and formats it as uppercase hex
        /// without padding, so 0x1A2B3C4D gives "1A2B3C4D" and 0x00AB12CD gives "AB12CD"; volume
        /// must be a root path with a trailing backslash, such as C:\.
        /// </summary>
        public static string GetVolumeSerialNo(string volume)
        {
            uint serialNumber, maxcomponentlength;
            // Each buffer has capacity 261 while 260 is passed as its size, which leaves room for
            // the terminating null.
            StringBuilder volumename = new StringBuilder(261);
            StringBuilder filesystemname = new StringBuilder(261);
            FileSystemFeature flags;
            GetVolumeInformation(volume, volumename, 260, out serialNumber, out maxcomponentlength, out flags, filesystemname, 260);
            return serialNumber.ToString("X");
        }

        /// <summary>
        /// Returns the first icon (index 0) embedded in an exe, dll or ico file, converted to a
        /// Bitmap.
        /// </summary>
        public static Image GetIco(string path)
        {
            IntPtr hIconSmall = IntPtr.Zero;
            IntPtr hIconLarge = IntPtr.Zero;
            // Index 0 with nIcons 1 asks for one large and one small handle of the first icon.
            ExtractIconEx(path, 0, ref hIconLarge, ref hIconSmall, 1);
            // Only the large icon is used; the small one is released here.
            DestroyIcon(hIconSmall);

            // The using block disposes the managed Icon after ToBitmap copies its pixels into a
            // new Bitmap, which the caller owns.
            using (Icon icon = GetManagedIcon(hIconLarge))
                return icon.ToBitmap();
        }

        /*********************************************************************************
         * 这个方法主要是替代GetIconAt，主要是为了服务ListView的。
         * 都内嵌了SHGetFileInfo和SHGetImageList和SHGetImageListHandle
         * 调用一次输出一个图标
        *********************************************************************************/
        public static Icon GetIconAtThread(string filename, uint attributes, uint flags, IconSize size)
        {
            // Any exception is caught, shown in a message box and turned into a null return; a
            // zero icon handle also ends in null.
            try
            {
                SHFILEINFO shinfo = new SHFILEINFO();
                // Same flag handling as IconIndex, so the index points into the system image list
                // for this name and attributes.
                flags |= (uint)(SHGetFileInfoConstants.SHGFI_SYSICONINDEX | SHGetFileInfoConstants.SHGFI_USEFILEATTRIBUTES);
                SHGetFileInfo(filename, attributes, ref shinfo, Marshal.SizeOf(shinfo), flags);
                int iconIndex = shinfo.iIcon;

                Guid iidImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");
                IntPtr hIcon = IntPtr.Zero;
                IntPtr imageListHandle = IntPtr.Zero;

                // Nothing is cached here: each call fetches the list for the requested size again,
                // so this static method needs neither an instance nor a prior GetImListHandle
                // call.
                IImageList imageList = null;
                switch (size)
                {
                    case IconSize.SHIL_SMALL:
                        SHGetImageList((int)IconSize.SHIL_SMALL, ref iidImageList, out imageList);
                        SHGetImageListHandle((int)IconSize.SHIL_SMALL, ref iidImageList, ref imageListHandle);
                        break;
                    case IconSize.SHIL_LARGE:
                        SHGetImageList((int)IconSize.SHIL_LARGE, ref iidImageList, out imageList);
                        SHGetImageListHandle((int)IconSize.SHIL_LARGE, ref iidImageList, ref imageListHandle);
                        break;
                    case IconSize.SHIL_EXTRALARGE:
                        SHGetImageList((int)IconSize.SHIL_EXTRALARGE, ref iidImageList, out imageList);
                        SHGetImageListHandle((int)IconSize.SHIL_EXTRALARGE, ref iidImageList, ref imageListHandle);
                        break;
                    case IconSize.SHIL_JUMBO:
                        // Same fallback as GetIconAt: before major version 6 the extra-large list
                        // replaces the jumbo one.
                        if (Environment.OSVersion.Version.Major < 6)
                        {
                            SHGetImageList((int)IconSize.SHIL_EXTRALARGE, ref iidImageList, out imageList);
                            SHGetImageListHandle((int)IconSize.SHIL_EXTRALARGE, ref iidImageList, ref imageListHandle);
                        }
                        else
                        {
                            SHGetImageList((int)IconSize.SHIL_JUMBO, ref iidImageList, out imageList);
                            SHGetImageListHandle((int)IconSize.SHIL_JUMBO, ref iidImageList, ref imageListHandle);
                        }
                        break;
                    case IconSize.SHIL_SYSSMALL:
                        SHGetImageList((int)IconSize.SHIL_SYSSMALL, ref iidImageList, out imageList);
                        SHGetImageListHandle((int)IconSize.SHIL_SYSSMALL, ref iidImageList, ref imageListHandle);
                        break;
                }

                //把iconIndex位置的图标句柄传给hIcon
                imageList.GetIcon(iconIndex, (int)ImageListDrawItemConstants.ILD_TRANSPARENT, ref hIcon);

                // The handle from GetIcon is owned here and is freed inside GetManagedIcon once it
                // has been cloned.
                if (hIcon != IntPtr.Zero)
                {
                    return GetManagedIcon(hIcon);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return null;
        }
    }
}
