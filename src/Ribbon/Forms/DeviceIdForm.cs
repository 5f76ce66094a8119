/*
 * Shows this device's id and the licence message read from the licence file, with three licence
 * actions. Request and Redeem go through RunAsync. Buy goes through BtnBuy_Click, which creates a
 * checkout, opens its URL, polls for the payment token and then redeems it. Both flows disable the
 * action buttons while running and re-read the licence state when they finish, whether or not they
 * succeed. _paymentCts is shared by the buy flow, the Cancel button and FormClosing, so a running
 * poll can be stopped either way.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using gardeto.addin.Helpers;
using gardeto.addin.Services;

namespace gardeto.addin.Ribbon.Forms
{
    /// <summary>
    /// This device's id and licence state, with the licence actions of LicenseService: request a
    /// trial, redeem an extension token, or buy an extension and redeem the token the payment gives.
    /// </summary>
    public class DeviceIdForm : Form
    {
        /// <summary>
        /// These values are added to the combo box in this order, so the combo's SelectedIndex
        /// indexes this array directly.
        /// </summary>
        private static readonly int[] ExtensionMonths = { 1, 3, 6, 12 };

        /// <summary>
        /// The device id is read once when the form is built. It is used for display, for the copy
        /// button and for every licence call.
        /// </summary>
        private readonly string _deviceId = LicenseService.GetDeviceId();
        private TextBox _txtDeviceId, _txtToken;
        private Label _lblLicense, _lblStatus;
        private ComboBox _cmbMonths;
        private Button _btnCopy, _btnRequest, _btnRedeem, _btnBuy, _btnCancel, _btnClose;
        /// <summary>
        /// This is non-null only while a purchase runs. The Cancel button and FormClosing use ?.
        /// because it may be null.
        /// </summary>
        private CancellationTokenSource _paymentCts;

        public DeviceIdForm()
        {
            BuildUI();
            ShowLicenseState();
        }

        private void BuildUI()
        {
            Text = "Device ID";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Size = new Size(820, 460);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 8, Padding = new Padding(16) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            // Seven fixed 44px rows hold the controls. The last row takes the remaining height and
            // holds the Close button, anchored bottom-right.
            for (int i = 0; i < 7; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            layout.Controls.Add(MakeLabel("Device ID:"), 0, 0);
            _txtDeviceId = new TextBox { Text = _deviceId, ReadOnly = true, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 4, 6) };
            layout.Controls.Add(_txtDeviceId, 1, 0);
            _btnCopy = MakeButton("Copy");
            _btnCopy.Click += (s, e) => { Clipboard.SetText(_deviceId ?? ""); ShowStatus("Device ID copied to the clipboard.", false); };
            layout.Controls.Add(_btnCopy, 2, 0);

            layout.Controls.Add(MakeLabel("Licence:"), 0, 1);
            _lblLicense = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(_lblLicense, 1, 1);
            layout.SetColumnSpan(_lblLicense, 2);

            _btnRequest = MakeButton("Request trial licence");
            // The call is passed as a delegate, so the request starts only after RunAsync has
            // disabled the buttons.
            _btnRequest.Click += async (s, e) => await RunAsync("Requesting a trial licence…", () => LicenseService.RequestLicenseAsync(_deviceId), "Trial licence activated.");
            layout.Controls.Add(_btnRequest, 1, 2);

            layout.Controls.Add(MakeLabel("Extension token:"), 0, 3);
            _txtToken = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 4, 6) };
            layout.Controls.Add(_txtToken, 1, 3);
            _btnRedeem = MakeButton("Redeem");
            // The token text is read at click time and passed to the service unchanged.
            _btnRedeem.Click += async (s, e) => await RunAsync("Redeeming the token…", () => LicenseService.RedeemTokenAsync(_deviceId, _txtToken.Text), "Licence extended.");
            layout.Controls.Add(_btnRedeem, 2, 3);

            layout.Controls.Add(MakeLabel("Extend by:"), 0, 4);
            _cmbMonths = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 4, 6) };
            foreach (var m in ExtensionMonths) _cmbMonths.Items.Add(m == 1 ? "1 month" : $"{m} months");
            // Preselecting the first entry means a click without a choice extends by 1 month.
            _cmbMonths.SelectedIndex = 0;
            layout.Controls.Add(_cmbMonths, 1, 4);
            _btnBuy = MakeButton("Buy extension");
            _btnBuy.Click += BtnBuy_Click;
            layout.Controls.Add(_btnBuy, 2, 4);
            _btnCancel = MakeButton("Cancel");
            // The Cancel button stays hidden except while BtnBuy_Click is polling for the payment.
            _btnCancel.Visible = false;
            _btnCancel.Click += (s, e) => _paymentCts?.Cancel();
            layout.Controls.Add(_btnCancel, 2, 5);

            _lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(_lblStatus, 0, 6);
            layout.SetColumnSpan(_lblStatus, 3);

            _btnClose = MakeButton("Close");
            _btnClose.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            _btnClose.Click += (s, e) => Close();
            layout.Controls.Add(_btnClose, 2, 7);

            Controls.Add(layout);
            CancelButton = _btnClose;
            // Closing the form cancels any running payment poll, so it stops instead of outliving
            // the window.
            FormClosing += (s, e) => _paymentCts?.Cancel();
        }

        private void ShowLicenseState()
        {
            // The licence file is re-read on every call. The message is shown whether the licence
            // is valid or not, in green or red.
            bool valid = LicenseHelper.IsLicenseValid(_deviceId, out _, out var message);
            _lblLicense.ForeColor = valid ? Color.FromArgb(39, 174, 96) : Color.FromArgb(192, 57, 43);
            _lblLicense.Text = message;
        }

        /// <summary>Runs one licence call with the buttons off, then shows its result or error.</summary>
        private async Task RunAsync(string progress, Func<Task<(bool Success, string? Error)>> call, string success)
        {
            SetBusy(true);
            ShowStatus(progress, false);
            try
            {
                // A failed call that returns no error text still gets a generic message.
                var (ok, error) = await call();
                ShowStatus(ok ? success : error ?? "The request failed.", !ok);
            }
            finally
            {
                SetBusy(false);
                // This runs after success or failure, because a successful call rewrites the
                // licence file this label reflects.
                ShowLicenseState();
            }
        }

        private async void BtnBuy_Click(object sender, EventArgs e)
        {
            // Math.Max guards against SelectedIndex being -1, falling back to 1 month.
            int months = ExtensionMonths[Math.Max(0, _cmbMonths.SelectedIndex)];
            SetBusy(true);
            ShowStatus("Creating the payment…", false);
            _paymentCts = new CancellationTokenSource();
            _btnCancel.Visible = true;
            try
            {
                var checkout = await LicenseService.CreateCheckoutAsync(_deviceId, months);
                // Returning here still runs the finally block, which hides Cancel and re-enables
                // the buttons.
                if (!checkout.Success) { ShowStatus(checkout.Error, true); return; }
                // If the browser cannot be started, the URL is shown so it can be opened by hand,
                // and polling continues anyway.
                try { Process.Start(checkout.CheckoutUrl); }
                catch (Exception ex) { ShowStatus($"Open {checkout.CheckoutUrl} in your browser ({ex.Message}).", false); }

                // Progress<string> captures the UI thread's context when created, so status
                // reports from the poll are posted back to the form's thread.
                var progress = new Progress<string>(text => ShowStatus(text, false));
                var payment = await LicenseService.PollForPaymentTokenAsync(checkout.SessionId, progress, _paymentCts.Token);
                if (!payment.Success) { ShowStatus(payment.Error, true); return; }
                // The token is placed in the text box, so it can still be redeemed by hand if the
                // automatic redeem fails.
                _txtToken.Text = payment.Token;
                var (ok, error) = await LicenseService.RedeemTokenAsync(_deviceId, payment.Token);
                ShowStatus(ok ? "Payment received; licence extended." : error, !ok);
            }
            finally
            {
                _btnCancel.Visible = false;
                // The source is disposed and cleared, so later Cancel clicks and FormClosing find
                // null and do nothing.
                _paymentCts.Dispose();
                _paymentCts = null;
                SetBusy(false);
                ShowLicenseState();
            }
        }

        private void SetBusy(bool busy)
        {
            // Only the three action buttons are disabled. Cancel, Copy and Close stay usable, so a
            // purchase can still be cancelled mid-poll.
            _btnRequest.Enabled = _btnRedeem.Enabled = _btnBuy.Enabled = !busy;
            UseWaitCursor = busy;
        }

        private void ShowStatus(string text, bool error)
        {
            // Awaited calls can complete after the form has closed, so updates to a disposed label
            // are skipped.
            if (IsDisposed) return;
            _lblStatus.ForeColor = error ? Color.FromArgb(192, 57, 43) : Color.DimGray;
            _lblStatus.Text = text;
        }

        private static Label MakeLabel(string text) => new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(44, 62, 80),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold)
        };

        private static Button MakeButton(string text) => new Button
        {
            Text = text,
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(41, 128, 185),
            Cursor = Cursors.Hand,
            Margin = new Padding(2, 6, 2, 6)
        };
    }
}
