/*
 * Runs the host's tray presence on the Windows Forms thread: a notify icon with a context menu, a
 * banner that does not take focus and is shown only while a session is active, and modal consent
 * and end-session prompts. Public methods may be called from any thread. Each hands its work to
 * Post, which runs it on the thread that created the TrayApp. The menu and the banner share the
 * pause and session fields and send their clicks to the same toggle and end-session methods. User
 * actions reach the caller through the events, and consent comes back as a task that completes
 * when the dialog closes.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CaltaTia.Host;

internal sealed class TrayApp : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _pauseInputItem;
    private readonly ToolStripMenuItem _pauseCaptureItem;
    private readonly ToolStripMenuItem _endSessionItem;
    /// <summary>
    /// Hidden control whose handle is forced in the constructor, which ties Post's InvokeRequired
    /// and BeginInvoke to the constructing thread. Without a handle, InvokeRequired would report
    /// false on every thread and BeginInvoke would throw.
    /// </summary>
    private readonly Control _anchor = new();
    private readonly BannerForm _banner;
    /// <summary>
    /// Volatile because the public properties may be read from other threads while the UI thread
    /// writes these flags.
    /// </summary>
    private volatile bool _inputPaused;
    private volatile bool _capturePaused;
    private bool _sessionActive;
    private bool _disposed;
    /// <summary>
    /// Last status text, kept so the banner can be refilled when a session starts or the icon is
    /// double-clicked.
    /// </summary>
    private string _status = "Host avviato";

    public bool InputPaused => _inputPaused;
    public bool CapturePaused => _capturePaused;

    public event Action<bool>? InputPauseChanged;
    public event Action<bool>? CapturePauseChanged;
    public event Action? EndSessionRequested;
    public event Action? ExitRequested;

    public TrayApp()
    {
        _anchor.CreateControl();
        _ = _anchor.Handle;

        _statusItem = new ToolStripMenuItem("Stato: host avviato") { Enabled = false };
        _pauseInputItem = new ToolStripMenuItem("Pausa input remoto");
        _pauseInputItem.Click += (_, _) => ToggleInputPause();
        _pauseCaptureItem = new ToolStripMenuItem("Pausa cattura schermo");
        _pauseCaptureItem.Click += (_, _) => ToggleCapturePause();
        _endSessionItem = new ToolStripMenuItem("Termina sessione") { Enabled = false };
        _endSessionItem.Click += (_, _) => RequestEndSession();
        var exitItem = new ToolStripMenuItem("Esci");
        exitItem.Click += (_, _) => ExitRequested?.Invoke();

        _menu = new ContextMenuStrip();
        _menu.Items.Add(_statusItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_pauseInputItem);
        _menu.Items.Add(_pauseCaptureItem);
        _menu.Items.Add(_endSessionItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(exitItem);

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = Truncate("CaltaTia: avvio"),
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) =>
        {
            if (_sessionActive)
            {
                ShowBanner(_status);
            }
        };

        _banner = new BannerForm();
        _banner.PauseInputClicked += (_, _) => ToggleInputPause();
        _banner.PauseCaptureClicked += (_, _) => ToggleCapturePause();
        _banner.EndSessionClicked += (_, _) => RequestEndSession();
    }

    public void SetStatus(string status)
    {
        Post(() =>
        {
            _status = status;
            _statusItem.Text = "Stato: " + status;
            _icon.Text = Truncate("Garneza: " + status);
            if (_sessionActive)
            {
                _banner.SetStatus(status);
            }
        });
    }

    public void SetSessionActive(bool active)
    {
        Post(() =>
        {
            // The pause and end-session items work only during a session. On start, the banner's
            // captions are synced to the current pause state before it appears. It is positioned
            // only when hidden, so a banner already on screen keeps its place.
            _sessionActive = active;
            _endSessionItem.Enabled = active;
            _pauseInputItem.Enabled = active;
            _pauseCaptureItem.Enabled = active;
            if (active)
            {
                _banner.SetPaused(_inputPaused, _capturePaused);
                if (!_banner.Visible)
                {
                    _banner.PositionBottomRight();
                    _banner.Show();
                }
                _banner.SetStatus(_status);
            }
            else
            {
                _banner.Hide();
            }
        });
    }

    public void ShowBanner(string status)
    {
        // The text passed here is not stored in _status, so a later session start or double-click
        // shows the last SetStatus text instead.
        Post(() =>
        {
            if (!_sessionActive)
            {
                return;
            }
            _banner.SetStatus(status);
            if (!_banner.Visible)
            {
                _banner.PositionBottomRight();
                _banner.Show();
            }
        });
    }

    public void HideBanner()
    {
        // Hides the banner even during a session; it comes back on double-click, ShowBanner or
        // SetSessionActive(true).
        Post(() => _banner.Hide());
    }

    public void Notify(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
    {
        Post(() =>
        {
            _icon.BalloonTipTitle = title;
            _icon.BalloonTipText = message;
            _icon.BalloonTipIcon = icon;
            _icon.ShowBalloonTip(5000);
        });
    }

    public Task<ConsentChoice> AskConsentAsync(SessionSnapshot session, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
        // TrySetResult on the UI thread.
        var completion = new TaskCompletionSource<ConsentChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        // When the caller is already on the UI thread, Post runs this inline, so the dialog blocks
        // the caller and the returned task is already finished.
        var posted = Post(() =>
        {
            // Cancellation is checked only before the dialog opens; once the dialog is showing,
            // the user's answer is returned whatever the token does.
            if (_disposed || cancellationToken.IsCancellationRequested)
            {
                completion.TrySetResult(ConsentChoice.Reject);
                return;
            }

            var note = string.IsNullOrWhiteSpace(session.Note) ? "(nessuna nota)" : session.Note;
            var permissions = string.Join(", ", session.RequestedPermissions);
            ConsentChoice choice;
            if (session.Requested("control"))
            {
                // Cancel is the default button, so pressing Enter rejects. Closing the dialog also
                // gives Cancel and therefore Reject.
                var result = MessageBox.Show(
                    $"Richiesta di assistenza remota su questo computer.\n\n" +
                    $"Nota: {note}\nPermessi richiesti: {permissions}\nSessione: {session.Id}\n\n" +
                    "Sì = consenti vista e controllo\nNo = consenti solo la vista\nAnnulla = rifiuta",
                    "CaltaTia - consenso",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button3);
                choice = result switch
                {
                    DialogResult.Yes => ConsentChoice.Full,
                    DialogResult.No => ConsentChoice.ViewOnly,
                    _ => ConsentChoice.Reject,
                };
            }
            else
            {
                // Without a control request only viewing can be granted; Cancel is the default
                // here too.
                choice = MessageBox.Show(
                    $"Richiesta di assistenza remota su questo computer.\n\n" +
                    $"Nota: {note}\nPermessi richiesti: {permissions}\nSessione: {session.Id}\n\n" +
                    "OK = consenti la vista\nAnnulla = rifiuta",
                    "CaltaTia - consenso",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) == DialogResult.OK
                    ? ConsentChoice.ViewOnly
                    : ConsentChoice.Reject;
            }
            completion.TrySetResult(choice);
        });
        // A dropped dialog rejects, so the caller never waits for an answer that cannot come.
        if (!posted)
        {
            completion.TrySetResult(ConsentChoice.Reject);
        }
        return completion.Task;
    }

    public void SetPaused(bool inputPaused, bool capturePaused)
    {
        // Applies pause state from the caller without raising InputPauseChanged or
        // CapturePauseChanged; those fire only on user toggles.
        Post(() =>
        {
            _inputPaused = inputPaused;
            _capturePaused = capturePaused;
            UpdatePauseUi();
        });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            // _disposed is set first so Post drops any later work. Hiding the icon before
            // disposing it takes it out of the tray at once.
            _disposed = true;
            _icon.Visible = false;
            _banner.Dispose();
            _menu.Dispose();
            _icon.Dispose();
            _anchor.Dispose();
        }
        base.Dispose(disposing);
    }

    private void ToggleInputPause()
    {
        // Runs on the UI thread from a menu or banner click, and the UI shows the new value before
        // listeners hear it.
        _inputPaused = !_inputPaused;
        UpdatePauseUi();
        InputPauseChanged?.Invoke(_inputPaused);
    }

    private void ToggleCapturePause()
    {
        _capturePaused = !_capturePaused;
        UpdatePauseUi();
        CapturePauseChanged?.Invoke(_capturePaused);
    }

    private void UpdatePauseUi()
    {
        _pauseInputItem.Checked = _inputPaused;
        _pauseCaptureItem.Checked = _capturePaused;
        _banner.SetPaused(_inputPaused, _capturePaused);
    }

    private void RequestEndSession()
    {
        // No is the default button; the event is raised only after an explicit Yes.
        var confirmed = MessageBox.Show(
            "Terminare la sessione remota e revocarla sul server?",
            "CaltaTia",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        if (confirmed)
        {
            EndSessionRequested?.Invoke();
        }
    }

    private bool Post(Action action)
    {
        // Once disposed, the action is dropped. The caught exceptions cover a handle destroyed
        // during shutdown, so late calls from worker threads are lost instead of crashing. Returns
        // false when the action was dropped.
        if (_disposed)
        {
            return false;
        }
        try
        {
            if (_anchor.InvokeRequired)
            {
                _anchor.BeginInvoke(action);
            }
            else
            {
                action();
            }
            return true;
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        return false;
    }

    private static string Truncate(string value)
    {
        // Keeps the tooltip at most 63 characters: a 70-character text becomes its first 60
        // characters plus three dots, 63 in all.
        return value.Length <= 63 ? value : value[..60] + "...";
    }

    /// <summary>
    /// Small top-most window with the status text and the same three actions as the menu; it only
    /// raises events and leaves all state changes to TrayApp.
    /// </summary>
    private sealed class BannerForm : Form
    {
        private readonly Label _label;
        private readonly Button _pauseInput;
        private readonly Button _pauseCapture;
        private readonly Button _endSession;
        private volatile bool _inputPaused;
        private volatile bool _capturePaused;

        public event EventHandler? PauseInputClicked;
        public event EventHandler? PauseCaptureClicked;
        public event EventHandler? EndSessionClicked;

        public BannerForm()
        {
            Text = "CaltaTia";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            ControlBox = false;
            StartPosition = FormStartPosition.Manual;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(460, 112);
            BackColor = Color.FromArgb(250, 250, 248);

            _label = new Label
            {
                AutoSize = false,
                Location = new Point(12, 10),
                Size = new Size(436, 44),
                Text = "Sessione remota",
            };
            _pauseInput = new Button { Location = new Point(12, 66), Size = new Size(140, 32), Text = "Pausa input" };
            _pauseCapture = new Button { Location = new Point(158, 66), Size = new Size(150, 32), Text = "Pausa schermo" };
            _endSession = new Button { Location = new Point(314, 66), Size = new Size(134, 32), Text = "Termina" };

            _pauseInput.Click += (_, _) => PauseInputClicked?.Invoke(this, EventArgs.Empty);
            _pauseCapture.Click += (_, _) => PauseCaptureClicked?.Invoke(this, EventArgs.Empty);
            _endSession.Click += (_, _) => EndSessionClicked?.Invoke(this, EventArgs.Empty);

            Controls.Add(_label);
            Controls.Add(_pauseInput);
            Controls.Add(_pauseCapture);
            Controls.Add(_endSession);
        }

        /// <summary>
        /// Together with the extended styles below, showing or clicking the banner does not take
        /// focus from the user's window, and the banner stays out of the taskbar.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                parameters.ExStyle |= 0x80;        // WS_EX_TOOLWINDOW
                parameters.ExStyle |= 0x08000000;  // WS_EX_NOACTIVATE
                return parameters;
            }
        }

        public void SetStatus(string status)
        {
            _label.Text = status;
            // The end button is enabled again on every status update; nothing in this class
            // disables it.
            _endSession.Enabled = true;
        }

        public void SetPaused(bool inputPaused, bool capturePaused)
        {
            // The stored flags only choose the captions: a paused action shows a resume label.
            _inputPaused = inputPaused;
            _capturePaused = capturePaused;
            _pauseInput.Text = _inputPaused ? "Riprendi input" : "Pausa input";
            _pauseCapture.Text = _capturePaused ? "Riprendi schermo" : "Pausa schermo";
        }

        public void PositionBottomRight()
        {
            // Uses the primary screen's working area, which excludes the taskbar, and falls back
            // to the screen under the cursor. With a 16-pixel margin, a 1920×1040 area and a
            // 470×140 window give (1434, 884); Math.Max stops negative coordinates.
            var area = Screen.PrimaryScreen?.WorkingArea ?? Screen.GetWorkingArea(Cursor.Position);
            Location = new Point(
                Math.Max(0, area.Right - Width - 16),
                Math.Max(0, area.Bottom - Height - 16));
        }
    }
}
