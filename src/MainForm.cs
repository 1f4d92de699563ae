/*
 * Runs a full-screen tuning session for a touch device. DoInitialize builds a TunerHelper and a
 * CameraEdgeHelper and wires their events to this form's drawing methods. It then either starts
 * edge work on the first enumerated device or starts a background DeviceMonitor to wait for one.
 * All feedback (messages, errors, corner arrows, point markers) is drawn through a Graphics from
 * PaintPanel.CreateCacheGraphics, followed by Invalidate to show it. Helper callbacks can arrive
 * off the UI thread, so most drawing methods re-dispatch themselves with Invoke or BeginInvoke.
 * The RestartDevice methods poll DeviceManager.EnumDevices while the device leaves and returns.
 * Delete resets when the current step allows it, and Escape restores the device modes and exits.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

using Gardenor.Otd;

namespace Gardenor.Client.Tuner
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Created only when no device is found at start-up; its ThreadProc runs on a background
        /// thread.
        /// </summary>
        DeviceMonitor dm;
        /// <summary>
        /// Half-size in pixels of a point marker, so each marker spans a 4x4 box; point (10,10)
        /// gives a box from (8,8) to (12,12).
        /// </summary>
        const int RadiusOfPoint = 2;
        /// <summary>
        /// Replaced on every DoInitialize; it calls back into this form through drawUndo and
        /// restartTuner.
        /// </summary>
        TunerHelper helper;
        /// <summary>
        /// Replaced on every DoInitialize, which first disposes the Graphics held in the old
        /// instance's g field.
        /// </summary>
        CameraEdgeHelper edgeHelper = null;
        bool isResetEnable = false;
        /// <summary>
        /// The device last handed to a helper; reset and the exit-time mode restore skip their
        /// device calls while this is null.
        /// </summary>
        DeviceDescription device = null;

        /// <summary>
        /// The setter stores the flag and copies it onto the reset menu item, using a blocking
        /// Invoke when called off the UI thread.
        /// </summary>
        bool IsResetEnable
        {
            get
            {
                return isResetEnable;
            }
            set
            {
                isResetEnable = value;
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(delegate
                        {
                            this.resetToolStripMenuItem.Enabled = value;
                        }));
                    return;
                }
                this.resetToolStripMenuItem.Enabled = value;
            }
        }
        /// <summary>
        /// Each name starts with the directory separator because it is appended straight to
        /// Application.StartupPath, which has no trailing separator.
        /// </summary>
        static readonly string PNG_ARROW_BOTTOM_LEFT = Path.DirectorySeparatorChar + "BottomLeft.png";
        static readonly string PNG_ARROW_BOTTOM_RIGHT = Path.DirectorySeparatorChar + "BottomRight.png";
        /// <summary>
        /// Lets RestartTuner's wait and ShowError's drawing run one at a time.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// helper and edgeHelper stay null until the Load handler runs DoInitialize.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            helper = null;
            edgeHelper = null;
        }

        /// <summary>
        /// Handed to the DeviceMonitor created in DoInitialize. Each non-null entry in turn becomes
        /// the current device and is started on edgeHelper, so the last non-null one stays in
        /// device. An empty array does nothing.
        /// </summary>
        public void OnReceiveDevice(DeviceDescription[] devices)
        {
            if (devices.Length == 0)
            {
                return;
            }
            foreach (var device in devices)
            {
                if (device == null)
                {
                    continue;
                }
                this.device = device;
                this.edgeHelper.Start(device);
                this.PaintPanel.Invalidate();
            }
        }
        /// <summary>
        /// Runs start-up through SafeExecute, so an exception is shown in a message box and on the
        /// panel instead of leaving Load.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            SafeExecute(new EventHandler(
                delegate(object o, EventArgs ea)
                {
                    DoInitialize();
                }));
        }

        /// <summary>
        /// Also re-run by RestartTuner and the restart methods, so every call builds new helpers
        /// and subscribes to the new instances only.
        /// </summary>
        private void DoInitialize()
        {
            ShowProgressBar(false);
            this.progressBarFit.Visible = false;
            helper = new TunerHelper();
            helper.SendMessage += new Action<string>(ShowMessage);
            helper.SendError += new Action<string>(ShowError);
            helper.screenSize = this.Size;
            helper.DrawPointRequested += new EventHandler<DrawPointEvenArgs>(Helper_DrawPointRequested);
            helper.ShowProgressBar += new Action<bool>(ShowProgressBar);
            helper.ProgressCallbackRequested += new EventHandler<ProgressCallbackEventArgs>(Helper_ProgressCallbackRequested);
            helper.RestartDevice += RestartDeviceForFit;

            helper.drawUndo = this.DrawUndo;
            helper.restartTuner = RestartTuner;

            // edgeHelper keeps one long-lived Graphics in g, unlike the short-lived ones made
            // elsewhere, so the previous one is released before being replaced.
            if (edgeHelper != null && edgeHelper.g != null)
            {
                edgeHelper.g.Dispose();
            }
            edgeHelper = new CameraEdgeHelper();
            edgeHelper.SendMessage += new Action<string>(ShowMessage);
            edgeHelper.SendError += new Action<string>(ShowError);
            edgeHelper.DrawStatus += new Action<CameraEdgeHelper.EdgeStep>(DrawEdgeStatus);
            edgeHelper.RestartDevice += RestartDeviceForEdge;

            edgeHelper.g = this.PaintPanel.CreateCacheGraphics();

            // With no device, the panel is cleared, a wait prompt is drawn, and a monitor thread
            // waits; otherwise only the first device is used.
            var devices = DeviceManager.EnumDevices();
            if (devices.Length == 0)
            {
                using (Graphics g = PaintPanel.CreateCacheGraphics())
                {
                    g.Clear(System.Drawing.Color.DimGray);
                }
                this.ShowMessage(Gardenor.Client.Tuner.Properties.Resources.WaitDevice);

                dm = new DeviceMonitor(OnReceiveDevice);
                Thread thread = new Thread(dm.ThreadProc);
                // A background thread does not keep the process alive after the form closes.
                thread.IsBackground = true;
                thread.Start();
            }
            else
            {
                // The break means only devices[0] is taken, even when several are listed.
                foreach (var device in devices)
                {
                    this.device = device;
                    this.edgeHelper.Start(device);
                    break;
                }
            }
            this.PaintPanel.Invalidate();
        }

        /// <summary>
        /// Waits until the device list is empty and then queues the reinitialisation on the UI
        /// thread, without waiting for it under the lock. With no device present, DoInitialize starts
        /// the monitor that waits for it to return.
        /// </summary>
        private void RestartTuner()
        {
            try
            {
                lock (lockObject)
                {
                    while (true)
                    {
                        // With the second sleep, the device list is checked about every 200 ms
                        // until it is empty.
                        Thread.Sleep(100);
                        var devices = DeviceManager.EnumDevices();
                        if (devices.Length <= 0)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                    this.BeginInvoke(new MethodInvoker(DoInitialize));
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Redispatches to the UI thread, then draws under lockObject: a DimGray 900x60 box at 10%
        /// across and 80% down, with the text inside it. On a 1920x1080 form the box starts at
        /// (192,864). Drawing errors are swallowed.
        /// </summary>
        private void ShowError(string error)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string>(ShowError), error);
                return;
            }

            lock (lockObject)
            {
                try
                {
                    using (Graphics g = PaintPanel.CreateCacheGraphics())
                    {
                        Font font = new Font(Font.FontFamily, 20);
                        var blackBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
                        var dimGrayBrush = new System.Drawing.SolidBrush(System.Drawing.Color.DimGray);
                        var r = new System.Drawing.Rectangle();
                        r.X = (int)(this.Width * 0.1);
                        r.Y = (int)(this.Height * 0.8);
                        r.Width = 900;
                        r.Height = 60;
                        g.FillRectangle(dimGrayBrush, r);
                        g.DrawString(error, font, blackBrush, r);
                        font.Dispose();
                        blackBrush.Dispose();
                        dimGrayBrush.Dispose();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void ShowProgressBar(Boolean show)
        {
            if (this.progressBarFit.InvokeRequired)
            {
                // Invoke, unlike BeginInvoke, makes the caller wait until the bar has been moved
                // and shown or hidden.
                this.Invoke(new Action<Boolean>(ShowProgressBar), show);
                return;
            }
            // Placed at 12% across and 82% down, inside the area of the error box; 1920x1080 gives
            // (230,885).
            this.progressBarFit.Location = new System.Drawing.Point((int)(this.Width * 0.12f), (int)(this.Height * 0.82f));
            
            this.progressBarFit.Visible = show;
            this.PaintPanel.Invalidate();
        }

        /// <summary>
        /// Clears the whole panel and then draws for the given step. Arrow and no-touch steps
        /// enable reset and add the Delete-key tip; FitEdge and every other step disable reset.
        /// DrawResetTip and ShowMessage open their own Graphics while g is still open, so their
        /// text lands on top of the cleared panel.
        /// </summary>
        private void DrawEdgeStatus(CameraEdgeHelper.EdgeStep status)
        {
            using (Graphics g = PaintPanel.CreateCacheGraphics())
            {
                g.Clear(System.Drawing.Color.DimGray);
                Image img;
                System.Drawing.Rectangle rect;
                switch (status)
                {
                    case CameraEdgeHelper.EdgeStep.BottomLeft:
                        // Loaded from disk on every call and released once drawn; a missing file
                        // throws here.
                        img = Image.FromFile(Application.StartupPath + PNG_ARROW_BOTTOM_LEFT);
                        rect = new System.Drawing.Rectangle();
                        rect.X = 0;
                        // Anchors the arrow to the bottom-left corner; a 1080-high form and a
                        // 128-high image give Y = 952.
                        rect.Y = this.Height - img.Height;
                        rect.Width = img.Width;
                        rect.Height = img.Height;
                        g.DrawImage(img, rect);
                        img.Dispose();
                        IsResetEnable = true;
                        DrawResetTip();
                        ShowMessage(Gardenor.Client.Tuner.Properties.Resources.BottomLeft);
                        break;

                    case CameraEdgeHelper.EdgeStep.BottomRight:
                        img = Image.FromFile(Application.StartupPath + PNG_ARROW_BOTTOM_RIGHT);
                        rect = new System.Drawing.Rectangle();
                        // Anchors the arrow to the bottom-right corner by subtracting the image
                        // size from the form size on both axes.
                        rect.X = this.Width - img.Width;
                        rect.Y = this.Height - img.Height;
                        rect.Width = img.Width;
                        rect.Height = img.Height;
                        g.DrawImage(img, rect);
                        img.Dispose();
                        IsResetEnable = true;
                        DrawResetTip();
                        ShowMessage(Gardenor.Client.Tuner.Properties.Resources.BottomRight);
                        break;

                    // Both no-touch steps get the same prompt and enable reset, but no arrow is
                    // drawn.
                    case CameraEdgeHelper.EdgeStep.NoLeftTouch:
                    case CameraEdgeHelper.EdgeStep.NoRightTouch:
                        IsResetEnable = true;
                        DrawResetTip();
                        ShowMessage(Gardenor.Client.Tuner.Properties.Resources.DonotTouch);
                        break;

                    case CameraEdgeHelper.EdgeStep.FitEdge:
                        IsResetEnable = false;
                        ShowMessage(Gardenor.Client.Tuner.Properties.Resources.SetEdge);
                        break;

                    default:
                        IsResetEnable = false;
                        break;
                }
                PaintPanel.Invalidate();
            }
        }
        /// <summary>
        /// Draws the Delete-key tip in 25-point text at 5% across and 10% down, without clearing;
        /// callers invalidate afterwards.
        /// </summary>
        private void DrawResetTip()
        {
            using (Graphics g = PaintPanel.CreateCacheGraphics())
            {
                Font font = new Font(Font.FontFamily, 25);
                var blackBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
                g.DrawString(Gardenor.Client.Tuner.Properties.Resources.DeleteKey, font, blackBrush, this.Width * 0.05f, this.Height * 0.1f);
                font.Dispose();
                blackBrush.Dispose();
            }
        }

        /// <summary>
        /// Given to helper as drawUndo; the helper clears its drawing and then redraws its own
        /// content onto a fresh Graphics.
        /// </summary>
        private void DrawUndo()
        {
           using (Graphics gn = PaintPanel.CreateCacheGraphics())
            {
                helper.CleanUp(gn);
                helper.Redraw(gn);
            }
            PaintPanel.Invalidate();
        }

        /// <summary>
        /// Polls EnumDevices with no pause until the list is empty, waits 200 ms, then
        /// reinitialises on the calling thread. When called from CommandReset, this waits on the UI
        /// thread.
        /// </summary>
        private void RestartDeviceForReset()
        {
            try
            {
                DeviceDescription[] devices;
                do
                {
                    devices = DeviceManager.EnumDevices();
                } while (devices.Length != 0);
                Thread.Sleep(200);
                DoInitialize();
            }
            catch (Exception ex)
            {
                ShowError(string.Format("RestartDeviceForReset:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Polls every 200 ms. No device keeps waiting; exactly one is acted on; two or more end
        /// the loop with no action. A different device triggers a full DoInitialize on the UI
        /// thread. The same device is handed to the fit helper, and its drawing is cleaned.
        /// </summary>
        private void RestartDeviceForEdge(DeviceDescription device)
        {
            try
            {
                DeviceDescription[] devices;
                do
                {
                    Thread.Sleep(200);
                    devices = DeviceManager.EnumDevices();
                    if (devices.Length == 1)
                    {
                        if (edgeHelper.IsSameDevice(devices[0]) == false)
                        {
                            this.Invoke(new MethodInvoker(DoInitialize));
                            return;
                        }
                        this.device = devices[0];
                        helper.Start(devices[0]);
                        using(Graphics g= PaintPanel.CreateCacheGraphics())
                        {
                            helper.CleanUp(g);
                        }
                        PaintPanel.Invalidate();
                        return;
                    }
                } while (devices.Length <= 1);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Same polling as RestartDeviceForEdge. When the same device returns, the panel is cleared
        /// and the fit-applied message is drawn; a different device triggers a full
        /// reinitialisation.
        /// </summary>
        private void RestartDeviceForFit(DeviceDescription device)
        {
            try
            {
                DeviceDescription[] devices;
                do
                {
                    Thread.Sleep(200);
                    devices = DeviceManager.EnumDevices();
                    if (devices.Length == 1)
                    {
                        if (helper.IsSameDevice(devices[0]) == false)
                        {
                            this.Invoke(new MethodInvoker(DoInitialize));
                            return;
                        }
                        this.device = devices[0];
                        using (Graphics g = PaintPanel.CreateCacheGraphics())
                        {
                            g.Clear(System.Drawing.Color.DimGray);
                        }
                        this.ShowMessage(Gardenor.Client.Tuner.Properties.Resources.FitApply);
                        PaintPanel.Invalidate();
                        return;
                    }
                } while (devices.Length <= 1);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }
        /// <summary>
        /// Preview 0 to 3 chooses the marker style; any other value draws nothing but still
        /// invalidates.
        /// </summary>
        private void Helper_DrawPointRequested(object sender, DrawPointEvenArgs e)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new EventHandler<DrawPointEvenArgs>(Helper_DrawPointRequested), sender, e);
                return;
            }
            using (Graphics g = PaintPanel.CreateCacheGraphics())
            {
                switch (e.Preview)
                {
                    case 0:
                        DrawPt0ToGraphics(g, e.Point);
                        break;

                    case 1:
                        DrawPt1ToGraphics(g, e.Point);
                        break;

                    case 2:
                        DrawPt2ToGraphics(g, e.Point);
                        break;

                    case 3:
                        DrawPt3ToGraphics(g, e.Point);
                        break;
                    default:
                        break;
                }
            }
            PaintPanel.Invalidate();
        }
        /// <summary>
        /// Red circle for preview 0; preview 2 and 3 use the same box in orange and green-yellow.
        /// </summary>
        private void DrawPt0ToGraphics(Graphics g, Point p)
        {
            g.DrawEllipse(Pens.Red, new Rectangle(p.X - RadiusOfPoint, p.Y - RadiusOfPoint, RadiusOfPoint * 2, RadiusOfPoint * 2));
        }

        private void DrawPt1ToGraphics(Graphics g, Point p)
        {
            // The two diagonals of the 4x4 box form a blue X for preview 1.
            g.DrawLine(Pens.Blue, p.X - RadiusOfPoint, p.Y - RadiusOfPoint, p.X + RadiusOfPoint, p.Y + RadiusOfPoint);
            g.DrawLine(Pens.Blue, p.X + RadiusOfPoint, p.Y - RadiusOfPoint, p.X - RadiusOfPoint, p.Y + RadiusOfPoint);
        }
        private void DrawPt2ToGraphics(Graphics g, Point p)
        {
            g.DrawEllipse(Pens.Orange, new Rectangle(p.X - RadiusOfPoint, p.Y - RadiusOfPoint, RadiusOfPoint * 2, RadiusOfPoint * 2));
        }
        private void DrawPt3ToGraphics(Graphics g, Point p)
        {
            g.DrawEllipse(Pens.GreenYellow, new Rectangle(p.X - RadiusOfPoint, p.Y - RadiusOfPoint, RadiusOfPoint * 2, RadiusOfPoint * 2));
        }

        /// <summary>
        /// BeginInvoke is called on the bar, which shares the form's UI thread.
        /// </summary>
        void Helper_ProgressCallbackRequested(object sender, ProgressCallbackEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.progressBarFit.BeginInvoke(new EventHandler<ProgressCallbackEventArgs>(Helper_ProgressCallbackRequested), sender, e);
                return;
            }

            // Maximum is set before Value because ProgressBar rejects a Value outside its range;
            // 50 of 200 after an old Maximum of 100 works only in this order.
            this.progressBarFit.Maximum = e.MaxProgressValue;
            this.progressBarFit.Value = e.CurrentProgressValue;
        }
        /// <summary>
        /// Passes this form and EventArgs.Empty to the handler; any exception goes to
        /// HandleException.
        /// </summary>
        private void SafeExecute(EventHandler handler)
        {
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }
        /// <summary>
        /// Shows a modal error box, then draws the same text on the panel.
        /// </summary>
        private void HandleException(Exception ex)
        {
            MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            ShowMessage(ex.Message);
        }
        /// <summary>
        /// Redispatches to the UI thread, then draws 25-point text at 10% across and 75% down
        /// without clearing; 1920x1080 gives (192,810). Callers invalidate.
        /// </summary>
        private void ShowMessage(string message)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string>(ShowMessage), message);
                return;
            }
            using (Graphics g = PaintPanel.CreateCacheGraphics())
            {
                Font font = new Font(Font.FontFamily, 25);
                var blackBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
                g.DrawString(message, font, blackBrush, this.Width * 0.1f, this.Height * 0.75f);
                font.Dispose();
                blackBrush.Dispose();
            }
        }
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview lets the form see these keys first; KeyData is compared exactly, so
            // Shift+Delete or Ctrl+Escape does nothing.
            if (e.KeyData == Keys.Escape)
            {
                CommandExit(sender, e);
            }
            else if (e.KeyData == Keys.Delete)
            {
                CommandReset(sender, e);
            }
        }

        /// <summary>
        /// Ignored unless the current step allows reset. A failed reset is reported, and the restart
        /// wait runs only if the device has gone.
        /// </summary>
        private void CommandReset(object sender, EventArgs e)
        {
            if (IsResetEnable == false)
            {
                return;
            }
            try
            {
                if (device != null)
                {
                    TunerHelper.Reset(device);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
                if (DeviceManager.EnumDevices().Length != 0)
                {
                    return;
                }
            }
            // Reached after a successful reset, or after a failed one once no device remains.
            RestartDeviceForReset();
        }

        /// <summary>
        /// Disposes both helpers, then opens the current device again to set Image data mode and
        /// CreatePacket working mode before closing. Application.Exit in finally runs even when a
        /// step throws.
        /// </summary>
        private void CommandExit(object sender, EventArgs e)
        {
            try
            {
                helper.Dispose();
                edgeHelper.Dispose();
                if(device != null)
                {
                    var m = DeviceManager.Create(device);
                    if(m!=null)
                    {
                        m.SetTouchScreenDataMode(TouchScreenDataMode.Image);
                        m.SetTouchScreenWorkingMode(TouchScreenWorkingMode.CreatePacket);
                    }
                }
                this.Dispose();
                this.Close();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// The context-menu item does the same as Escape.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CommandExit(sender, e);
        }

        /// <summary>
        /// The context-menu item does the same as Delete and is enabled only while IsResetEnable is
        /// true.
        /// </summary>
        private void resetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CommandReset(sender, e);
        }
    }
}
