/*
 * Opens the Windows Share panel for files named on the command line, anchored to an invisible
 * window at a given screen point. Main checks the arguments and keeps only existing paths. It
 * opens those paths as StorageFile objects on an MTA thread, then starts an STA thread for Run.
 * Run shows a transparent layered anchor window, gets the DataTransferManager for it through the
 * interop interface of its activation factory, attaches OnDataRequested and opens the panel.
 * Static fields carry state between these steps, and the outcome is printed as ANCHOR, WAIT and
 * RESULT lines with exit code 0, 1 or 2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using System.Drawing;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace ClawShareHelper
{
    // Invokes the Windows Share panel (WinRT DataTransferManager) for the
    // given files, anchored on a small window placed at the given point.
    //
    // GetForWindow needs a VISIBLE window of our process, so the anchor
    // window is shown there (transparent, no taskbar entry).
    internal static class Program
    {
        // DataTransferManager IID
        static readonly Guid DtmIid = new Guid(0xA5CAEE9B, 0x8708, 0x49D1, 0x8D, 0x36, 0x67, 0xD2, 0x5A, 0x8D, 0xA0, 0x0C);

        /// <summary>
        /// Because this is an IUnknown-based COM interface, the declared method order sets the
        /// vtable slots, so GetForWindow must stay first and ShowShareUIForWindow second.
        /// </summary>
        [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IDataTransferManagerInterop
        {
            /// <summary>
            /// Returns the manager bound to the given HWND; riid must be the DataTransferManager
            /// IID, which Run passes from DtmIid.
            /// </summary>
            DataTransferManager GetForWindow([In] IntPtr appWindow, [In] ref Guid riid);
            void ShowShareUIForWindow([In] IntPtr appWindow);
        }

        /// <summary>
        /// Returns an HRESULT, where a negative value means failure; on success the caller owns the
        /// factory pointer and Run releases it.
        /// </summary>
        [DllImport("api-ms-win-core-winrt-l1-1-0.dll")]
        static extern int RoGetActivationFactory(
            [MarshalAs(UnmanagedType.HString)] string activatableClassId,
            [In] ref Guid iid, out IntPtr factory);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /// <summary>
        /// Field order matches the Win32 RECT layout that GetWindowRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WinRect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hWnd, out WinRect rect);

        // Layered window with alpha 0: the anchor stays invisible
        const int GWL_EXSTYLE = -20, WS_EX_LAYERED = 0x00080000;
        /// <summary>
        /// Tells SetLayeredWindowAttributes to apply the alpha argument rather than a color key.
        /// </summary>
        const uint LWA_ALPHA = 0x00000002;

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint crKey, byte bAlpha, uint dwFlags);

        // "WxH" from CLAW_SHARE_ANCHOR_SIZE => anchor window size; unset/bad =>
        // 1x1 anchor
        static int _anchorW = 1, _anchorH = 1;

        /// <summary>
        /// Only two positive parts both above 1 are accepted, so "300x200" gives a 300x200 anchor,
        /// while "1x5", "300x" or "3x4x5" leave the 1x1 default.
        /// </summary>
        static void ReadAnchorSize()
        {
            try
            {
                string spec = Environment.GetEnvironmentVariable("CLAW_SHARE_ANCHOR_SIZE");
                if (string.IsNullOrEmpty(spec))
                {
                    return;
                }
                string[] parts = spec.Split('x', 'X');
                int w, h;
                if (parts.Length == 2 && int.TryParse(parts[0], out w)
                    && int.TryParse(parts[1], out h) && w > 1 && h > 1)
                {
                    _anchorW = w;
                    _anchorH = h;
                }
            }
            catch
            {
                // malformed env => legacy 1x1
            }
        }

        // phase markers for the RESULT line (why did it fail?)
        static string _phase = "init";
        /// <summary>
        /// Holds only paths that existed at startup, in argument order; Paths[0] is the fallback
        /// for both the title and the text content.
        /// </summary>
        static readonly List<string> Paths = new List<string>();
        /// <summary>
        /// Can be shorter than Paths when some opens fail, so its indexes do not line up with
        /// Paths.
        /// </summary>
        static readonly List<StorageFile> Preloaded = new List<StorageFile>();

        // Anchor: borderless window at the target point, no taskbar entry.
        sealed class AnchorForm : Form
        {
            public AnchorForm(int x, int y, int width, int height)
            {
                this.Text = "share";
                FormBorderStyle = FormBorderStyle.None;
                // Manual placement makes the form use Location instead of a default position.
                StartPosition = FormStartPosition.Manual;
                Location = new Point(x, y);
                if (width > 1 && height > 1)
                {
                    MinimumSize = new Size(1, 1);
                }
                Size = new Size(width, height);
                ShowInTaskbar = false;
            }
        }

        /// <summary>
        /// Expects x, y, title and at least one file, so fewer than four arguments is a usage error
        /// with exit code 2.
        /// </summary>
        static int Main(string[] args)
        {
            // Called before any window exists so anchor coordinates and the logged rectangle are
            // in physical pixels rather than DPI-scaled ones.
            SetProcessDPIAware();
            ReadAnchorSize();
            if (args.Length < 4)
            {
                Console.WriteLine("RESULT phase=usage error=need <x> <y> <title> <file> [file...]");
                return 2;
            }
            int anchorX, anchorY;
            if (!int.TryParse(args[0], out anchorX) || !int.TryParse(args[1], out anchorY))
            {
                Console.WriteLine("RESULT phase=usage error=bad-anchor");
                return 2;
            }
            _title = args[2];
            // Paths that do not exist are dropped without a message; only when none remain does
            // Main stop.
            for (int i = 3; i < args.Length; i++)
            {
                if (File.Exists(args[i]))
                {
                    Paths.Add(args[i]);
                }
            }
            if (Paths.Count == 0)
            {
                Console.WriteLine("RESULT phase=usage error=no-existing-file");
                return 2;
            }

            // Preload the storage files on an MTA thread before the STA
            // thread with the message loop starts.
            Thread loader = new Thread(PreloadFiles);
            loader.SetApartmentState(ApartmentState.MTA);
            loader.Start();
            // Joining here guarantees Preloaded is complete before the STA thread reads it.
            loader.Join();
            // For example, two of three files opened gives "preloaded=2" in later RESULT lines.
            _phase = "preloaded=" + Preloaded.Count;

            int exitCode = 1;
            // exitCode is written inside the thread and read after Join, so the returned value is
            // the one Run produced.
            Thread sta = new Thread(() =>
            {
                exitCode = Run(anchorX, anchorY);
            });
            sta.SetApartmentState(ApartmentState.STA);
            sta.Start();
            sta.Join();
            return exitCode;
        }

        /// <summary>
        /// Each path is opened on its own, so one failure skips just that file and Preloaded keeps
        /// the successes in order.
        /// </summary>
        static void PreloadFiles()
        {
            foreach (string path in Paths)
            {
                try
                {
                    Preloaded.Add(OpenStorageFile(path));
                }
                catch
                {
                    // sharing the first path as text remains if everything fails
                }
            }
        }

        static StorageFile OpenStorageFile(string path)
        {
            IAsyncOperation<StorageFile> op = StorageFile.GetFileFromPathAsync(path);
            TaskCompletionSource<StorageFile> tcs = new TaskCompletionSource<StorageFile>();
            // Maps the WinRT status onto the task: results on completion, the reported error or an
            // IOException when none is given, and cancellation otherwise.
            op.Completed = (sender, status) =>
            {
                switch (status)
                {
                    case AsyncStatus.Completed:
                        tcs.TrySetResult(sender.GetResults());
                        break;
                    case AsyncStatus.Error:
                        tcs.TrySetException(sender.ErrorCode ?? new IOException("open failed"));
                        break;
                    default:
                        tcs.TrySetCanceled();
                        break;
                }
            };
            // A failed or canceled open surfaces here as an AggregateException, which PreloadFiles
            // catches.
            return tcs.Task.Result; // loader thread has no message loop
        }

        /// <summary>
        /// Returns 0 only when the handler ran and delivered content; an HRESULT failure or any
        /// exception gives 1.
        /// </summary>
        static int Run(int anchorX, int anchorY)
        {
            try
            {
                // Anchor window - VISIBLE (SW_SHOW) at the target point.
                AnchorForm anchor = new AnchorForm(anchorX, anchorY, _anchorW, _anchorH);
                try
                {
                    // Forces the native handle to exist so it can be passed to the Win32 calls and
                    // GetForWindow.
                    anchor.CreateControl(); // real HWND
                    ShowWindow(anchor.Handle, 5); // SW_SHOW - GetForWindow needs a visible window
                    // Kept so OnDataRequested can hide the window without a reference to the form.
                    _anchorHandle = anchor.Handle;
                    // layered with alpha 0: the anchor stays invisible
                    SetWindowLong(anchor.Handle, GWL_EXSTYLE,
                        GetWindowLong(anchor.Handle, GWL_EXSTYLE) | WS_EX_LAYERED);
                    SetLayeredWindowAttributes(anchor.Handle, 0, 0, LWA_ALPHA);
                    Application.DoEvents(); // process pending window messages
                    // The foreground check is diagnostic only: foregroundPid versus selfPid in the
                    // ANCHOR line shows which process held focus before activation.
                    IntPtr fg = GetForegroundWindow();
                    uint fgPid;
                    GetWindowThreadProcessId(fg, out fgPid);
                    bool actv = (fg == anchor.Handle);
                    if (!actv)
                    {
                        SetForegroundWindow(anchor.Handle);
                    }
                    Application.DoEvents();
                    actv = (GetForegroundWindow() == anchor.Handle);
                    Console.WriteLine("ANCHOR visible=" + anchor.Visible + " activated=" + actv
                        + " foregroundPid=" + fgPid + " selfPid=" + Process.GetCurrentProcess().Id);
                    WinRect wr;
                    // Lets the requested point be compared with where the window landed, e.g.
                    // req=(100,200) actual=(100,200-101,201) size=1x1.
                    if (GetWindowRect(anchor.Handle, out wr))
                    {
                        Console.WriteLine("ANCHOR-RECT req=(" + anchorX + "," + anchorY + ") actual=("
                            + wr.Left + "," + wr.Top + "-" + wr.Right + "," + wr.Bottom + ") size="
                            + (wr.Right - wr.Left) + "x" + (wr.Bottom - wr.Top));
                    }
                    _phase = "anchor-shown";

                    // Activation factory via RoGetActivationFactory
                    Guid iidDtmi = new Guid("00000035-0000-0000-C000-000000000046"); // IActivationFactory
                    IntPtr factory;
                    // A negative HRESULT is printed as eight hex digits together with the phase
                    // reached.
                    int hr = RoGetActivationFactory(DtmClassName, ref iidDtmi, out factory);
                    if (hr < 0)
                    {
                        Console.WriteLine("RESULT phase=" + _phase + " error=activate-hr=0x" + hr.ToString("X8"));
                        return 1;
                    }
                    IDataTransferManagerInterop interop;
                    try
                    {
                        Guid iidInterop = new Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8");
                        IntPtr unk;
                        // A successful QueryInterface adds a reference to unk, which is released
                        // once the typed wrapper holds its own.
                        int hrQi = Marshal.QueryInterface(factory, ref iidInterop, out unk);
                        if (hrQi < 0)
                        {
                            Console.WriteLine("RESULT phase=" + _phase + " error=qi-hr=0x" + hrQi.ToString("X8"));
                            return 1;
                        }
                        interop = (IDataTransferManagerInterop)Marshal.GetTypedObjectForIUnknown(unk, typeof(IDataTransferManagerInterop));
                        Marshal.Release(unk);
                    }
                    finally
                    {
                        // Runs on every path, including the early return after a failed
                        // QueryInterface, so the factory reference is always released.
                        Marshal.Release(factory);
                    }
                    _phase = "interop-ok";

                    Guid iidDtm = DtmIid;
                    // A failure here throws and is reported by the outer catch with phase
                    // interop-ok.
                    DataTransferManager dtm = interop.GetForWindow(anchor.Handle, ref iidDtm);
                    dtm.DataRequested += OnDataRequested;
                    _phase = "handler-attached";

                    // The panel raises DataRequested on this thread, which needs the message loop
                    // started below to be delivered.
                    interop.ShowShareUIForWindow(anchor.Handle);
                    _phase = "show-called";

                    // Keep the message loop running until the content was
                    // delivered (plus a grace period) or the overall timeout.
                    using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
                    {
                        // Ticks once a second on the UI thread, so waited counts seconds: if
                        // content arrives at second 5 the loop ends at tick 30; if it never
                        // arrives it ends at tick 90, with a WAIT line every 15 seconds while the
                        // event has not fired.
                        timer.Interval = 1000;
                        int waited = 0;
                        timer.Tick += delegate
                        {
                            waited++;
                            if (!_eventFired && waited % 15 == 0)
                            {
                                Console.WriteLine("WAIT waited=" + waited + " phase=" + _phase);
                            }
                            if ((_contentDelivered && waited >= 30) || waited >= 90)
                            {
                                timer.Stop();
                                anchor.Hide();
                                anchor.Close();
                                // Ends the Application.Run loop below so Run can print its RESULT
                                // line.
                                Application.ExitThread();
                            }
                        };
                        timer.Start();
                        Application.Run();
                    }
                    Console.WriteLine("RESULT phase=" + _phase + " event_fired=" + _eventFired + " delivered=" + _contentDelivered);
                    return (_eventFired && _contentDelivered) ? 0 : 1;
                }
                finally
                {
                    if (anchor != null)
                    {
                        anchor.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reports the last phase reached, so a failure in GetForWindow shows
                // phase=interop-ok.
                Console.WriteLine("RESULT phase=" + _phase + " event_fired=" + _eventFired + " delivered=" + _contentDelivered + " error=" + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Fills the share request from the files opened earlier; the deferral is completed in
        /// finally even if filling throws.
        /// </summary>
        static void OnDataRequested(DataTransferManager sender, DataRequestedEventArgs args)
        {
            DataRequestDeferral deferral = args.Request.GetDeferral();
            try
            {
                _eventFired = true;
                DataPackage data = args.Request.Data;
                // An empty title argument falls back to the first file name, e.g. C:\docs\a.pdf
                // becomes "a.pdf".
                data.Properties.Title = string.IsNullOrEmpty(_title) ? Path.GetFileName(Paths[0]) : _title;
                if (Preloaded.Count > 0)
                {
                    List<IStorageItem> items = new List<IStorageItem>();
                    foreach (StorageFile file in Preloaded)
                    {
                        items.Add(file);
                    }
                    data.SetStorageItems(items);
                }
                else
                {
                    // When no file could be opened, the first path is shared as plain text
                    // instead.
                    data.SetText(Paths[0]);
                }
                _contentDelivered = true;
                // hide the anchor once the content is delivered
                if (_anchorHandle != IntPtr.Zero)
                {
                    // SW_HIDE on the saved handle; the form is closed later by the timer.
                    ShowWindow(_anchorHandle, 0); // SW_HIDE
                }
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Set by OnDataRequested and read by the timer and Run, all on the STA thread.
        /// </summary>
        static bool _eventFired;
        static bool _contentDelivered;
        static IntPtr _anchorHandle = IntPtr.Zero;
        static string _title = "";
        /// <summary>
        /// Passed as an HSTRING to RoGetActivationFactory to get the manager's activation factory.
        /// </summary>
        const string DtmClassName = "Windows.ApplicationModel.DataTransfer.DataTransferManager";
    }
}
