/*
 * Builds and runs a settings window where the user picks an AI vendor and model, enters per-vendor
 * keys and Azure connection details, and saves them through AIConfigService. The three static
 * arrays are parallel by index, and the vendor combo's selected index drives everything else:
 * which key field is checked, whether the Azure rows show, and which default model is seeded.
 * LoadSettings fills the controls after BuildUI creates them. Test Connection and Load Models both
 * validate the inputs, then build a provider from a fresh AIConfiguration made by BuildConfig.
 * Save writes that same configuration and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using cakecodex.ai.Models;
using cakecodex.ai.Providers;
using cakecodex.ai.Services;

namespace gardeto.addin.Ribbon.Forms
{
    public class AISettingsDialog : Form
    {
        /// <summary>
        /// These three arrays are parallel: index 0 is OpenAI, 1 is Claude and 2 is Azure. IsAzure,
        /// CurrentVendorName and CurrentKeyField hard-code the same indexes, so the order must stay
        /// in step everywhere.
        /// </summary>
        private static readonly string[] VendorNames = { "OpenAI", "Claude (Anthropic)", "Azure OpenAI" };
        private static readonly string[] VendorKeys = { "openai", "claude", "azure" };
        /// <summary>
        /// An empty default for Azure makes SeedModel leave the model list empty, because the
        /// deployment name is typed by the user.
        /// </summary>
        private static readonly string[] DefaultModels = { "gpt-4o", "claude-sonnet-4-6", "" };

        private TableLayoutPanel _layout;
        private ComboBox _cmbVendor, _cmbModel;
        private Button _btnLoadModels;
        private TextBox _txtOpenAiKey, _txtClaudeKey;
        // Azure rows stay hidden until the Azure vendor is selected.
        private Label _lblAzureKey, _lblAzureEndpoint, _lblAzureApiVersion;
        private TextBox _txtAzureKey, _txtAzureEndpoint, _txtAzureApiVersion;
        private CheckBox _chkShowKey;
        private Button _btnTest;
        private Label _lblTestResult;
        private Button _btnSave, _btnCancel;

        /// <summary>
        /// These must equal the row indexes used when the Azure controls are added and when
        /// RowStyles are sized. ApplyVendorVisibility collapses exactly these RowStyles entries.
        /// </summary>
        private const int AzureKeyRow = 4;
        private const int AzureEndpointRow = 5;
        private const int AzureApiVersionRow = 6;

        private readonly ToolTip _toolTip = new ToolTip();

        public AISettingsDialog()
        {
            // BuildUI must run first, because LoadSettings writes into the controls it creates.
            BuildUI();
            LoadSettings();
        }

        private void BuildUI()
        {
            Text = "AI Settings";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(920, 620);
            MinimumSize = new Size(760, 620);
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.White;

            _layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 10,
                ColumnCount = 3,
                Padding = new Padding(16, 16, 16, 12),
                BackColor = Color.White
            };
            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            // This percent row, row 8, holds no control. It absorbs spare height, which pins the
            // button row to the bottom.
            _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));

            // Row 0 — Vendor
            _layout.Controls.Add(MakeLabel("Vendor:"), 0, 0);
            _cmbVendor = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 6, 0, 6)
            };
            _cmbVendor.Items.AddRange(VendorNames);
            // Setting SelectedIndex in LoadSettings also raises this event, so the handler must
            // tolerate running during initial load.
            _cmbVendor.SelectedIndexChanged += CmbVendor_SelectedIndexChanged;
            _layout.Controls.Add(_cmbVendor, 1, 0);
            // Spanning columns 1–2 gives the vendor combo the full width, since column 2 holds no
            // button on this row.
            _layout.SetColumnSpan(_cmbVendor, 2);

            // Row 1 — Model + Load Models
            _layout.Controls.Add(MakeLabel("Model:"), 0, 1);
            _cmbModel = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 6, 4, 6)
            };
            _layout.Controls.Add(_cmbModel, 1, 1);

            _btnLoadModels = new Button
            {
                Text = "Load Models",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(41, 128, 185),
                Cursor = Cursors.Hand,
                Margin = new Padding(2, 10, 2, 10)
            };
            _btnLoadModels.FlatAppearance.BorderSize = 0;
            // PopulateModelsAsync reports its own failures in the status label, so this handler
            // only awaits it.
            _btnLoadModels.Click += async (s, e) => await PopulateModelsAsync();
            _layout.Controls.Add(_btnLoadModels, 2, 1);

            // Row 2 — OpenAI Key + Show keys
            _layout.Controls.Add(MakeLabel("OpenAI Key:"), 0, 2);
            _txtOpenAiKey = MakeKeyTextBox();
            _layout.Controls.Add(_txtOpenAiKey, 1, 2);

            _chkShowKey = new CheckBox
            {
                Text = "Show keys",
                Dock = DockStyle.Fill,
                Margin = new Padding(2, 10, 2, 10)
            };
            _chkShowKey.CheckedChanged += (s, e) =>
            {
                // A PasswordChar of '\0' shows plain text. The handler touches the Claude and
                // Azure boxes, which are created further down; this is fine, since it only runs
                // after construction.
                char pwd = _chkShowKey.Checked ? '\0' : '●';
                _txtOpenAiKey.PasswordChar = pwd;
                _txtClaudeKey.PasswordChar = pwd;
                _txtAzureKey.PasswordChar = pwd;
            };
            _layout.Controls.Add(_chkShowKey, 2, 2);

            // Row 3 — Claude Key
            _layout.Controls.Add(MakeLabel("Claude Key:"), 0, 3);
            _txtClaudeKey = MakeKeyTextBox();
            _layout.Controls.Add(_txtClaudeKey, 1, 3);

            // Row 4 — Azure API Key (Azure only)
            _lblAzureKey = MakeLabel("Azure Key:");
            _layout.Controls.Add(_lblAzureKey, 0, AzureKeyRow);
            _txtAzureKey = MakeKeyTextBox();
            _layout.Controls.Add(_txtAzureKey, 1, AzureKeyRow);

            // Row 5 — Azure Endpoint (Azure only)
            _lblAzureEndpoint = MakeLabel("Azure Endpoint:");
            _layout.Controls.Add(_lblAzureEndpoint, 0, AzureEndpointRow);
            _txtAzureEndpoint = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 6, 4, 6) };
            // The endpoint and API-version boxes span into column 2 because no button sits beside
            // them.
            _toolTip.SetToolTip(_txtAzureEndpoint, "e.g. https://my-resource.openai.azure.com");
            _layout.Controls.Add(_txtAzureEndpoint, 1, AzureEndpointRow);
            _layout.SetColumnSpan(_txtAzureEndpoint, 2);

            // Row 6 — Azure API Version (Azure only)
            _lblAzureApiVersion = MakeLabel("Azure API Version:");
            _layout.Controls.Add(_lblAzureApiVersion, 0, AzureApiVersionRow);
            _txtAzureApiVersion = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 6, 4, 6) };
            _layout.Controls.Add(_txtAzureApiVersion, 1, AzureApiVersionRow);
            _layout.SetColumnSpan(_txtAzureApiVersion, 2);

            // Row 7 — Test Connection + Result
            var testPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                BackColor = Color.White
            };
            testPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            testPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _btnTest = new Button
            {
                Text = "Test Connection",
                Dock = DockStyle.Left,
                Width = 160,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(41, 128, 185),
                Cursor = Cursors.Hand,
                Margin = new Padding(2, 6, 2, 0)
            };
            _btnTest.FlatAppearance.BorderSize = 0;
            _btnTest.Click += BtnTest_Click;
            testPanel.Controls.Add(_btnTest, 0, 0);

            _lblTestResult = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.DimGray,
                Font = new Font("Segoe UI", 8.5f),
                Margin = new Padding(8, 6, 0, 0)
            };
            testPanel.Controls.Add(_lblTestResult, 1, 0);

            // The test panel starts in column 1 so the button lines up with the input fields above
            // it.
            _layout.Controls.Add(testPanel, 1, 7);
            _layout.SetColumnSpan(testPanel, 2);

            // Row 9 — Save + Cancel
            var btnRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = Color.White,
                Padding = new Padding(0, 6, 0, 0)
            };

            _btnCancel = new Button
            {
                Text = "Cancel",
                Width = 90,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(44, 62, 80),
                BackColor = Color.FromArgb(220, 220, 220),
                Cursor = Cursors.Hand,
                Margin = new Padding(6, 0, 0, 0)
            };
            _btnCancel.FlatAppearance.BorderSize = 0;
            _btnCancel.Click += (s, e) => Close();

            _btnSave = new Button
            {
                Text = "Save",
                Width = 90,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(39, 174, 96),
                Cursor = Cursors.Hand,
                Margin = new Padding(0)
            };
            _btnSave.FlatAppearance.BorderSize = 0;
            _btnSave.Click += BtnSave_Click;

            btnRow.Controls.Add(_btnCancel);
            btnRow.Controls.Add(_btnSave);
            _layout.Controls.Add(btnRow, 0, 9);
            _layout.SetColumnSpan(btnRow, 3);

            Controls.Add(_layout);
            // Enter triggers Save and Esc triggers Cancel.
            AcceptButton = _btnSave;
            CancelButton = _btnCancel;
        }

        private static TextBox MakeKeyTextBox() => new TextBox
        {
            Dock = DockStyle.Fill,
            PasswordChar = '●',
            Margin = new Padding(0, 6, 4, 6)
        };

        private void LoadSettings()
        {
            var cfg = AIConfigService.Load();
            // An unknown or missing vendor resolves to index 0, OpenAI. For example, a stored
            // "Claude" lowercases to "claude" and gives index 1.
            int idx = Array.IndexOf(VendorKeys, (cfg.Vendor ?? "openai").ToLowerInvariant());
            _cmbVendor.SelectedIndex = idx >= 0 ? idx : 0;

            // Each vendor gets its own saved key; fall back to the generic ApiKey for the matching vendor.
            _txtOpenAiKey.Text = cfg.OpenAiApiKey
                ?? (string.Equals(cfg.Vendor, "openai", StringComparison.OrdinalIgnoreCase) ? cfg.ApiKey : null) ?? string.Empty;
            _txtClaudeKey.Text = cfg.ClaudeApiKey
                ?? (string.Equals(cfg.Vendor, "claude", StringComparison.OrdinalIgnoreCase) ? cfg.ApiKey : null) ?? string.Empty;
            _txtAzureKey.Text = cfg.AzureApiKey
                ?? (string.Equals(cfg.Vendor, "azure", StringComparison.OrdinalIgnoreCase) ? cfg.ApiKey : null) ?? string.Empty;
            _txtAzureEndpoint.Text = cfg.AzureEndpoint ?? string.Empty;
            _txtAzureApiVersion.Text = string.IsNullOrWhiteSpace(cfg.AzureApiVersion) ? "2024-10-21" : cfg.AzureApiVersion;

            // This runs after the vendor SelectedIndexChanged event, which seeded the vendor
            // default. Here the saved model replaces that default.
            SeedModel(_cmbVendor.SelectedIndex, cfg.Model);
            ApplyVendorVisibility();
        }

        private void CmbVendor_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The previous status message refers to the old vendor, so it is cleared. The model
            // list is reseeded with that vendor's default, discarding the old vendor's model.
            _lblTestResult.Text = string.Empty;
            SeedModel(_cmbVendor.SelectedIndex, null);
            ApplyVendorVisibility();
        }

        private void ApplyVendorVisibility()
        {
            bool isAzure = IsAzure;
            _lblAzureKey.Visible = _txtAzureKey.Visible = isAzure;
            _lblAzureEndpoint.Visible = _txtAzureEndpoint.Visible = isAzure;
            _lblAzureApiVersion.Visible = _txtAzureApiVersion.Visible = isAzure;
            // The rows are Absolute-sized, so a height of 0 collapses them fully. Hiding only the
            // controls would leave blank 50-pixel gaps.
            _layout.RowStyles[AzureKeyRow].Height = isAzure ? 50 : 0;
            _layout.RowStyles[AzureEndpointRow].Height = isAzure ? 50 : 0;
            _layout.RowStyles[AzureApiVersionRow].Height = isAzure ? 50 : 0;

            _btnLoadModels.Visible = !isAzure;
            // For Azure, the Load Models button is hidden. The model box then widens into column 2
            // and becomes editable, so a deployment name can be typed rather than picked.
            _layout.SetColumnSpan(_cmbModel, isAzure ? 2 : 1);
            _cmbModel.DropDownStyle = isAzure ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
        }

        // ── Test connection ──────────────────────────────────────
        private async void BtnTest_Click(object sender, EventArgs e)
        {
            // The same checks as Save apply, so a test reflects exactly what would be saved.
            string validation = ValidateInputs(requireModel: true);
            if (validation != null) { ShowStatus(validation, Color.OrangeRed); return; }

            // Disabling the button stops overlapping test requests while the await is pending. The
            // finally block re-enables it even after a failure.
            _btnTest.Enabled = false;
            _lblTestResult.Text = "Testing…";
            _lblTestResult.ForeColor = Color.DimGray;
            try
            {
                // A throwaway provider is built from the current, unsaved field values. Any
                // exception from creation or from the request ends up as the red status text.
                var provider = CompletionProviderFactory.Create(BuildConfig());
                await provider.CompleteAsync(
                    new CompletionRequest { SystemPrompt = "You are a helpful assistant.", UserPrompt = "Reply with exactly: OK" },
                    CancellationToken.None);
                ShowStatus("✓ Connected", Color.FromArgb(39, 174, 96));
            }
            catch (Exception ex)
            {
                ShowStatus("✗ " + ex.Message, Color.Red);
            }
            finally
            {
                _btnTest.Enabled = true;
            }
        }

        // ── Save ─────────────────────────────────────────────────
        private void BtnSave_Click(object sender, EventArgs e)
        {
            string validation = ValidateInputs(requireModel: true);
            if (validation != null)
            {
                MessageBox.Show(validation, "AI Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                (IsAzure ? _txtAzureKey : CurrentKeyField()).Focus();
                return;
            }
            // The window closes only after a successful save. A failed validation keeps it open.
            AIConfigService.Save(BuildConfig());
            Close();
        }

        // ── Populate model list from live API ────────────────────
        private async Task PopulateModelsAsync()
        {
            // A model is not required here, since the point is to fetch the list of models.
            string validation = ValidateInputs(requireModel: false);
            if (validation != null) { ShowStatus(validation, Color.OrangeRed); return; }

            int idx = _cmbVendor.SelectedIndex;
            // The typed or selected model is captured before any change, so it can be restored or
            // kept on failure.
            string current = _cmbModel.Text;

            // The vendor stays fixed while its list loads, so the result cannot land on another
            // vendor.
            _cmbVendor.Enabled = false;
            _btnLoadModels.Enabled = false;
            _cmbModel.Enabled = false;
            _lblTestResult.ForeColor = Color.DimGray;
            _lblTestResult.Text = "Loading…";
            try
            {
                var provider = CompletionProviderFactory.Create(BuildConfig());
                // A null result from the provider is treated as an empty list.
                var models = (await provider.ListModelsAsync(5, CancellationToken.None))?.ToList()
                             ?? new List<string>();

                // Keep the currently saved model selectable even if the API didn't return it.
                if (!string.IsNullOrWhiteSpace(current) && !models.Contains(current))
                    models.Insert(0, current);

                // An empty result restores the previous single-item list through SeedModel rather
                // than leaving the combo blank.
                if (models.Count == 0)
                {
                    SeedModel(idx, current);
                    ShowStatus("No models returned.", Color.OrangeRed);
                    return;
                }

                SetModelItems(models, current);
                ShowStatus($"✓ Loaded {models.Count} model(s)", Color.FromArgb(39, 174, 96));
            }
            catch (Exception ex)
            {
                SeedModel(idx, current);
                // Long messages are cut to keep the status label short. A 100-character message
                // shows its first 80 characters followed by "…".
                string detail = ex.Message.Length > 80 ? ex.Message.Substring(0, 80) + "…" : ex.Message;
                ShowStatus("✗ Couldn't load: " + detail, Color.Red);
            }
            finally
            {
                // Re-enabling happens in finally, so every return path and every exception unlocks
                // the controls.
                _cmbVendor.Enabled = true;
                _btnLoadModels.Enabled = true;
                _cmbModel.Enabled = true;
            }
        }

        /// <summary>
        /// This builds a one-item list at most. A non-blank current model wins; otherwise the
        /// vendor's default from DefaultModels is used. For example, idx 0 with a null current
        /// gives ["gpt-4o"], while idx 2 with a null current gives an empty list because the Azure
        /// default is blank.
        /// </summary>
        private void SeedModel(int idx, string current)
        {
            var items = new List<string>();
            if (!string.IsNullOrWhiteSpace(current))
                items.Add(current);
            else if (idx >= 0 && idx < DefaultModels.Length && !string.IsNullOrWhiteSpace(DefaultModels[idx]))
                items.Add(DefaultModels[idx]);

            // The first item is selected if there is one. With no items, nothing is selected.
            SetModelItems(items, items.Count > 0 ? items[0] : null);
        }

        private void SetModelItems(IList<string> items, string select)
        {
            // BeginUpdate/EndUpdate suppress redrawing while the list is rebuilt item by item.
            _cmbModel.BeginUpdate();
            _cmbModel.Items.Clear();
            foreach (var item in items) _cmbModel.Items.Add(item);
            // The requested entry is selected only if it is present. Otherwise the first item is
            // selected, so a non-empty list always ends with a selection.
            if (!string.IsNullOrWhiteSpace(select) && _cmbModel.Items.Contains(select))
                _cmbModel.SelectedItem = select;
            else if (_cmbModel.Items.Count > 0)
                _cmbModel.SelectedIndex = 0;
            _cmbModel.EndUpdate();
        }

        // ── Helpers ──────────────────────────────────────────────
        private AIConfiguration BuildConfig()
        {
            int i = _cmbVendor.SelectedIndex;
            // An out-of-range index, such as -1 before any selection, falls back to "openai".
            string vendorKey = (i >= 0 && i < VendorKeys.Length) ? VendorKeys[i] : "openai";

            var cfg = new AIConfiguration
            {
                Vendor = vendorKey,
                Model = _cmbModel.Text?.Trim(),
                OpenAiApiKey = _txtOpenAiKey.Text.Trim(),
                ClaudeApiKey = _txtClaudeKey.Text.Trim(),
                AzureApiKey = _txtAzureKey.Text.Trim(),
                AzureEndpoint = _txtAzureEndpoint.Text.Trim(),
                AzureApiVersion = _txtAzureApiVersion.Text.Trim()
            };
            // The generic ApiKey is filled last, after every per-vendor field has been set.
            cfg.ApiKey = cfg.ActiveApiKey();
            return cfg;
        }

        /// <summary>
        /// This returns the first problem found as a user-facing message, or null when the inputs
        /// pass. The checks run in this order: key, then Azure endpoint, then model if requireModel
        /// is set.
        /// </summary>
        private string ValidateInputs(bool requireModel)
        {
            // Only the active vendor's key is checked, so other vendors' boxes may be left empty.
            if (string.IsNullOrWhiteSpace(CurrentKey()))
                return $"Enter the {CurrentVendorName()} API key first.";
            if (IsAzure && string.IsNullOrWhiteSpace(_txtAzureEndpoint.Text))
                return "Enter the Azure endpoint URL (https://<resource>.openai.azure.com).";
            if (requireModel && string.IsNullOrWhiteSpace(_cmbModel.Text))
                return IsAzure ? "Enter the Azure deployment name (e.g. gpt-4.1)." : "Select a model first.";
            return null;
        }

        private void ShowStatus(string text, Color color)
        {
            _lblTestResult.ForeColor = color;
            _lblTestResult.Text = text;
        }

        /// <summary>
        /// Index 1 maps to Claude and index 2 to Azure in the helpers below. Any other index,
        /// including 0 or -1, maps to OpenAI.
        /// </summary>
        private int CurrentVendorIndex() => _cmbVendor.SelectedIndex;
        private bool IsAzure => CurrentVendorIndex() == 2;
        private string CurrentVendorName() => CurrentVendorIndex() == 1 ? "Claude" : CurrentVendorIndex() == 2 ? "Azure" : "OpenAI";
        private TextBox CurrentKeyField() => CurrentVendorIndex() == 1 ? _txtClaudeKey : (CurrentVendorIndex() == 2 ? _txtAzureKey : _txtOpenAiKey);
        private string CurrentKey() => CurrentKeyField().Text.Trim();

        private static Label MakeLabel(string text) => new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(44, 62, 80),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Margin = new Padding(0, 6, 8, 6)
        };
    }
}
