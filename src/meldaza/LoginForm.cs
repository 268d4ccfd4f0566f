/*
 * Shows a borderless, draggable login window and checks the typed credentials either against a
 * local SQLite Usuarios table or through Firebase, depending on the loaded settings. The
 * constructor builds the controls and hooks size and lifecycle events to SolicitarRefrescoLogin,
 * which queues AplicarLayoutLogin on the message loop so that CenterCard repositions everything
 * once per burst of events. Clicking the login button or pressing Enter runs Login, which chooses
 * LoginLocal or LoginFirebaseAsync. On success, either path sets UsuarioLogueado, stores the role
 * string in Tag, sets DialogResult to OK and closes the form. A helper label under the button
 * shows the active mode and opens a diagnostic box on double-click.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Configuration;

namespace Meldaza
{
    public class LoginForm : Form
    {
        // PANELES
        Panel left, right, card, shadow, topbar;

        // INPUTS
        TextBox txtUser, txtPass;
        Panel lineUser, linePass;

        // LOGIN
        Button btnLogin, btnClose, btnMin;
        PictureBox logo;
        Label title, sub, loginTitle, loginSub;
        /// <summary>
        /// Drag state for the top bar: dragCursorPoint and dragFormPoint hold the screen cursor and
        /// form location captured on mouse-down, and dragging stays true until mouse-up.
        /// </summary>
        bool dragging;
        Point dragCursorPoint;
        Point dragFormPoint;
        /// <summary>
        /// loginLayoutPending is true while a queued layout pass has not yet run, so further
        /// requests are folded into it; loginLayoutExtraPasses counts follow-up passes still owed
        /// after that pass.
        /// </summary>
        bool loginLayoutPending;
        int loginLayoutExtraPasses;

        /// <summary>
        /// Filled only on a successful login: with the entered user name in local mode, or with the
        /// profile's DisplayName in Firebase mode. Tag carries the matching role.
        /// </summary>
        public string UsuarioLogueado = "";

        public LoginForm()
        {
            MinimumSize = new Size(720, 460);
            Size = new Size(940, 560);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(2, 12, 27);
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10f);
            KeyPreview = true;
            // The business name becomes the left-panel title, and the logo path goes to
            // CargarLogoLogin, which falls back to a drawn logo.
            var (clienteNombre, clienteLogoRuta) = Database.ObtenerDatosNegocio();

            // TOPBAR
            topbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = Color.FromArgb(2, 12, 27)
            };
            Controls.Add(topbar);
            // Only the top bar moves the window, because the form has no system border.
            ActivarArrastre(topbar);

            var appName = new Label
            {
                Text = "PUNTO DE VENTA POP",
                ForeColor = Color.FromArgb(160, 170, 190),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(18, 14)
            };
            topbar.Controls.Add(appName);

            btnClose = CrearBotonVentana("X", Color.FromArgb(220, 60, 60));
            btnClose.Click += (s, e) => Close();
            topbar.Controls.Add(btnClose);

            btnMin = CrearBotonVentana("-", Color.FromArgb(30, 58, 138));
            btnMin.Click += (s, e) => WindowState = FormWindowState.Minimized;
            topbar.Controls.Add(btnMin);

            // SOMBRA
            shadow = new Panel
            {
                BackColor = Color.FromArgb(1, 8, 18)
            };
            // The shadow panel is sized and offset by CenterCard, which then sends it behind the
            // card.
            Controls.Add(shadow);

            // CARD
            card = new Panel
            {
                BackColor = Color.FromArgb(5, 20, 40)
            };
            Controls.Add(card);

            // Draws a 1-pixel border along the same 18-radius rounded path that CenterCard uses to
            // clip the card's Region, so the outline follows the clipped corners.
            card.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var path = GetRounded(card.ClientRectangle, 18))
                using (var pen = new Pen(Color.FromArgb(30, 58, 138), 1))
                {
                    e.Graphics.DrawPath(pen, path);
                }
            };

            // LEFT
            left = new Panel
            {
                BackColor = Color.FromArgb(10, 26, 51)
            };
            card.Controls.Add(left);

            logo = new PictureBox
            {
                Size = new Size(118, 118),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(14, 23, 43)
            };
            // The image is a copy detached from its file, so the logo file is not held open.
            logo.Image = CargarLogoLogin(clienteLogoRuta);
            left.Controls.Add(logo);

            title = new Label
            {
                Text = clienteNombre,
                Font = new Font("Segoe UI", 17f, FontStyle.Bold),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false
            };
            left.Controls.Add(title);

            sub = new Label
            {
                Text = "SISTEMA POS EMPRESARIAL",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 140, 0),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false
            };
            left.Controls.Add(sub);

            var brandLine = new Label
            {
                Text = "Gestion de ventas, caja e inventario",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(150, 165, 190),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Name = "brandLine"
            };
            left.Controls.Add(brandLine);

            // RIGHT
            right = new Panel
            {
                BackColor = Color.FromArgb(5, 20, 40)
            };
            card.Controls.Add(right);

            loginTitle = new Label
            {
                Text = "Iniciar sesion",
                Font = new Font("Segoe UI", 20f, FontStyle.Bold),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false
            };
            right.Controls.Add(loginTitle);

            loginSub = new Label
            {
                Text = "Accede con tu usuario y contrasena",
                Font = new Font("Segoe UI", 10f),
                ForeColor = Color.FromArgb(155, 165, 185),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false
            };
            right.Controls.Add(loginSub);

            (txtUser, lineUser) = CreateInput("Usuario", 150);
            (txtPass, linePass) = CreateInput("Contrasena", 210);
            txtPass.UseSystemPasswordChar = true;

            right.Controls.Add(txtUser);
            right.Controls.Add(txtPass);
            right.Controls.Add(lineUser);
            right.Controls.Add(linePass);

            // BOTON LOGIN
            btnLogin = new Button
            {
                Text = "INICIAR SESION",
                Size = new Size(292, 48),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(34, 197, 94),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = true
            };

            btnLogin.FlatAppearance.BorderSize = 0;
            btnLogin.FlatAppearance.MouseOverBackColor = Color.FromArgb(22, 163, 74);
            btnLogin.FlatAppearance.MouseDownBackColor = Color.FromArgb(21, 128, 61);

            // The custom paint draws over the face inside a rounded path, so the flat hover and
            // press colors set above can only show outside the rounded corners.
            btnLogin.Paint += PintarBotonLogin;
            btnLogin.Click += Login;

            right.Controls.Add(btnLogin);
            // Enter in either text box triggers the same Login handler as a click. While the
            // button is disabled during a Firebase check, Enter does nothing.
            AcceptButton = btnLogin;

            var helper = new Label
            {
                Name = "helper",
                Text = "Usuarios activos solamente pueden entrar",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(120, 135, 160),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false
            };
            right.Controls.Add(helper);
            // A double-click on the helper label opens the diagnostic dump of the settings in
            // effect. ActualizarDiagnosticoLogin rewrites this label's text on Load and on each
            // login.
            helper.DoubleClick += (s, e) => MostrarDiagnosticoLogin();

            // This first pass uses the construction-time client size, before a handle exists. The
            // queued passes below repeat the layout once the real size is known.
            CenterCard();
            // Load, Shown and ResizeEnd request a reinforced pass, which schedules one extra
            // layout after the first. Plain Resize and ClientSizeChanged request a single pass.
            Load += (s, e) => SolicitarRefrescoLogin(reforzar: true);
            Load += (s, e) => ActualizarDiagnosticoLogin();
            Shown += (s, e) => SolicitarRefrescoLogin(reforzar: true);
            Resize += (s, e) => SolicitarRefrescoLogin();
            ResizeEnd += (s, e) => SolicitarRefrescoLogin(reforzar: true);
            ClientSizeChanged += (s, e) => SolicitarRefrescoLogin();
        }

        private void SolicitarRefrescoLogin()
        {
            SolicitarRefrescoLogin(false);
        }

        /// <summary>
        /// Coalesces layout requests into at most one queued pass. It does nothing without a
        /// handle, because BeginInvoke needs one, and it does nothing while the form is minimized.
        /// Example: Load (reforzar) queues a pass and sets the extra count to 1. Shown (reforzar)
        /// then finds the pass pending and only keeps the count at 1. The queued pass lays out,
        /// drops the count to 0 and queues one plain pass, so the burst ends after two layouts.
        /// </summary>
        private void SolicitarRefrescoLogin(bool reforzar)
        {
            if (loginLayoutPending || IsDisposed || !IsHandleCreated || WindowState == FormWindowState.Minimized)
                {
                    // A reinforced request that arrives while a pass is pending still secures the
                    // follow-up pass instead of being lost.
                    if (reforzar && loginLayoutPending)
                    loginLayoutExtraPasses = Math.Max(loginLayoutExtraPasses, 1);
                    return;
                }

                if (reforzar)
                    loginLayoutExtraPasses = Math.Max(loginLayoutExtraPasses, 1);

                loginLayoutPending = true;
                BeginInvoke(new MethodInvoker(() =>
                {
                    // Cleared before laying out, so that any request raised during
                    // AplicarLayoutLogin can queue its own pass.
                    loginLayoutPending = false;
                    if (!IsDisposed && WindowState != FormWindowState.Minimized)
                        AplicarLayoutLogin();

                    // If the layout itself queued a new pass, the owed extra pass is left in the
                    // counter, and that new pass consumes it when it runs.
                    if (!IsDisposed && !loginLayoutPending && loginLayoutExtraPasses > 0)
                    {
                        loginLayoutExtraPasses--;
                        SolicitarRefrescoLogin();
                    }
                }));
            }

        /// <summary>
        /// Layout is suspended while CenterCard moves many controls, so WinForms does not rearrange
        /// after each SetBounds. ResumeLayout(true) then applies the pending layout once, and
        /// Invalidate(true) repaints the form and all its children.
        /// </summary>
        private void AplicarLayoutLogin()
        {
            SuspendLayout();
            try
            {
                CenterCard();
                PerformLayout();
                RefrescarLayoutLogin(this);
            }
            finally
            {
                ResumeLayout(true);
            }
            Invalidate(true);
        }

        /// <summary>
        /// Walks the whole control tree. It forces layout only on docked children, such as the top
        /// bar, whose bounds come from docking rather than from CenterCard.
        /// </summary>
        private static void RefrescarLayoutLogin(Control raiz)
        {
            foreach (Control hijo in raiz.Controls)
            {
                if (hijo.Dock != DockStyle.None)
                    hijo.PerformLayout();

                RefrescarLayoutLogin(hijo);
            }
        }

        // INPUT + LINE
        (TextBox, Panel) CreateInput(string placeholder, int y)
        {
            var txt = new TextBox
            {
                Size = new Size(292, 34),
                Location = new Point(100, y),
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(5, 20, 40),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11f),
                PlaceholderText = placeholder
            };

            var line = new Panel
            {
                Size = new Size(292, 2),
                Location = new Point(100, y + 34),
                BackColor = Color.FromArgb(30, 58, 138)
            };

            txt.GotFocus += (s, e) =>
            {
                line.BackColor = Color.FromArgb(34, 197, 94);
            };

            txt.LostFocus += (s, e) =>
            {
                line.BackColor = Color.FromArgb(30, 58, 138);
            };

            return (txt, line);
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four quarter arcs, in the order top-left (180°),
        /// top-right (270°), bottom-right (0°) and bottom-left (90°). CloseFigure joins them with
        /// straight edges. A radius of zero or less gives a plain rectangle. The caller owns the
        /// returned path and must dispose it.
        /// </summary>
        GraphicsPath GetRounded(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            int diameter = radius * 2;

            if (diameter <= 0)
            {
                path.AddRectangle(rect);
                return path;
            }

            var arc = new Rectangle(rect.Location, new Size(diameter, diameter));

            path.AddArc(arc, 180, 90);
            arc.X = rect.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = rect.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = rect.Left;
            path.AddArc(arc, 90, 90);

            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Sizes everything from the client area, clamping the card to 640–860 wide and 380–450
        /// tall. Example: for a 940×560 client area, availableHeight is 516 and the card is 854×450
        /// at (43, 77). The left panel is max(270, min(360, 358)) = 358 wide. In the right panel
        /// (496 wide), inputs are 310 wide at x 93, and formTop is max(92, 225−92) = 133.
        /// </summary>
        void CenterCard()
        {
            // Returns early when called before the panels exist, which keeps the method safe
            // during construction.
            if (card == null || left == null || right == null) return;

            int topbarHeight = topbar != null ? topbar.Height : 0;
            // The 360 floor keeps the card's vertical offset from going far negative on very short
            // windows. At the 720×460 minimum, availableHeight is 416 and the card becomes 640×380
            // at (40, 62).
            int availableHeight = Math.Max(360, ClientSize.Height - topbarHeight);
            int cardW = Math.Min(860, Math.Max(640, ClientSize.Width - 86));
            int cardH = Math.Min(450, Math.Max(380, availableHeight - 54));

            card.Size = new Size(cardW, cardH);
            card.Location = new Point(
                (ClientSize.Width - card.Width) / 2,
                topbarHeight + ((availableHeight - card.Height) / 2)
            );
            if (shadow != null)
            {
                shadow.Size = card.Size;
                // The shadow has the card's size and shape, offset 10 right and 12 down.
                // SendToBack puts it under the card, but that would also drop it under the docked
                // top bar, so the top bar is brought back to the front.
                shadow.Location = new Point(card.Left + 10, card.Top + 12);
                AplicarRegionRedondeada(shadow, 20);
                shadow.SendToBack();
                if (topbar != null)
                    topbar.BringToFront();
            }
            AplicarRegionRedondeada(card, 18);

            int leftW = Math.Max(270, Math.Min(360, (int)(card.Width * 0.42)));
            left.SetBounds(0, 0, leftW, card.Height);
            right.SetBounds(leftW, 0, card.Width - leftW, card.Height);
            AplicarRegionRedondeada(left, 18);

            if (btnClose != null && btnMin != null && topbar != null)
            {
                // The window buttons are anchored to the top bar's right edge by hand: close at 50
                // pixels and minimize at 96 pixels in from the right.
                btnClose.Location = new Point(topbar.Width - 50, 6);
                btnMin.Location = new Point(topbar.Width - 96, 6);
            }

            if (logo != null)
            {
                logo.Left = (left.ClientSize.Width - logo.Width) / 2;
                // Centers the logo horizontally and places it 142 above the panel's midpoint,
                // never above 48. With a 450-high panel that gives 83, and the title then starts
                // at 83+118+24 = 225.
                logo.Top = Math.Max(48, left.ClientSize.Height / 2 - 142);
                AplicarRegionRedondeada(logo, 18);
            }

            if (title != null && logo != null)
                title.SetBounds(24, logo.Bottom + 24, left.ClientSize.Width - 48, 58);

            if (sub != null && title != null)
                sub.SetBounds(24, title.Bottom + 8, left.ClientSize.Width - 48, 24);

            // brandLine and helper are local variables in the constructor, so they are found again
            // here by their Name in the parent's control collection.
            var brandLine = left.Controls["brandLine"];
            if (brandLine != null && sub != null)
                brandLine.SetBounds(24, sub.Bottom + 8, left.ClientSize.Width - 48, 24);

            int inputWidth = Math.Min(310, Math.Max(260, right.ClientSize.Width - 120));
            int inputX = (right.ClientSize.Width - inputWidth) / 2;
            // Everything in the right panel stacks from formTop. With formTop 133: title at 57,
            // subtitle at 99, user box at 151, its line at 188, password box at 218, its line at
            // 255, button at 291 and helper at 355. This fits inside a 450-high card.
            int formTop = Math.Max(92, right.ClientSize.Height / 2 - 92);

            if (loginTitle != null)
                loginTitle.SetBounds(30, formTop - 76, right.ClientSize.Width - 60, 44);

            if (loginSub != null)
                loginSub.SetBounds(30, formTop - 34, right.ClientSize.Width - 60, 28);

            txtUser.SetBounds(inputX, formTop + 18, inputWidth, 34);
            lineUser.SetBounds(inputX, txtUser.Bottom + 3, inputWidth, 2);

            txtPass.SetBounds(inputX, lineUser.Bottom + 28, inputWidth, 34);
            linePass.SetBounds(inputX, txtPass.Bottom + 3, inputWidth, 2);

            btnLogin.SetBounds(inputX, linePass.Bottom + 34, inputWidth, 48);

            var helper = right.Controls["helper"];
            if (helper != null)
                helper.SetBounds(inputX, btnLogin.Bottom + 16, inputWidth, 26);

            card.Invalidate();
            btnLogin.Invalidate();
        }

        /// <summary>
        /// Creates a top-bar button with a transparent background. Its pressed color is a darker
        /// shade of the given hover color. TabStop is off, so tabbing moves only through the inputs
        /// and the login button.
        /// </summary>
        Button CrearBotonVentana(string texto, Color hover)
        {
            var boton = new Button
            {
                Text = texto,
                Size = new Size(38, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(210, 220, 235),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            boton.FlatAppearance.BorderSize = 0;
            boton.FlatAppearance.MouseOverBackColor = hover;
            boton.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(hover);
            return boton;
        }

        /// <summary>
        /// Uses screen cursor positions rather than event coordinates, because the control moves
        /// with the form while dragging. Example: pressing at (500,300) with the form at (200,100),
        /// then moving to (530,310), gives an offset of (30,10), so the form moves to (230,110).
        /// </summary>
        void ActivarArrastre(Control control)
        {
            control.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                dragging = true;
                dragCursorPoint = Cursor.Position;
                dragFormPoint = Location;
            };

            control.MouseMove += (s, e) =>
            {
                if (!dragging) return;
                Point dif = Point.Subtract(Cursor.Position, new Size(dragCursorPoint));
                Location = Point.Add(dragFormPoint, new Size(dif));
            };

            control.MouseUp += (s, e) => dragging = false;
        }

        /// <summary>
        /// Copies the decoded image into a new Bitmap so the file stream can close; an image from
        /// Image.FromStream needs its stream kept open. A missing path, an unreadable file or any
        /// load error falls through to the drawn default logo.
        /// </summary>
        Image CargarLogoLogin(string ruta)
        {
            try
            {
                if (!string.IsNullOrEmpty(ruta) && File.Exists(ruta))
                {
                    using (var stream = new FileStream(ruta, FileMode.Open, FileAccess.Read))
                    using (var original = Image.FromStream(stream))
                    {
                        return new Bitmap(original);
                    }
                }
            }
            catch
            {
            }

            return CrearLogoDefaultLogin();
        }

        /// <summary>
        /// Draws a 118×118 logo: a blue-to-green diagonal gradient circle with 6 pixels of margin
        /// and centered white text.
        /// </summary>
        Image CrearLogoDefaultLogin()
        {
            var bmp = new Bitmap(118, 118);
            using (var g = Graphics.FromImage(bmp))
            using (var brush = new LinearGradientBrush(new Rectangle(0, 0, bmp.Width, bmp.Height), Color.FromArgb(0, 120, 255), Color.FromArgb(34, 197, 94), 45))
            using (var font = new Font("Segoe UI", 24f, FontStyle.Bold))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(brush, 6, 6, 106, 106);
                TextRenderer.DrawText(g, "POS", font, new Rectangle(0, 0, bmp.Width, bmp.Height), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            return bmp;
        }

        /// <summary>
        /// Clips the control to a rounded shape through its Region, so both its own painting and
        /// its children are cut at the corners. Zero-sized controls are skipped, because there is
        /// nothing to shape.
        /// </summary>
        void AplicarRegionRedondeada(Control control, int radius)
        {
            if (control.Width <= 0 || control.Height <= 0)
                return;

            var rect = new Rectangle(0, 0, control.Width, control.Height);
            using (var path = GetRounded(rect, radius))
            {
                control.Region = new Region(path);
            }
        }

        void PintarBotonLogin(object sender, PaintEventArgs e)
        {
            // Shrinking by one pixel keeps the right and bottom edges of the path on the last
            // visible pixel row and column, so the anti-aliased edge is not cut off.
            var rect = btnLogin.ClientRectangle;
            rect.Width -= 1;
            rect.Height -= 1;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = GetRounded(rect, 10))
            using (var brush = new LinearGradientBrush(rect, Color.FromArgb(34, 197, 94), Color.FromArgb(22, 163, 74), 90f))
            {
                e.Graphics.FillPath(brush, path);
            }

            // The text is redrawn from btnLogin.Text, so the "VALIDANDO..." label set during a
            // Firebase check appears. It is always drawn in white, even when the button is
            // disabled.
            TextRenderer.DrawText(
                e.Graphics,
                btnLogin.Text,
                btnLogin.Font,
                rect,
                Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            );
        }

        private async void Login(object sender, EventArgs e)
{
                // Settings are loaded on every click. The helper label and the log line reflect
                // them before the login path is chosen.
                var firebaseSettings = FirebaseSettings.Load();
                ActualizarDiagnosticoLogin(firebaseSettings);
                FirebaseLoginDiagnostics.Write($"Login button | FirebaseEnabled={firebaseSettings.Enabled} | ProjectId={firebaseSettings.ProjectId} | RuntimeMode={(firebaseSettings.Enabled ? "Firebase" : "SQLite")} | EmailInput={txtUser.Text.Trim().ToLowerInvariant()}");

                if (!firebaseSettings.Enabled)
                {
                    LoginLocal();
                    return;
                }

                await LoginFirebaseAsync(firebaseSettings);
            }

            /// <summary>
            /// Stops before any network call if Firebase is enabled but not configured: it falls
            /// back to local login only when the settings allow it, and otherwise shows the
            /// configured warning. The email is trimmed and lower-cased, but the password is sent
            /// exactly as typed.
            /// </summary>
            private async Task LoginFirebaseAsync(FirebaseSettings settings)
            {
                if (!settings.IsConfigured)
                {
                    if (settings.AllowLocalFallback)
                    {
                        LoginLocal();
                        return;
                    }

                    MessageBox.Show(settings.MissingConfigurationMessage, "Configuracion Firebase", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string email = txtUser.Text.Trim().ToLowerInvariant();
                string password = txtPass.Text;

                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
                {
                    MessageBox.Show("Escribe tu email y contrasena.", "Inicio de sesion", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string originalButtonText = btnLogin.Text;
                // The button is disabled while awaiting, so a second click or Enter cannot start
                // another sign-in. The finally block restores it.
                btnLogin.Enabled = false;
                btnLogin.Text = "VALIDANDO...";
                btnLogin.Invalidate();

                try
                {
                    var authService = new FirebaseAuthService(settings);
                    var auth = await authService.SignInWithEmailAndPasswordAsync(email, password);

                    // Sign-in must both succeed and return a session; the session is then needed
                    // for the access check.
                    if (!auth.Success || auth.Session == null)
                    {
                        FirebaseLoginDiagnostics.Write($"Login denied by Auth | FirebaseEnabled={settings.Enabled} | ProjectId={settings.ProjectId} | Endpoint=accounts:signInWithPassword | Email={email} | Code={(string.IsNullOrWhiteSpace(auth.ErrorCode) ? "(sin codigo)" : auth.ErrorCode)}");
                        MostrarAccesoDenegado(auth.Message);
                        return;
                    }

                    var accessService = new FirebaseAccessService(settings);
                    var access = await accessService.ValidateAccessAsync(auth.Session);

                    // Access requires success plus both a profile and a license. A denial message
                    // that mentions "licencia" in any casing gets a "Licencia no activa." prefix.
                    if (!access.Success || access.Profile == null || access.License == null)
                    {
                        FirebaseLoginDiagnostics.Write($"Login denied by license/profile | FirebaseEnabled={settings.Enabled} | ProjectId={settings.ProjectId} | Email={email} | Uid={auth.Session.LocalId} | Message={access.Message}");
                        string mensaje = access.Message;
                        if (mensaje.IndexOf("licencia", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            mensaje = $"Licencia no activa. {access.Message}";
                        }
                        MostrarAccesoDenegado(mensaje);
                        return;
                    }

                    // The cloud session is stored before the form closes, so the code that opened
                    // this form can use it. The role goes into Tag, as in local mode.
                    CloudSession.Set(auth.Session, access.Profile, access.License);
                    UsuarioLogueado = access.Profile.DisplayName;
                    Tag = access.Profile.RolPOS;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex)
                {
                    MostrarAccesoDenegado("No se pudo validar tu acceso en la nube: " + ex.Message);
                }
                finally
                {
                    // After Close the form may already be disposed, so the button is restored only
                    // while it still exists.
                    if (!IsDisposed)
                    {
                        btnLogin.Text = originalButtonText;
                        btnLogin.Enabled = true;
                        btnLogin.Invalidate();
                    }
                }
            }

            /// <summary>
            /// Clears any cloud session first, so a local login never keeps Firebase state from
            /// before. The user name is matched as typed, untrimmed, and only against active rows.
            /// The stored password value is checked by PasswordSecurity.VerifyPassword rather than
            /// in SQL. A missing row and a wrong password give the same message.
            /// </summary>
            private void LoginLocal()
            {
            CloudSession.Clear();
            FirebaseLoginDiagnostics.Write("Local SQLite login | FirebaseEnabled=false | EmailInput=" + txtUser.Text.Trim());

            using (var con = Database.ObtenerConexion())
            {
                con.Open();

                string q = @"SELECT Rol, Password FROM Usuarios 
                               WHERE Usuario=@u AND Activo=1 LIMIT 1";

                using (var cmd = new SQLiteCommand(q, con))
                {
                    cmd.Parameters.AddWithValue("@u", txtUser.Text);

                    using var reader = cmd.ExecuteReader();
                    // Rol is read only when a row exists and the password verifies; otherwise the
                    // result is null and the else branch reports the failure.
                    object result = reader.Read() && PasswordSecurity.VerifyPassword(txtPass.Text, reader["Password"].ToString()) ? reader["Rol"] : null;

                    if (result != null)
                    {
                        // Guardar usuario logueado
                        UsuarioLogueado = txtUser.Text;

                        // Guardar rol logueado
                        this.Tag = result.ToString();

                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else
                    {
                        MessageBox.Show("Credenciales incorrectas");
                    }
                }
            }
        }

        private void ActualizarDiagnosticoLogin()
        {
            ActualizarDiagnosticoLogin(FirebaseSettings.Load());
        }

        /// <summary>
        /// Does nothing if the right panel or the helper label is not found. Otherwise the helper's
        /// text and color show the active mode: orange for Firebase, grey-blue for local SQLite.
        /// </summary>
        private void ActualizarDiagnosticoLogin(FirebaseSettings settings)
        {
            var helper = right?.Controls["helper"] as Label;
            if (helper == null)
                return;

            helper.Text = settings.Enabled
                ? "Modo Firebase activo - doble clic para diagnostico"
                : "Modo local SQLite activo - doble clic para diagnostico";
            helper.ForeColor = settings.Enabled
                ? Color.FromArgb(255, 180, 90)
                : Color.FromArgb(120, 135, 160);
        }

        /// <summary>
        /// Places the raw appSettings entries next to what FirebaseSettings reports, along with the
        /// configuration file paths. This makes a mismatch between the file read and the loaded
        /// values visible. For the password, only its length is shown.
        /// </summary>
        private void MostrarDiagnosticoLogin()
        {
            FirebaseSettings settings = FirebaseSettings.Load();
            string mensaje =
                "Modo de login: " + (settings.Enabled ? "Firebase" : "SQLite local") + Environment.NewLine +
                "Application.ExecutablePath: " + Application.ExecutablePath + Environment.NewLine +
                "AppDomain.CurrentDomain.SetupInformation.ConfigurationFile: " + FormatDiagnosticValue(FirebaseSettings.GetAppDomainConfigurationFile()) + Environment.NewLine +
                "ConfigurationManager.OpenExeConfiguration.FilePath: " + FormatDiagnosticValue(FirebaseSettings.GetConfigurationManagerFilePath()) + Environment.NewLine +
                "ConfigurationManager.AppSettings[\"FirebaseEnabled\"]: " + FormatDiagnosticValue(ConfigurationManager.AppSettings["FirebaseEnabled"]) + Environment.NewLine +
                "ConfigurationManager.AppSettings[\"FirebaseApiKey\"]: " + FormatDiagnosticValue(ConfigurationManager.AppSettings["FirebaseApiKey"]) + Environment.NewLine +
                "ConfigurationManager.AppSettings[\"FirebaseProjectId\"]: " + FormatDiagnosticValue(ConfigurationManager.AppSettings["FirebaseProjectId"]) + Environment.NewLine +
                "settings.Enabled: " + settings.Enabled + Environment.NewLine +
                "settings.ProjectId: " + settings.ProjectId + Environment.NewLine +
                "settings.IsConfigured: " + settings.IsConfigured + Environment.NewLine +
                "settings.LoadedFrom: " + FormatDiagnosticValue(settings.LoadedFrom) + Environment.NewLine +
                "Endpoint: " + settings.AuthBaseUrl + "/accounts:signInWithPassword?key=***" + Environment.NewLine +
                "Email que se enviara: " + txtUser.Text.Trim().ToLowerInvariant() + Environment.NewLine +
                "Contrasena: se envia exactamente como esta escrita. Longitud actual: " + txtPass.Text.Length + Environment.NewLine +
                "Log: %LOCALAPPDATA%\\POP POS\\firebase-login.log";

            MessageBox.Show(mensaje, "Diagnostico de login POP", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Null, empty and whitespace values print as "(vacio)", so a missing setting is
        /// distinguishable from a present one in the dump.
        /// </summary>
        private static string FormatDiagnosticValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "(vacio)" : value;
        }

        private static void MostrarAccesoDenegado(string mensaje)
        {
            MessageBox.Show(mensaje, "Acceso no autorizado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
