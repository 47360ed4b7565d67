/*
 * Shows the Windows shell folder picker, owned by the active window, and returns the chosen
 * folder's file-system path, or null on cancel or error. It frees both the display-name buffer it
 * allocates and the item ID list the shell returns.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// Windows 標準のフォルダ選択ダイアログを呼び出すヘルパー
    /// メインウィンドウと同じストリーム（C# メインスレッド）からの呼び出しを想定
    /// </summary>
    public class WindowsFolderBrowser
    {
        // フラグ: 公式ドキュメント https://learn.microsoft.com/en-us/windows/win32/api/shlobj_core/ns-shlobj_core-browseinfoa
        private const uint BIF_RETURNONLYFSDIRS = 0x0001;
        private const uint BIF_NEWDIALOGSTYLE = 0x0040;
        private const uint BIF_EDITBOX = 0x0010;
        /// <summary>
        /// Combines the new dialog style with an edit box where a path can be typed.
        /// </summary>
        private const uint BIF_USENEWUI = (BIF_NEWDIALOGSTYLE | BIF_EDITBOX);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lpbi);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);

        [DllImport("ole32.dll")]
        private static extern void CoTaskMemFree(IntPtr pv);

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        /// <summary>
        /// Field order and types must match the native structure exactly, because it is marshalled
        /// by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct BROWSEINFO
        {
            public IntPtr hwndOwner;
            public IntPtr pidlRoot;
            public IntPtr pszDisplayName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpszTitle;
            public uint ulFlags;
            public BrowseCallbackProc lpfn;
            public IntPtr lParam;
            public int iImage;
        }

        private delegate int BrowseCallbackProc(IntPtr hwnd, uint uMsg, IntPtr lp, IntPtr pData);

        public static string OpenFolderBrowser(string title)
        {
            IntPtr pidl = IntPtr.Zero;
            IntPtr pszDisplayName = IntPtr.Zero;
            
            try
            {
                // 260 characters, the classic maximum path length, at the marshalling character
                // width.
                pszDisplayName = Marshal.AllocHGlobal(260 * Marshal.SystemDefaultCharSize);
                
                BROWSEINFO bi = new BROWSEINFO
                {
                    lpszTitle = title,
                    ulFlags = BIF_RETURNONLYFSDIRS | BIF_USENEWUI,
                    hwndOwner = GetActiveWindow(),
                    pszDisplayName = pszDisplayName
                };

                pidl = SHBrowseForFolder(ref bi);
                // SHBrowseForFolder returns zero when the dialog is cancelled.
                if (pidl != IntPtr.Zero)
                {
                    StringBuilder path = new StringBuilder(260);
                    // Returns false for an item with no file-system path; the list is still freed
                    // and null is returned.
                    if (SHGetPathFromIDList(pidl, path))
                    {
                        // The ID list comes from the shell's task allocator, so CoTaskMemFree
                        // releases it.
                        CoTaskMemFree(pidl);
                        return path.ToString();
                    }
                    CoTaskMemFree(pidl);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[WindowsFolderBrowser] Error: {e.Message}");
            }
            finally
            {
                if (pszDisplayName != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pszDisplayName);
                }
            }
            
            return null;
        }
    }
}
