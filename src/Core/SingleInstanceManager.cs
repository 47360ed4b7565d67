/*
 * Stops a second copy of the application from running by taking a named system mutex in Awake. The
 * first process to create the mutex owns it and releases it when the component is destroyed or the
 * app quits. A later process finds the mutex already exists, shows a blocking Windows message box
 * and quits. The mutex name depends on the executable name: copies whose name contains "Lite"
 * exclude only each other, and all other copies share one name.
 */
using UnityEngine;
using System;
using System.Threading;
using System.IO;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// 単一インスタンス管理（二重起動防止）
    /// Mutexを使用して、既に起動している場合は終了する
    /// </summary>
    public class SingleInstanceManager : MonoBehaviour
    {
        private static Mutex _mutex;
        /// <summary>
        /// Static so the release check sees the outcome of Awake; it stays false in a second
        /// instance, which therefore never releases a mutex it does not hold.
        /// </summary>
        private static bool _isFirstInstance = false;

        /// <summary>
        /// 実行ファイル名に基づいてMutex名を決定
        /// </summary>
        private static string GetMutexName()
        {
            // Any failure reading the process's main module falls through to the shared name.
            try
            {
                // 実行ファイル名を取得
                string exeName = Path.GetFileNameWithoutExtension(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                
                UnityEngine.Debug.Log($"[SingleInstance] Executable name: {exeName}");
                
                // Lite版の場合
                if (exeName.Contains("_Lite") || exeName.Contains("Lite"))
                {
                    UnityEngine.Debug.Log("[SingleInstance] Detected Lite version");
                    // The Global\ prefix puts the mutex in the machine-wide namespace, so it also
                    // detects a copy running in another user session.
                    return "Global\\DOUGA_Lite_SingleInstance_2026";
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[SingleInstance] Error detecting executable: {e.Message}");
            }

            // それ以外（Full版・Neko版・開発環境）は同一Mutexを使用
            UnityEngine.Debug.Log("[SingleInstance] Using shared mutex for standard versions");
            return "Global\\DOUGA_EvveRel_SharedInstance_2026";
        }

        void Awake()
        {
            try
            {
                string mutexName = GetMutexName();
                
                UnityEngine.Debug.Log($"[SingleInstance] Using mutex name: {mutexName}");

                // Mutexの作成を試みる（既に存在する場合はfalseが返る）
                _mutex = new Mutex(true, mutexName, out _isFirstInstance);

                // When the name is new, the constructor creates the mutex and takes ownership;
                // when it already exists, the out flag is false and this process owns nothing.
                if (!_isFirstInstance)
                {
                    // 既に起動している場合
                    UnityEngine.Debug.LogWarning("[SingleInstance] Another instance is already running. Exiting.");
                    
                    // メッセージボックスを表示
                    ShowAlreadyRunningDialog();
                    
                    // アプリケーション終了
                    Application.Quit();
                    // MessageBox blocks until the dialog is dismissed, so the quit request follows
                    // the user's click; inside the Unity editor, Application.Quit is ignored.
                    return;
                }
                else
                {
                    UnityEngine.Debug.Log("[SingleInstance] First instance detected. Application starting normally.");
                }
            }
            catch (Exception e)
            {
                // When creation throws, the out flag is never set, so the app keeps running as if
                // no other copy existed and nothing is released later.
                UnityEngine.Debug.LogError($"[SingleInstance] Error creating mutex: {e.Message}");
            }

            // This component shares the main view's GameObject (RequireComponent), so it is not
            // kept across scene loads: a reload (F12) destroys it, releasing the mutex, and the
            // rebuilt scene takes the mutex again.
        }

        void OnApplicationQuit()
        {
            ReleaseMutex();
        }

        void OnDestroy()
        {
            ReleaseMutex();
        }

        /// <summary>
        /// Mutexの解放
        /// </summary>
        private void ReleaseMutex()
        {
            // Quit and destroy both call this; the first call nulls _mutex, so the second call
            // does nothing.
            if (_isFirstInstance && _mutex != null)
            {
                try
                {
                    // ReleaseMutex throws unless the calling thread owns the mutex; Awake and
                    // these Unity callbacks run on the main thread, which took ownership.
                    _mutex.ReleaseMutex();
                    _mutex.Dispose();
                    _mutex = null;
                    UnityEngine.Debug.Log("[SingleInstance] Mutex released.");
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError($"[SingleInstance] Error releasing mutex: {e.Message}");
                }
            }
        }

        /// <summary>
        /// 既に起動中の場合のダイアログ表示
        /// </summary>
        private void ShowAlreadyRunningDialog()
        {
            try
            {
                string message = "DOUGA is already running.\n\nPlease close the existing instance before starting a new one.";
                string caption = "Application Already Running";

                // Windows MessageBox API を使用
                NativeMessageBox.Show(message, caption, 0x00000030); // MB_ICONWARNING
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[SingleInstance] Error showing dialog: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Windows MessageBox のネイティブ呼び出し
    /// </summary>
    internal static class NativeMessageBox
    {
        /// <summary>
        /// The Unicode character set passes both strings as UTF-16 to the wide-character entry
        /// point.
        /// </summary>
        [System.Runtime.InteropServices.DllImport( 
            "user32.dll", EntryPoint="MessageBox", CharSet=System.Runtime.InteropServices.CharSet.Unicode )]
        private static extern int MessageBox(System.IntPtr hWnd, string text, string caption, uint type);
        
        public static void Show(string text, string caption, uint type)
        {
            // A zero window handle gives the box no owner window.
            MessageBox(System.IntPtr.Zero, text, caption, type);
        }
    }
}
