/*
 * Shows a fixed-size WinForms window that installs a video-understanding skill into Codex and
 * Claude apps. All visible text comes from four parallel six-language string tables, indexed by
 * the language box. The constructor builds the layout, detects Claude apps and picks a language
 * from the UI culture, which runs Translate and then UpdateState. A click on install runs Install,
 * which reuses an existing API key or runs a browser sign-in on a background worker; Complete then
 * writes the app settings. The phase field, read by UpdateState, decides the status texts, step
 * colours and which controls are enabled.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace BelteVel {
    public sealed class SetupForm : Form {
        /// <summary>
        /// The two selectable app cards. Their Checked state decides whether Install runs at all
        /// and what Complete installs into, and toggling either one while not busy sends phase back
        /// to 0.
        /// </summary>
        private readonly AppCard codex = new AppCard();
        private readonly AppCard claude = new AppCard();
        private readonly Label title = new Label();
        private readonly Label intro = new Label();
        private readonly Label footer = new Label();
        private readonly Label statusTitle = new Label();
        private readonly Label statusBody = new Label();
        private readonly Label sideTitle = new Label();
        private readonly Label sideBody = new Label();
        private readonly Label step1 = new Label();
        private readonly Label step2 = new Label();
        private readonly Label step3 = new Label();
        private readonly Label localNote = new Label();
        private readonly GoldButton install = new GoldButton();
        private readonly ComboBox language;
        private readonly LinkLabel details = new LinkLabel();
        private readonly Panel state = new Panel();
        /// <summary>
        /// User profile folder. It is passed to AccountSetup and ClaudeApps, and Translate looks
        /// for a .codex folder inside it.
        /// </summary>
        private readonly string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// Claude apps found at startup. Complete detects them again when the Claude card is
        /// checked, and UpdateState enables the Claude card only when this reports Any.
        /// </summary>
        private ClaudeApps detected;
        /// <summary>
        /// Message from a failed startup detection. When set, Translate shows it as the Claude card
        /// hint in place of the app names.
        /// </summary>
        private string detectionError;
        /// <summary>
        /// Text shown in the details dialog. Sign-in, Fail and Complete each overwrite it rather
        /// than append to it.
        /// </summary>
        private string detailText = "";
        /// <summary>
        /// Set from the install result. In phase 2 it swaps the status texts for the
        /// confirm-in-Claude message.
        /// </summary>
        private bool desktopPending;
        /// <summary>
        /// True only when the current run went through browser sign-in, so that Complete can prefix
        /// the details with the signed-in line.
        /// </summary>
        private bool signedIn;
        /// <summary>
        /// 0 = choosing apps, 1 = installing, 2 = done, 3 = failed, 4 = waiting for browser
        /// sign-in. Phases 1 and 4 count as busy and lock the controls.
        /// </summary>
        private int phase;
        /// <summary>
        /// Volatile because the sign-in worker thread polls it through its cancel callback while
        /// the UI thread sets it on FormClosing.
        /// </summary>
        private volatile bool closing;

        /// <summary>
        /// SelectedIndex is -1 until a language is chosen, so Math.Max falls back to row 0 instead
        /// of indexing out of range. All four tables must keep the same row order as the combo
        /// items.
        /// </summary>
        private string[] ST { get { return SignInTexts[Math.Max(0, language.SelectedIndex)]; } }
        private string[] CT { get { return ClaudeTexts[Math.Max(0, language.SelectedIndex)]; } }

        private string[] T { get { return Texts[Math.Max(0, language.SelectedIndex)]; } }

        private string[] D { get { return Design[Math.Max(0, language.SelectedIndex)]; } }

        /// <summary>
        /// One row per language, in combo order. Column 0 is the name listed in the language box,
        /// and T reads the other columns by fixed index, so a new language needs a row of the same
        /// length in every table.
        /// </summary>
        private static readonly string[][] Texts = new[] {
            new[] { "한국어", "영상 분석 스킬 설치", "사용할 AI 앱을 선택하세요. 설치 전 해당 앱을 종료해 주세요.\n처음이면 브라우저에서 한 번 로그인하면 연결까지 끝납니다. 결제는 필요 없습니다.", "설치하기", "설치 완료. AI 앱을 다시 열어 주세요.", "스킬 설치와 서비스 연결 설정을 마쳤습니다.", "기존 연결 설정을 보존했습니다.", "설정 폴더 발견", "직접 선택", "AI 앱을 선택해 주세요.", "설치에 실패했습니다.", "Claude Desktop은 별도 파일 내보내기를 이용하세요." },
            new[] { "English", "Install Video Understanding", "Choose your AI app and close it before installing.\nFirst time? Sign in once in your browser to connect. No payment needed.", "Install", "Installed. Reopen your AI app.", "Skill installed and service connection configured.",
                "Existing connection settings were preserved.", "Settings folder found", "Select manually", "Choose an AI app.", "Installation failed.", "Use the separate file export for Claude Desktop." },
            new[] { "日本語", "動画分析スキルのインストール", "AIアプリを選択し、インストール前に終了してください。\n初回はブラウザで一度ログインすると接続まで完了します。支払いは不要です。", "インストール", "完了しました。AIアプリを再起動してください。", "スキルのインストールとサービス接続の設定が完了しました。",
                "既存の接続設定を保持しました。", "設定フォルダーあり", "手動で選択", "AIアプリを選択してください。", "インストールに失敗しました。", "Claude Desktop は別のファイル保存をご利用ください。" },
            new[] { "简体中文", "安装视频分析技能", "选择 AI 应用，并在安装前关闭它。\n首次使用只需在浏览器中登录一次即可完成连接，无需付款。", "安装", "安装完成。请重新打开 AI 应用。", "技能已安装，服务连接已配置。",
                "已保留现有连接设置。", "找到设置文件夹", "手动选择", "请选择 AI 应用。", "安装失败。", "Claude Desktop 请使用单独的文件导出。" },
            new[] { "Español", "Instalar análisis de vídeo", "Selecciona tu aplicación de IA y ciérrala antes de instalar.\nLa primera vez, inicia sesión una vez en el navegador para conectar. No necesitas pagar.", "Instalar", "Instalado. Vuelve a abrir tu aplicación de IA.", "Skill instalado y conexión al servicio configurada.",
                "Se conservó la configuración de conexión existente.", "Carpeta de configuración encontrada", "Selección manual", "Selecciona una aplicación de IA.", "Error de instalación.", "Para Claude Desktop, usa la exportación de archivos." },
            new[] { "Deutsch", "Videoanalyse installieren", "KI-App auswählen und vor der Installation schließen.\nBeim ersten Mal einmal im Browser anmelden, um zu verbinden. Keine Zahlung erforderlich.", "Installieren", "Installiert. KI-App erneut öffnen.", "Skill installiert und Dienstverbindung eingerichtet.",
                "Vorhandene Verbindungseinstellungen wurden beibehalten.", "Einstellungsordner gefunden", "Manuell auswählen", "Bitte eine KI-App auswählen.", "Installation fehlgeschlagen.", "Für Claude Desktop den separaten Dateiexport verwenden." } };
        /// <summary>
        /// Status columns pair up as title and body: 7/8 idle, 12/13 complete, 14/15 failed, 16/17
        /// installing. Column 18 is the idle title used once an app is checked.
        /// </summary>
        private static readonly string[][] Design = new[] {
            new[] { "설치할 AI 앱을 선택하세요", "사용하는 앱을 선택하면 영상 분석 스킬을 설치합니다.\n설치 전 선택한 AI 앱을 종료해 주세요.", "영상의 이해를,\n당신의 AI 안으로.", "장면, 발언, 화면 속 글자까지.\nAI와 함께 영상의 맥락을 살펴보세요.", "01   앱 선택", "02   스킬 설치", "03   사용 준비", "설치할 앱을 선택해 주세요", "결제 없이 설치합니다. 처음이면 브라우저에서 한 번 로그인합니다.", "선택한 앱에 설치", "설치 내역 보기", "무료 설치  ·  내 PC에 저장", "설치 완료", "AI 앱을 다시 열면 바로 영상 분석을 사용할 수 있습니다.", "설치를 완료하지 못했습니다", "아래 설치 내역에서 원인을 확인해 주세요.", "설치 중입니다", "선택한 앱의 스킬과 설정을 확인하고 있습니다.", "설치 준비 완료" },
            new[] { "Choose your AI app", "Select the apps that will use Video Understanding.\nClose the selected apps before installing.", "Video understanding.\nInside your AI.", "Explore scenes, speech and on-screen text\nwith your AI assistant.", "01   Choose apps", "02   Install skill", "03   Ready to use", "Choose an app to get started", "No payment needed. First time? You'll sign in once in your browser.", "Install for selected apps", "View installation details", "Free installation  ·  Stored on your PC", "Installation complete", "Reopen your AI app to start analyzing videos.", "Installation could not finish", "Open the installation details below to see what happened.", "Installing", "Checking the selected apps and their skill settings.", "Ready to install" },
            new[] { "AI アプリを選択", "動画分析スキルを使うアプリを選択してください。\nインストール前に選択したアプリを終了してください。", "動画の理解を、\nあなたの AI へ。", "シーン、発言、画面の文字。\nAI と動画の内容を読み解きましょう。", "01   アプリ選択", "02   スキル導入", "03   準備完了", "アプリを選択してください", "支払い不要。初回はブラウザで一度ログインします。", "選択したアプリにインストール", "インストール詳細", "無料インストール  ·  PC に保存", "インストール完了", "AI アプリを再起動すると、すぐに動画分析を使えます。", "インストールできませんでした", "下の詳細から原因を確認してください。", "インストール中", "アプリとスキル設定を確認しています。", "インストールの準備完了" },
            new[] { "选择 AI 应用", "选择要使用视频分析技能的应用。\n安装前请关闭所选应用。", "让你的 AI\n理解视频。", "场景、语音与画面文字。\n与 AI 一起探索视频内容。", "01   选择应用", "02   安装技能", "03   准备就绪", "请选择要安装的应用", "无需付款。首次使用需在浏览器中登录一次。", "为所选应用安装", "查看安装详情", "免费安装  ·  保存在本机", "安装完成", "重新打开 AI 应用即可开始分析视频。", "未能完成安装", "请在下方安装详情中查看原因。", "正在安装", "正在检查所选应用与技能设置。", "准备安装" },
            new[] { "Elige tu aplicación de IA", "Elige las aplicaciones que usarán el análisis de vídeo.\nCiérralas antes de instalar.", "Entiende los vídeos.\nCon tu IA.", "Explora escenas, voz y texto en pantalla\ncon tu asistente de IA.", "01   Elegir apps", "02   Instalar skill", "03   Listo", "Elige una aplicación para empezar", "Sin pago. La primera vez inicias sesión una vez en el navegador.", "Instalar en las apps elegidas", "Ver detalles de instalación", "Instalación gratis  ·  En tu PC", "Instalación completada", "Vuelve a abrir tu aplicación de IA para empezar a analizar vídeos.", "No se pudo completar la instalación", "Consulta los detalles para ver qué ha ocurrido.", "Instalando", "Comprobando las aplicaciones y la configuración del skill.", "Todo listo para instalar" },
            new[] { "KI-App auswählen", "Wähle die Apps für Video Understanding aus.\nSchließe sie vor der Installation.", "Videos verstehen.\nMit deiner KI.", "Szenen, Sprache und Bildschirmtext\nmit deiner KI erkunden.", "01   Apps auswählen", "02   Skill installieren", "03   Bereit", "Wähle eine App, um zu beginnen", "Keine Zahlung. Beim ersten Mal einmal im Browser anmelden.", "Für ausgewählte Apps installieren", "Installationsdetails anzeigen", "Kostenlose Installation  ·  Auf deinem PC", "Installation abgeschlossen", "Öffne deine KI-App erneut, um Videos zu analysieren.", "Installation nicht abgeschlossen", "Öffne die Details unten, um die Ursache zu sehen.", "Installation läuft", "Apps und Skill-Einstellungen werden geprüft.", "Bereit zur Installation" } };
        /// <summary>
        /// Columns: 0 is the hint when no Claude app is found, 1 and 2 are the pending Desktop
        /// confirmation title and body, and 3 is the footer.
        /// </summary>
        private static readonly string[][] ClaudeTexts = new[] {
            new[] { "설치된 Claude 앱이 없습니다", "Claude에서 설치 확인을 마쳐 주세요", "Desktop 설치 확인 대기 중입니다. 열린 Claude 창에서 설치를 확인해 주세요. 이미 설치되어 있으면 '교체'를 선택하세요. 빨간 오류 표시가 함께 떠도 정상입니다.", "설치된 앱만 자동으로 추가합니다" },
            new[] { "No Claude app found", "Confirm installation in Claude", "Desktop installation is pending. Confirm installation in the opened Claude window. If it is already installed, choose Replace; a red error shown at the same time is expected.", "Automatically uses installed apps only" },
            new[] { "Claude アプリが見つかりません", "Claude でインストールを確認してください", "Desktop のインストール確認待ちです。開いた Claude で確認してください。既にインストール済みの場合は「置き換え」を選択してください。同時に赤いエラーが出ても正常です。", "インストール済みのアプリだけに追加します" },
            new[] { "未找到 Claude 应用", "请在 Claude 中确认安装", "Desktop 安装等待确认。请在打开的 Claude 窗口中确认安装。如已安装，请选择“替换”；同时出现红色错误提示属正常现象。", "仅自动添加到已安装的应用" },
            new[] { "No se encontró Claude", "Confirma la instalación en Claude", "Instalación de Desktop pendiente. Confirma en la ventana de Claude. Si ya está instalado, elige Reemplazar; es normal ver a la vez un error en rojo.", "Solo se añaden las aplicaciones instaladas" },
            new[] { "Keine Claude-App gefunden", "Installation in Claude bestätigen", "Desktop-Installation wartet auf Bestätigung. Bestätige im geöffneten Claude-Fenster. Falls bereits installiert, wähle Ersetzen; eine gleichzeitige rote Fehlermeldung ist normal.", "Nur installierte Apps werden hinzugefügt" } };
        /// <summary>
        /// Columns: 0 and 1 are the sign-in status title and body, 2 is the failure prefix, and 3
        /// is the success line added to the details.
        /// </summary>
        private static readonly string[][] SignInTexts = new[] {
            new[] { "브라우저에서 로그인해 주세요", "열린 브라우저에서 Google 등으로 로그인하면 설치가 자동으로 이어집니다. 기존 계정은 잔액과 기록이 그대로 연결됩니다.", "로그인을 완료하지 못했습니다. 설정은 바뀌지 않았습니다. 다시 실행해 주세요.", "로그인 완료: 계정 연결 정보를 저장했습니다." },
            new[] { "Sign in in your browser", "Sign in with Google or another provider in the opened browser; installation continues automatically. An existing account keeps its balance and history.", "Sign-in did not complete. No settings were changed. Run the installer again.", "Signed in: account connection saved." },
            new[] { "ブラウザでログインしてください", "開いたブラウザで Google などでログインすると、インストールが自動で続きます。既存のアカウントは残高と履歴に接続されます。", "ログインを完了できませんでした。設定は変更されていません。もう一度実行してください。", "ログイン完了: アカウント接続を保存しました。" },
            new[] { "请在浏览器中登录", "在打开的浏览器中使用 Google 等账号登录后，安装会自动继续。已有账号会保留余额和记录。", "未能完成登录。设置未被更改。请重新运行安装程序。", "登录完成：已保存账号连接。" },
            new[] { "Inicia sesión en el navegador", "Inicia sesión con Google u otro proveedor en el navegador abierto; la instalación continúa automáticamente. Una cuenta existente conserva su saldo e historial.", "No se completó el inicio de sesión. No se cambió ninguna configuración. Vuelve a ejecutar el instalador.", "Sesión iniciada: conexión de la cuenta guardada." },
            new[] { "Im Browser anmelden", "Melde dich im geöffneten Browser mit Google oder einem anderen Anbieter an; die Installation läuft automatisch weiter. Ein bestehendes Konto behält Guthaben und Verlauf.", "Die Anmeldung wurde nicht abgeschlossen. Es wurden keine Einstellungen geändert. Installer erneut ausführen.", "Angemeldet: Kontoverbindung gespeichert." } };

        /// <summary>
        /// Creates a new non-autosizing transparent label and adds it to the given parent, which
        /// may be the side panel or the form.
        /// </summary>
        private static Label MakeLabel(Control parent, int x, int y, int w, int h, float size, Color color, FontStyle style) {
            Label label = new Label { AutoSize = false, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Segoe UI", size, style) };
            label.SetBounds(x, y, w, h);
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Styles an existing field label and always adds it to the form itself, not to a panel.
        /// </summary>
        private void Place(Label label, int x, int y, int w, int h, float size, Color color, FontStyle style) {
            label.SetBounds(x, y, w, h);
            label.Font = new Font("Segoe UI", size, style);
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            Controls.Add(label);
        }

        public SetupForm() {
            ClientSize = new Size(960, 665);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(247, 248, 250);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("midatec.icon.ico")) {
                // Clones the icon so the form keeps its own copy after the resource stream and the
                // source icon are disposed.
                using (Icon source = new Icon(stream)) { Icon = (Icon)source.Clone(); }
            }

            Panel side = new Panel { BackColor = Color.FromArgb(24, 24, 24) };
            side.SetBounds(0, 0, 270, 665);
            Controls.Add(side);
            PictureBox brand = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
            brand.SetBounds(30, 30, 180, 69);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("midatec.header.bmp")) {
                // Copies into a new Bitmap because an image from Image.FromStream needs its stream
                // kept open; the copy can outlive the disposed stream.
                using (Image source = Image.FromStream(stream)) { brand.Image = new Bitmap(source); }
            }
            side.Controls.Add(brand);
            // The copied bitmap is owned here, so it is disposed explicitly when the form closes.
            FormClosed += delegate { brand.Image.Dispose(); };
            Label sideKicker = MakeLabel(side, 32, 135, 216, 25, 8, Theme.Gold, FontStyle.Bold);
            sideKicker.Text = "VIDEO UNDERSTANDING";
            sideTitle.SetBounds(32, 177, 216, 110);
            sideTitle.Font = new Font("Segoe UI", 19F, FontStyle.Bold);
            sideTitle.ForeColor = Color.White;
            side.Controls.Add(sideTitle);
            sideBody.SetBounds(32, 300, 216, 100);
            sideBody.Font = new Font("Segoe UI", 9F);
            sideBody.ForeColor = Color.FromArgb(180, 185, 193);
            side.Controls.Add(sideBody);
            Label[] steps = { step1, step2, step3 };
            for (int i = 0; i < steps.Length; i++) {
                // Steps stack 40 px apart, at y = 447, 487 and 527; UpdateState only recolours
                // them.
                steps[i].SetBounds(32, 447 + i * 40, 224, 30);
                steps[i].Font = new Font("Segoe UI", 10F, FontStyle.Bold);
                side.Controls.Add(steps[i]);
            }
            Label local = MakeLabel(side, 32, 607, 218, 24, 8, Color.FromArgb(123, 130, 141), FontStyle.Regular);
            local.Text = "MIDATEC  /  WINDOWS";
            Label top = MakeLabel(this, 310, 31, 320, 23, 8, Theme.Muted, FontStyle.Bold);
            top.Text = "SKILL INSTALLER";
            language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F), AccessibleName = "Language" };
            language.SetBounds(726, 26, 196, 30);
            // Item order follows Texts, and SelectedIndex is used directly as the row index into
            // every table.
            foreach (string[] data in Texts) language.Items.Add(data[0]);
            Controls.Add(language);
            Place(title, 310, 84, 612, 44, 23F, Theme.Ink, FontStyle.Bold);
            Place(intro, 312, 142, 610, 63, 10F, Theme.Muted, FontStyle.Regular);
            codex.SetBounds(310, 220, 612, 88);
            claude.SetBounds(310, 320, 612, 88);
            Controls.Add(codex); Controls.Add(claude);
            codex.Caption = "Codex / ChatGPT Desktop"; claude.Caption = "Claude Code / Claude Desktop";
            codex.AccessibleName = codex.Caption; claude.AccessibleName = claude.Caption;
            // Ignored while busy so that toggling cannot disturb a running install. After a finish
            // or failure, any toggle returns the form to the ready state.
            codex.CheckedChanged += delegate { if (phase != 1 && phase != 4) { phase = 0; UpdateState(); } };
            claude.CheckedChanged += delegate { if (phase != 1 && phase != 4) { phase = 0; UpdateState(); } };
            // Signals the sign-in worker to stop and tells its completion handler to do nothing.
            FormClosing += delegate { closing = true; };
            state.SetBounds(310, 426, 612, 94);
            state.BackColor = Color.FromArgb(237, 240, 245);
            Controls.Add(state);
            statusTitle.SetBounds(16, 10, 580, 24);
            statusTitle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            statusTitle.ForeColor = Theme.Ink;
            state.Controls.Add(statusTitle);
            statusBody.SetBounds(16, 37, 580, 52);
            statusBody.Font = new Font("Segoe UI", 9F);
            statusBody.ForeColor = Theme.Muted;
            state.Controls.Add(statusBody);
            details.SetBounds(310, 530, 610, 24);
            details.LinkColor = Theme.Muted;
            details.ActiveLinkColor = Theme.Ink;
            details.Font = new Font("Segoe UI", 9F);
            details.Visible = false;
            Controls.Add(details);
            details.LinkClicked += delegate {
                // Modal dialog that shows the current detailText in a read-only monospace box; it
                // is rebuilt on each click, so it always shows the latest text.
                using (Form form = new Form { Text = D[10], StartPosition = FormStartPosition.CenterParent, Size = new Size(720, 420), Icon = Icon }) {
                    using (TextBox box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false, Text = detailText, Font = new Font("Consolas", 10F), BackColor = Color.White }) {
                        form.Controls.Add(box);
                        form.ShowDialog(this);
                    }
                }
            };
            install.SetBounds(554, 565, 368, 49);
            install.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            install.BackColor = BackColor;
            Controls.Add(install);
            Place(localNote, 310, 572, 234, 38, 8F, Theme.Muted, FontStyle.Regular);
            Place(footer, 310, 627, 395, 30, 8F, Theme.Muted, FontStyle.Regular);
            // Detection runs before the language is set because Translate reads detected. A
            // failure keeps a default-constructed ClaudeApps and stores the message for the Claude
            // hint.
            try { detected = ClaudeApps.Current(); }
            catch (Exception ex) { detected = new ClaudeApps(); detectionError = ex.Message; }
            // The handler is attached before SelectedIndex is assigned, so that assignment fires
            // Translate and fills in every text.
            language.SelectedIndexChanged += delegate { Translate(); };
            string ui = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Maps the UI culture to a row. For example, "ja" selects index 2, and any unlisted
            // language such as "fr" falls back to English at 1.
            language.SelectedIndex = ui == "ko" ? 0 : ui == "ja" ? 2 : ui == "zh" ? 3 : ui == "es" ? 4 : ui == "de" ? 5 : 1;
            install.Click += delegate { Install(); };
            // Enter presses install, which Install ignores while no card is checked.
            AcceptButton = install;
            TabOrder();
        }

        private void TabOrder() {
            language.TabIndex = 0; codex.TabIndex = 1; claude.TabIndex = 2; install.TabIndex = 3; details.TabIndex = 4;
        }

        /// <summary>
        /// Re-runs on every language change and refreshes the card found-states and hints at the
        /// same time.
        /// </summary>
        private void Translate() {
            Text = "Midatec — " + T[1]; title.Text = D[0]; intro.Text = D[1]; sideTitle.Text = D[2]; sideBody.Text = D[3]; step1.Text = D[4]; step2.Text = D[5]; step3.Text = D[6];
            // Codex counts as found when the .codex folder exists under the profile; Claude counts
            // as found when detection reported any app.
            codex.Found = Directory.Exists(Path.Combine(home, ".codex")); claude.Found = detected.Any;
            // Hint precedence for Claude: the detection error first, then the detected app names,
            // then the not-found text.
            codex.Hint = codex.Found ? T[7] : T[8]; claude.Hint = detectionError ?? (detected.Any ? detected.Names : CT[0]);
            codex.Invalidate(); claude.Invalidate();
            footer.Text = CT[3];
            // Ends with UpdateState so the status area is redrawn in the new language for the
            // current phase.
            localNote.Text = D[11]; details.Text = D[10]; UpdateState();
        }

        private void UpdateState() {
            // Base status text by phase: 1 uses D[16]/D[17], 2 uses D[12]/D[13], 3 uses
            // D[14]/D[15], and 0 or 4 uses D[7]/D[8]. For example, phase 0 with a checked card
            // shows D[18] above D[8].
            bool busy = phase == 1 || phase == 4;
            int textPhase = phase == 1 ? 16 : phase == 2 ? 12 : phase == 3 ? 14 : 7;
            statusTitle.Text = phase == 0 && (codex.Checked || claude.Checked) ? D[18] : D[textPhase];
            statusBody.Text = D[textPhase + 1];
            install.Text = D[9]; install.Enabled = !busy && (codex.Checked || claude.Checked);
            // The Claude card stays disabled when detection found nothing, so only a found Claude
            // install can be chosen.
            language.Enabled = !busy; codex.Enabled = !busy; claude.Enabled = !busy && detected.Any;
            // These overrides run after the base texts so that they win. Sign-in uses the same
            // base index as idle and then replaces both lines.
            if (phase == 4) { statusTitle.Text = ST[0]; statusBody.Text = ST[1]; }
            if (phase == 2 && desktopPending) { statusTitle.Text = CT[1]; statusBody.Text = CT[2]; }
            state.BackColor = phase == 2 ? Color.FromArgb(232, 245, 238) : phase == 3 ? Color.FromArgb(255, 239, 234) : Color.FromArgb(237, 240, 245);
            // Step 1 is highlighted while choosing or after a failure, step 2 while busy, and step
            // 3 on success.
            step1.ForeColor = phase == 0 || phase == 3 ? Theme.Gold : Color.FromArgb(125, 132, 142);
            step2.ForeColor = busy ? Theme.Gold : Color.FromArgb(125, 132, 142);
            step3.ForeColor = phase == 2 ? Theme.Gold : Color.FromArgb(125, 132, 142);
        }

        private void Install() {
            // Does nothing when no card is checked, which also covers Enter pressed through
            // AcceptButton.
            if (!codex.Checked && !claude.Checked) return;
            // Refresh forces a paint now, because the key lookup and a possible Complete run
            // synchronously on the UI thread.
            desktopPending = false; signedIn = false; phase = 1; UpdateState(); Refresh();
            string key;
            // Checks the profile, the process variable and the user variable for a key. A found
            // key is saved back to the environment before any app settings are written.
            try { key = AccountSetup.ExistingKey(home, Environment.GetEnvironmentVariable("VIDEO_UNDERSTANDING_API_KEY"), Environment.GetEnvironmentVariable("VIDEO_UNDERSTANDING_API_KEY", EnvironmentVariableTarget.User)); if (key != null) AccountSetup.SaveEnvironment(key); }
            catch (Exception ex) { Fail(ex.Message); return; }
            // A null key means sign-in is needed; otherwise the install proceeds straight away
            // with no browser step.
            if (key != null) { Complete(); return; }
            // Phase 4 disables the controls while the worker waits for the browser sign-in.
            phase = 4; detailText = ""; UpdateState();
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate {
                // SignIn gets callbacks to post requests, open the sign-in URL, check for form
                // closing, read the clock and sleep, so its polling stops when the window closes.
                SignedInAccount signed = AccountSetup.SignIn(ChatGptConnection.Post, delegate(string url) {
                    // A failure to launch the browser is ignored, because the URL is still placed
                    // in the details text for manual use.
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                    catch (Exception) { }
                    // This callback runs on the worker thread, so the control updates are
                    // marshalled to the UI thread with BeginInvoke.
                    BeginInvoke(new Action(delegate { detailText = ST[1] + "\r\n\r\n" + url; details.Visible = true; }));
                }, delegate { return closing; }, delegate { return DateTime.UtcNow; }, delegate(int ms) { System.Threading.Thread.Sleep(ms); });
                // The credential and environment variable are saved on the worker thread. An
                // exception here reaches RunWorkerCompleted as e.Error and becomes a sign-in
                // failure.
                AccountSetup.SaveCredential(home, signed, DateTime.UtcNow);
                AccountSetup.SaveEnvironment(signed.ApiKey);
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
                // Skips every UI update once the form is closing.
                if (closing) return;
                if (e.Error != null) { Fail(ST[2] + "\r\n" + e.Error.Message); return; }
                // Goes back to the installing phase and repaints before the synchronous Complete
                // writes the app settings.
                signedIn = true; phase = 1; UpdateState(); Refresh(); Complete();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Phase 3 re-enables the controls, shows the details link and colours the status area red.
        /// </summary>
        private void Fail(string message) { detailText = T[10] + "\r\n" + message; phase = 3; details.Visible = true; UpdateState(); }

        private void Complete() {
            try {
                // Claude apps are detected again so that any change since startup is picked up
                // before installing.
                if (claude.Checked) detected = ClaudeApps.Current();
                InstallResult result = ClaudeApps.Install(home, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), codex.Checked, claude.Checked, detected, true, ClaudeApps.OpenDesktop);
                // When set, the success status asks the user to confirm inside Claude instead of
                // reporting plain completion.
                desktopPending = result.DesktopConfirmationPending;
                // Builds the details text: an optional signed-in line, then the pending or success
                // text, an optional preserved note, the changed paths, and an optional Backup
                // section. For example, with no sign-in, no pending Desktop confirmation, one
                // change and no backups, it gives T[4], T[5], a blank line and that path.
                detailText = (signedIn ? ST[3] + "\r\n" : "") + (desktopPending ? CT[2] : T[4] + "\r\n" + T[5]) + (result.Preserved.Count > 0 ? "\r\n" + T[6] : "") + "\r\n\r\n" + string.Join("\r\n", result.Changed) + (result.Backups.Count > 0 ? "\r\n\r\nBackup:\r\n" + string.Join("\r\n", result.Backups) : "");
                phase = 2;
            } catch (Exception ex) { detailText = T[10] + "\r\n" + ex.Message; phase = 3; }
            finally { details.Visible = true; UpdateState(); }
        }
    }
}
