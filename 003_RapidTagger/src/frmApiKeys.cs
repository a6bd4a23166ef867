/*
 * Edits the AcoustID and Ixrario credentials held in SettingsManager.Current as a modal dialog,
 * and runs the Ixrario browser sign-in. The constructor builds the controls, loads the current
 * settings into them and wires the handlers. BtnOK_Click checks the input, writes the values back
 * and saves; Cancel leaves the settings as they were. The field _signInCts is the shared state for
 * a pending sign-in: while it is set, ShowAccount shows the waiting text and turns the sign-in
 * button into Cancel, and closing the form cancels it. BtnTestAcoustId_Click sends one lookup with
 * the typed key and reports the service's answer.
 */
namespace RapidTagger
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Net.Http;
	using System.Text.Json;
	using System.Threading;
	using System.Windows.Forms;

	/// <summary>
	/// Ixrario and, optional, AcoustID credentials.
	/// </summary>
	public class frmApiKeys : ZoomForm
	{
		private readonly CheckBox chkOwnAcoustId;
		private readonly TextBox txtAcoustIdKey;
		private readonly Button btnTestAcoustId;

		private readonly CheckBox chkOwnIxrario;
		private readonly TextBox txtIxrarioKey;

		private readonly Label lblAccount;
		private readonly Button btnSignIn;

		/// <summary>
		/// Non-null only while BtnSignIn_Click awaits SignInAsync; ShowAccount, the sign-in button
		/// and the FormClosing handler all read it to tell a waiting state from a settled one.
		/// </summary>
		private CancellationTokenSource? _signInCts;
		private const string WaitingText = "Waiting for the browser: sign in there, then click Connect RapidTagger.";

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			FormPlacement.CenterOnOwner(this);
		}

		/// <summary>A font created here, released again when the dialog closes.</summary>
		private Font Own(Font font)
		{
			// The Disposed handler is attached only when the first font is added, so it runs once
			// and disposes every font in the list, including fonts added later.
			if (_ownedFonts.Count == 0)
			{
				Disposed += (s, e) => { foreach (var f in _ownedFonts) f.Dispose(); };
			}
			_ownedFonts.Add(font);
			return font;
		}
		private readonly List<Font> _ownedFonts = new();

		public frmApiKeys()
		{
			Text = "Ixrario Account & API Keys";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			// Own ties the font to the dialog's lifetime; the bold font for the Advanced label is
			// derived from this one.
			Font = Own(new Font("Segoe UI", 9F));

			ClientSize = new Size(380, 447);

			// AcoustID (optional personal key)
			var grpAcoustId = new GroupBox
			{
				Text = "AcoustID.org",
				Bounds = new Rectangle(12, 12, 356, 150),
			};

			chkOwnAcoustId = new CheckBox
			{
				Text = "Bring-your-own AcoustID Key",
				AutoSize = true,
				Location = new Point(15, 22),
			};

			txtAcoustIdKey = new TextBox
			{
				Bounds = new Rectangle(33, 48, 230, 23),
			};

			btnTestAcoustId = new FluentButton
			{
				Text = "Test Key",
				Bounds = new Rectangle(271, 47, 70, 25),
				UseVisualStyleBackColor = true,
			};

			var lblAcoustHelp = new Label
			{
				Text = "Your AcoustID application key, used for fingerprint lookups. Unchecked, RapidTagger's own key is used.",
				Bounds = new Rectangle(33, 78, 310, 32),
			};

			var lnkAcoustId = new LinkLabel
			{
				Text = "Get an application key at acoustid.org",
				AutoSize = true,
				Location = new Point(33, 116),
			};
			// Only the exact theme value "Dark" recolors the link; any other value keeps the
			// default link colors.
			if (SettingsManager.Current.Theme == "Dark")
			{
				lnkAcoustId.LinkColor = Color.CornflowerBlue;
				lnkAcoustId.ActiveLinkColor = Color.LightSkyBlue;
			}

			grpAcoustId.Controls.AddRange(new Control[] {
				chkOwnAcoustId, txtAcoustIdKey, btnTestAcoustId, lblAcoustHelp, lnkAcoustId
			});

			// Ixrario
			var grpIxrario = new GroupBox
			{
				Text = "Ixrario.com",
				Bounds = new Rectangle(12, 172, 356, 226),
			};

			lblAccount = new Label
			{
				Bounds = new Rectangle(15, 22, 246, 36),
			};

			btnSignIn = new FluentButton
			{
				Bounds = new Rectangle(266, 22, 75, 25),
				UseVisualStyleBackColor = true,
			};

			var lblSignInHelp = new Label
			{
				Text = "Sign in (or create a free account) on ixrario.com in your browser. "
					+ "Fingerprints and dance keys you submit are then yours.",
				Bounds = new Rectangle(15, 60, 326, 48),
			};

			var lblAdvanced = new Label
			{
				Text = "Advanced",
				AutoSize = true,
				Location = new Point(15, 112),
			};
			lblAdvanced.Font = Own(new Font(Font, FontStyle.Bold));

			chkOwnIxrario = new CheckBox
			{
				Text = "Use a Ixrario app key when not signed in",
				AutoSize = true,
				Location = new Point(15, 132),
			};

			txtIxrarioKey = new TextBox
			{
				Bounds = new Rectangle(33, 158, 308, 23),
				UseSystemPasswordChar = true,
			};

			var lblIxrarioHelp = new Label
			{
				Text = "A key from the Ixrario admin, for submissions without signing in. "
					+ "Searching Ixrario needs no key.",
				Bounds = new Rectangle(33, 186, 310, 32),
			};

			grpIxrario.Controls.AddRange(new Control[] {
				lblAccount, btnSignIn, lblSignInHelp, lblAdvanced, chkOwnIxrario, txtIxrarioKey, lblIxrarioHelp
			});

			// Buttons
			var btnOK = new FluentButton
			{
				Text = "OK",
				Bounds = new Rectangle(212, 410, 75, 25),
				UseVisualStyleBackColor = true,
			};

			var btnCancel = new FluentButton
			{
				Text = "Cancel",
				DialogResult = DialogResult.Cancel,
				Bounds = new Rectangle(293, 410, 75, 25),
				UseVisualStyleBackColor = true,
			};

			Controls.AddRange(new Control[] { grpAcoustId, grpIxrario, btnOK, btnCancel });

			// OK has no DialogResult, unlike Cancel, so pressing it or Enter only runs
			// BtnOK_Click, which sets the result after its checks; an empty required key thus
			// keeps the dialog open.
			AcceptButton = btnOK;
			CancelButton = btnCancel;
			AutoScaleDimensions = new SizeF(7F, 15F);
			AutoScaleMode = AutoScaleMode.Font;

			// Load settings
			var s = SettingsManager.Current;
			chkOwnAcoustId.Checked = s.UseOwnAcoustIdKey;
			txtAcoustIdKey.Text = s.AcoustIdApiKey ?? "";
			// The box starts checked only when the flag is set and a non-blank key is stored: a
			// true flag with key "  " shows unchecked.
			chkOwnIxrario.Checked = s.UseOwnIxrarioKey && !string.IsNullOrWhiteSpace(s.IxrarioApiKey);
			txtIxrarioKey.Text = s.IxrarioApiKey ?? "";
			// Runs before the CheckedChanged handlers are attached, so the starting enabled states
			// come from this call rather than from an event.
			UpdateEnabled();

			chkOwnAcoustId.CheckedChanged += (_, _) => UpdateEnabled();
			chkOwnIxrario.CheckedChanged += (_, _) => UpdateEnabled();
			btnTestAcoustId.Click += BtnTestAcoustId_Click;
			lnkAcoustId.LinkClicked += (_, _) =>
			{
				IxrarioAuth.OpenBrowser("https://acoustid.org/new-application");
			};
			btnOK.Click += BtnOK_Click;
			btnSignIn.Click += BtnSignIn_Click;

			ShowAccount();
			// Closing while a sign-in waits cancels its token; the sign-in handler then sees
			// IsDisposed and returns before touching any control.
			FormClosing += (_, _) => _signInCts?.Cancel();
		}

		/// <summary>Says who the shared Ixrario page is signed in as, and what the button does.</summary>
		private void ShowAccount()
		{
			// A pending sign-in takes priority; otherwise a non-null Describe result names the
			// account.
			lblAccount.Text = _signInCts != null ? WaitingText
				: IxrarioAuth.Describe() is { } name ? "Signed in as " + name
				: "Not signed in.";
			btnSignIn.Text = _signInCts != null ? "Cancel"
				: IxrarioAuth.IsSignedIn ? "Sign out" : "Sign in";
		}

		private async void BtnSignIn_Click(object? sender, EventArgs e)
		{
			// A second press while waiting cancels, instead of opening a second browser tab
			// that nobody points at.
			if (_signInCts != null)
			{
				_signInCts.Cancel();
				return;
			}

			if (IxrarioAuth.IsSignedIn)
			{
				// Disabled during sign-out so a second press cannot start another call; re-enabled
				// only if the dialog still exists.
				btnSignIn.Enabled = false;
				await IxrarioAuth.SignOutAsync();
				if (IsDisposed) return;
				btnSignIn.Enabled = true;
				ShowAccount();
				return;
			}

			// The using scope disposes the source when the handler ends; _signInCts is cleared in
			// finally before that, so no later press cancels a disposed source.
			using var cts = new CancellationTokenSource();
			_signInCts = cts;
			ShowAccount();

			string? notice;
			try
			{
				notice = await IxrarioAuth.SignInAsync(cts.Token);
			}
			catch (Exception ex)
			{
				// Any exception from SignInAsync becomes the notice, shown like a regular one once
				// the dialog is back in front.
				notice = "The sign-in failed: " + ex.Message;
			}
			finally
			{
				_signInCts = null;
			}

			// The await can finish after the dialog was closed; then nothing on it may be updated.
			if (IsDisposed) return;
			ShowAccount();

			// Bring the dialog back in front of the browser so the notice is not hidden.
			Activate();
			// A null or empty notice means nothing to report, so no message box appears.
			if (!string.IsNullOrEmpty(notice))
			{
				frmFancyMessage.Show(this, notice, "Ixrario Sign In",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		private void UpdateEnabled()
		{
			txtAcoustIdKey.Enabled = chkOwnAcoustId.Checked;
			btnTestAcoustId.Enabled = chkOwnAcoustId.Checked;
			txtIxrarioKey.Enabled = chkOwnIxrario.Checked;
		}

		private void BtnOK_Click(object? sender, EventArgs e)
		{
			var acoustIdKey = txtAcoustIdKey.Text.Trim();
			var ixrarioKey = txtIxrarioKey.Text.Trim();

			// Only checked options are validated; a key whose box is unchecked is still saved as
			// its trimmed text.
			if (chkOwnAcoustId.Checked && acoustIdKey.Length == 0)
			{
				frmFancyMessage.Show(this,
					"Enter your AcoustID key, or uncheck \"Bring-your-own AcoustID Key\" to use RapidTagger's.",
					"AcoustID Key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				txtAcoustIdKey.Focus();
				return;
			}

			if (chkOwnIxrario.Checked && ixrarioKey.Length == 0)
			{
				frmFancyMessage.Show(this,
					"Enter your Ixrario app key, or uncheck \"Use a Ixrario app key when not signed in\".",
					"Ixrario Key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				txtIxrarioKey.Focus();
				return;
			}

			var s = SettingsManager.Current;
			s.UseOwnAcoustIdKey = chkOwnAcoustId.Checked;
			s.AcoustIdApiKey = acoustIdKey;
			s.UseOwnIxrarioKey = chkOwnIxrario.Checked;
			s.IxrarioApiKey = ixrarioKey;
			// Settings are saved before the dialog closes, so the new values hold even if the
			// caller ignores the result.
			SettingsManager.Save();

			DialogResult = DialogResult.OK;
			Close();
		}

		private async void BtnTestAcoustId_Click(object? sender, EventArgs e)
		{
			var key = txtAcoustIdKey.Text.Trim();
			if (key.Length == 0)
			{
				frmFancyMessage.Show(this, "Enter an AcoustID key to test.", "AcoustID Key",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// The button stays disabled during the request so one test runs at a time.
			btnTestAcoustId.Enabled = false;
			btnTestAcoustId.Text = "Testing...";
			try
			{
				using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
				http.DefaultRequestHeaders.Add("User-Agent", AppInfo.UserAgent);

				// No duration: an unknown uuid is reported in the body, so either answer
				// says the key itself is fine.
				var url = SettingsManager.Current.AcoustIdApiUrl + "/v2/lookup?client=" + Uri.EscapeDataString(key) +
					"&trackid=9ff43b6a-4f16-427c-93c2-92307ca505e0";
				using var response = await http.GetAsync(url);
				var body = await response.Content.ReadAsStringAsync();
				// The dialog may have closed during the request; then no message is shown.
				if (IsDisposed) return;

				// A body that is not JSON makes Parse throw, which lands in the catch as "could
				// not be tested".
				using var doc = JsonDocument.Parse(body);
				var root = doc.RootElement;
				if (root.TryGetProperty("status", out var status) && status.GetString() == "ok")
				{
					frmFancyMessage.Show(this, "The key works.", "AcoustID Key",
						MessageBoxButtons.OK, MessageBoxIcon.Information);
					return;
				}

				// The reason is read from error.message; a body with neither "ok" status nor that
				// field reports "unexpected answer".
				var message = root.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var msg)
					? msg.GetString() ?? "unknown error" : "unexpected answer";
				frmFancyMessage.Show(this, "AcoustID refused the key: " + message, "AcoustID Key",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (Exception ex)
			{
				if (IsDisposed) return;
				frmFancyMessage.Show(this, "The key could not be tested: " + ex.Message, "AcoustID Key",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				if (!IsDisposed)
				{
					btnTestAcoustId.Text = "Test Key";
				}
				if (!IsDisposed)
				{
					// The button is re-enabled from the checkbox rather than set to true, since
					// the box may have been unchecked while the test ran.
					btnTestAcoustId.Enabled = chkOwnAcoustId.Checked;
				}
			}
		}
	}
}
