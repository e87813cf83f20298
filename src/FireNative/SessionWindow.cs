/*
 * Runs the window for one temporary access session. The constructor lays out the controls and
 * wires their handlers. Unless it is in preview mode, it checks for WireGuard and, once the window
 * is shown, enrolls a session on a pool thread. Each later button action goes through
 * RunOperation, which runs the work off the UI thread and marshals results back through Ui. The
 * running and finished flags control which actions and closes are allowed, and a one-second timer
 * shows the remaining time and marks the session finished when that time reaches zero.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace FireNative
{
    public sealed class SessionWindow : Form
    {
        private readonly Label status = new Label();
        private readonly Label details = new Label();
        private readonly Label dnsInfo = new Label();
        private readonly Label rdpInfo = new Label();
        private readonly TextBox dns = new TextBox();
        private readonly Button toggle = new Button();
        private readonly Button changeDns = new Button();
        private readonly Button finish = new Button();
        private readonly Button rdp = new Button();
        /// <summary>
        /// Stays null until enrollment succeeds; RunOperation refuses to run while it is null.
        /// </summary>
        private SessionController session;
        /// <summary>
        /// True while enrollment or an operation is in flight; it blocks new operations and cancels
        /// closing the window.
        /// </summary>
        private bool running;
        /// <summary>
        /// Set once the session is finished or has expired; after that, status updates from
        /// background work are ignored and the finish button only closes the window.
        /// </summary>
        private bool finished;
        /// <summary>
        /// This is a WinForms timer, so Tick runs on the UI thread and can write to labels
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer clock = new System.Windows.Forms.Timer();

        public SessionWindow(FireApi api, string id)
            : this(api, id, false)
        {
        }

        /// <summary>
        /// With preview set, the form is built with all buttons disabled and never installs or
        /// enrolls anything.
        /// </summary>
        internal SessionWindow(FireApi api, string id, bool preview)
        {
            Text = "FIRE — временный доступ";
            ClientSize = new Size(520, 520);
            Theme.Apply(this, "FIRE  /  УПРАВЛЕНИЕ СЕАНСОМ");

            Label header = new Label { Text = "Ваше подключение", ForeColor = Theme.Text, Font = new Font("Segoe UI", 17, FontStyle.Bold) };
            header.SetBounds(30, 68, 460, 38);
            status.SetBounds(30, 112, 460, 28);
            status.ForeColor = Theme.Accent;
            status.Text = "Подготовка сеанса…";
            details.SetBounds(30, 148, 460, 55);
            details.ForeColor = Theme.Muted;

            Label dnsLabel = new Label { Text = "DNS СЕРВЕР", ForeColor = Theme.Muted, Font = new Font("Segoe UI", 8, FontStyle.Bold) };
            dnsLabel.SetBounds(30, 220, 460, 20);
            dns.SetBounds(30, 246, 270, 28);
            dns.Text = "203.0.113.3";
            dns.Font = new Font("Segoe UI", 10);
            dns.BackColor = Theme.Surface; dns.ForeColor = Theme.Text; dns.BorderStyle = BorderStyle.FixedSingle;
            changeDns.SetBounds(310, 243, 180, 34);
            changeDns.Text = "Применить DNS";
            Theme.StyleButton(changeDns, false);
            dnsInfo.SetBounds(30, 283, 460, 23);
            dnsInfo.ForeColor = Theme.Muted;
            rdpInfo.SetBounds(30, 315, 460, 24);
            rdpInfo.ForeColor = Theme.Muted; rdpInfo.Text = "RDP: проверяем состояние…";
            rdp.SetBounds(30, 345, 460, 38); rdp.Text = "Настроить RDP"; Theme.StyleButton(rdp, false);

            toggle.SetBounds(30, 418, 218, 44);
            toggle.Text = "Отключиться";
            Theme.StyleButton(toggle, false);
            finish.SetBounds(258, 418, 232, 44);
            finish.Text = "Завершить сеанс";
            Theme.StyleButton(finish, true);

            Controls.AddRange(new Control[] { header, status, details, dnsLabel, dns, changeDns, dnsInfo, rdpInfo, rdp, toggle, finish });
            // The state is read before the work is queued, so the success text describes the
            // action that was actually taken even if Connected changes later.
            toggle.Click += delegate {
                bool wasConnected = session.Connected;
                RunOperation(delegate {
                    if (wasConnected) {
                        session.Disconnect();
                    } else {
                        session.Connect();
                    }
                }, delegate {
                    return wasConnected ? "Туннель отключён" : "Туннель подключён";
                });
            };
            changeDns.Click += delegate {
                // The text is read on the UI thread here because the delegate passed to
                // RunOperation runs on a pool thread.
                var value = dns.Text.Trim();
                RunOperation(delegate {
                    session.ChangeDns(value);
                }, delegate {
                    // Success delegates run through Ui on the UI thread, so they may update labels
                    // as well as return the status text.
                    dnsInfo.Text = session.Connected ? "Применён DNS: " + value : "DNS сохранён для следующего подключения: " + value;
                    return session.Connected ? "DNS применён к интерфейсу FIRE" : "DNS сохранён";
                });
            };
            rdp.Click += delegate { ShowRdp(); };
            finish.Click += delegate {
                if (finished) { Close(); return; }
                if (MessageBox.Show("Отозвать доступ, отключить туннель и удалить временные настройки и приложение?", "FIRE", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // finished is set between Finish and StartSelfRemoval. If self-removal throws, the
                // error path still sees a finished session, reports that the application file was
                // not removed, and closes the window.
                RunOperation(delegate {
                    session.Finish();
                    finished = true;
                    session.StartSelfRemoval();
                }, delegate { return "Сеанс завершён"; });
            };
            clock.Interval = 1000;
            clock.Tick += delegate {
                if (session == null || finished) return;
                // ExpiresAt is treated as Unix seconds. For example, 1700000000 becomes that many
                // seconds after 1970-01-01 UTC.
                var expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(session.State.ExpiresAt);
                var remaining = expires - DateTime.UtcNow;
                // When 5025 seconds remain, this shows 01:23:45. Once the time has passed, it
                // shows 00:00:00 instead of a negative span.
                details.Text = "АДРЕС   " + session.State.Address + "\r\nОСТАЛОСЬ   " + (remaining > TimeSpan.Zero ? remaining.ToString("hh\\:mm\\:ss") : "00:00:00") + "   ·   ДО " + expires.ToLocalTime().ToString("HH:mm");
                // On expiry, every button except finish is disabled and finish becomes a close
                // button. Because finished is now set, later ticks return early and the text stops
                // changing.
                if (remaining <= TimeSpan.Zero) {
                    finished = true;
                    status.Text = "Срок сеанса истёк; выполняется очистка";
                    toggle.Enabled = false; changeDns.Enabled = false; rdp.Enabled = false;
                    finish.Text = "Закрыть";
                }
            };
            clock.Start();
            // Buttons stay disabled until enrollment assigns a session.
            SetControls(false);
            if (preview) return;
            bool install = true;
            try {
                // The prompt appears only when WireGuard is missing. If the check throws, an error
                // is shown and enrollment is skipped.
                if (!WireGuardInstaller.IsInstalled()) {
                    install = MessageBox.Show("Установить встроенный официальный WireGuard? Нужны права администратора.", "FIRE", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                }
            } catch (Exception error) {
                status.Text = "Ошибка подготовки"; MessageBox.Show(error.Message, "FIRE", MessageBoxButtons.OK, MessageBoxIcon.Error); return;
            }
            if (!install) { status.Text = "Установка отменена"; return; }
            // Closing the window is cancelled from here until the enrollment callback clears the
            // flag.
            running = true;
            // Enrollment waits for Shown so the window handle exists; otherwise Ui would drop the
            // result.
            Shown += delegate {
                ThreadPool.QueueUserWorkItem(delegate {
                    try {
                        var created = SessionController.Enroll(api, id, true);
                        Ui(delegate {
                            running = false;
                            session = created;
                            dns.Text = session.State.Dns;
                            dnsInfo.Text = "Текущий DNS: " + session.State.Dns;
                            status.Text = "Туннель создан · ожидаем handshake";
                            SetControls(true); UpdateToggle(); RefreshRdp();
                            // Polls the handshake up to 30 times, 2 seconds apart, so about a
                            // minute in total. It stops early if the tunnel is disconnected, and
                            // an InvalidOperationException from one query only skips that attempt.
                            ThreadPool.QueueUserWorkItem(delegate {
                                try {
                                    var tools = new WireGuardTools(WireGuardInstaller.Wg);
                                    for (var i = 0; i < 30; i++) {
                                        if (!created.Connected) return;
                                        try {
                                            if (tools.LatestHandshake(created.State.Id) > 0) {
                                                Ui(delegate { if (!finished) status.Text = "Подключение установлено"; });
                                                return;
                                            }
                                        } catch (InvalidOperationException) { }
                                        Thread.Sleep(2000);
                                    }
                                    Ui(delegate { if (!finished) status.Text = "Handshake не получен · проверь сеть"; });
                                } catch (Exception error) {
                                    Ui(delegate { if (!finished) status.Text = "Ошибка проверки подключения: " + error.Message; });
                                }
                            });
                        });
                    } catch (Exception error) {
                        Ui(delegate { running = false; status.Text = "Не удалось создать подключение"; MessageBox.Show(error.Message, "FIRE", MessageBoxButtons.OK, MessageBoxIcon.Error); });
                    }
                });
            };
        }

        /// <summary>
        /// RDP details are highlighted in the accent colour when RDP is configured but NLA is off.
        /// If inspection throws, a fallback label is shown instead.
        /// </summary>
        private void RefreshRdp() {
            try {
                var values = RdpControl.Inspect();
                rdpInfo.Text = (values.Configured ? "RDP уже разрешён" : "RDP выключен") + "  ·  порт " + values.Port + "  ·  NLA " + (values.NlaEnabled ? "вкл." : "выкл.");
                rdpInfo.ForeColor = values.Configured && !values.NlaEnabled ? Theme.Accent : Theme.Muted;
                rdp.Text = values.Configured ? "Показать состояние RDP" : "Включить RDP для сеанса";
            } catch {
                rdpInfo.Text = "RDP: состояние недоступно";
                rdp.Text = "Проверить RDP";
            }
        }

        /// <summary>
        /// There are three outcomes: an already configured RDP is only described; anything without
        /// NLA or on a port other than 3389 is described and left unchanged; otherwise RDP is
        /// enabled after confirmation.
        /// </summary>
        private void ShowRdp() {
            try {
                var values = RdpControl.Inspect();
                RefreshRdp();
                if (values.Configured) {
                    MessageBox.Show(RdpControl.Describe(values), "Состояние RDP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!values.NlaEnabled || values.Port != 3389) {
                    MessageBox.Show(RdpControl.Describe(values) + "\n\nДля безопасного включения FIRE необходимы включённая NLA и порт 3389. Настройки не изменены.", "Состояние RDP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (MessageBox.Show("Включить RDP с NLA для доступа из WireGuard до окончания сеанса?", "FIRE", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    // RunOperation silently does nothing if another operation is running or no
                    // session exists yet.
                    RunOperation(delegate { session.EnableRdp(); }, delegate { RefreshRdp(); return "RDP включён для WireGuard"; });
                }
            } catch (Exception error) {
                MessageBox.Show(error.Message, "RDP", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// BeginInvoke only queues the action on the UI thread. Actions are dropped if the form is
        /// disposed or has no handle, including when the handle disappears during the call.
        /// </summary>
        private void Ui(Action action) { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); } catch (InvalidOperationException) { } }
        private void SetControls(bool enabled) { toggle.Enabled = enabled; changeDns.Enabled = enabled; finish.Enabled = enabled; rdp.Enabled = enabled; }
        private void UpdateToggle() { toggle.Text = session.Connected ? "Отключиться" : "Подключиться"; }

        /// <summary>
        /// The action runs on a pool thread and the success delegate runs on the UI thread. Only
        /// one operation can be active at a time, and the controls stay disabled until it
        /// completes.
        /// </summary>
        private void RunOperation(Action action, Func<string> success) {
            if (running || session == null) return;
            running = true; SetControls(false); status.Text = "Выполняется…";
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    action();
                    // A successful operation that finished the session closes the window;
                    // otherwise the toggle text and the buttons are restored.
                    Ui(delegate { running = false; status.Text = success(); if (finished) { Close(); } else { UpdateToggle(); SetControls(true); } });
                } catch (Exception error) {
                    Ui(delegate {
                        running = false;
                        // A failure after finished was set closes the window anyway, once the
                        // error has been shown.
                        status.Text = finished ? "Сеанс завершён; файл приложения не удалён" : "Не удалось выполнить действие";
                        if (!finished) { UpdateToggle(); SetControls(true); }
                        MessageBox.Show(error.Message, "FIRE", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        if (finished) Close();
                    });
                }
            });
        }

        /// <summary>
        /// Closing is refused while work is in flight. With an active, unfinished session, the user
        /// must also confirm, because access is not revoked by closing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (running) { e.Cancel = true; return; }
            if (session != null && !finished && MessageBox.Show("Закрыть окно? Доступ останется до истечения срока или ручного отзыва.", "FIRE", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }
        /// <summary>
        /// The timer is disposed together with the form so that no Tick fires against disposed
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) clock.Dispose(); base.Dispose(disposing); }
    }
}
