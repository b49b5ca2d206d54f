/*
 * Shows a WinForms window for account entry, account management and payment, and displays one of
 * three card panels depending on the client's login and payment state. Button handlers go through
 * Run, which blocks overlapping work with the busy flag and turns exceptions into a status
 * message. Afterwards Run calls RefreshControls and raises AccountChanged. RefreshControls
 * re-derives visibility, enabled state and captions from the client, so it must follow any state
 * change. A pending cart string links checkout to payment polling: while it is non-empty and the
 * user is logged in, a 20-second timer asks the client whether that cart is paid.
 */
namespace BD2ModDesktop;

internal sealed class LicenseWindow : Form
{
    readonly LicenseClient client;
    /// <summary>
    /// The 39-character limit is the 7-character prefix plus the 32 hex digits the login handler's
    /// regex requires.
    /// </summary>
    readonly TextBox invitation = new() { PlaceholderText = "粘贴作者提供的 CJTEST- 邀请码", MaxLength = 39, Dock = DockStyle.Fill };
    readonly TextBox code = new() { PlaceholderText = "已有账号？粘贴 CJ1- 开头的恢复码", MaxLength = 47, UseSystemPasswordChar = true, Dock = DockStyle.Fill };
    readonly Label state = new() { Dock = DockStyle.Fill, AutoSize = false, ForeColor = Color.FromArgb(60, 76, 98) };
    readonly ClearButton restore = new() { Text = "恢复账号" };
    readonly ClearButton save = new() { Text = "保存我的恢复码" };
    readonly ClearButton login = new() { Text = "凭邀请码开始72小时体验" };
    readonly ClearButton start = new() { Text = "返回桌面" };
    readonly ClearButton buy = new() { Text = "¥12 / 月 · 开通" };
    readonly ClearButton transfer = new() { Text = "将授权换绑到这台电脑" };
    readonly ClearButton logout = new() { Text = "退出账号" };
    readonly TextBox orderNumber = new() { PlaceholderText = "未自动激活？可粘贴爱发电订单号补查", MaxLength = 64, Dock = DockStyle.Fill };
    readonly ClearButton checkPayment = new() { Text = "我已付款 · 检查并激活" };
    /// <summary>
    /// 20000 ms means a payment check every 20 seconds while the timer runs; each tick calls
    /// CheckPayment through Run.
    /// </summary>
    readonly System.Windows.Forms.Timer paymentTimer = new() { Interval = 20000 };
    readonly TableLayoutPanel entryPanel = new(), accountPanel = new(), paymentPanel = new();
    readonly Label accountSummary = new() { AutoSize = true };
    /// <summary>
    /// An empty string means no checkout is pending; a non-empty value is the key passed to
    /// PaymentStatus. RefreshControls overwrites it with client.PendingCart whenever the two
    /// differ.
    /// </summary>
    string cart = "";
    /// <summary>
    /// Stays true for the whole awaited action inside Run, so a second click or a timer tick is
    /// dropped rather than queued.
    /// </summary>
    bool busy;
    /// <summary>
    /// Stops WithDialogOwner from opening a second dialog while one is already showing.
    /// </summary>
    bool dialogOpen;
    readonly ClearButton updateButton = new() { Text = "检查更新", Height = 34 };
    bool updateAvailable;

    internal event Action<bool>? UpdateRequested;

    /// <summary>
    /// Round-trips the value through JSON so an anonymous object can be passed. It must have
    /// properties named exactly available, message and busy, otherwise GetProperty throws. A busy
    /// value of true disables the button.
    /// </summary>
    internal void SetUpdateState(object value)
    {
        using var document = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(value));
        var root = document.RootElement;
        updateAvailable = root.GetProperty("available").GetBoolean();
        updateButton.Text = root.GetProperty("message").GetString()!;
        updateButton.Enabled = !root.GetProperty("busy").GetBoolean();
    }
    internal event Action? AccessGranted;
    internal bool HaveWallpaper { get; set; }
    internal event Action? AccountChanged;

    internal LicenseWindow(LicenseClient client)
    {
        // Paired with ResumeLayout(true) at the end, so the whole tree is laid out once after all
        // rows exist.
        SuspendLayout();
        this.client = client;
        Text = "尘境桌面 · 正式版 1.0 · 账号与授权";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(640, 740);
        MinimumSize = new Size(600, 680);
        BackColor = Color.FromArgb(245, 247, 251);
        ForeColor = Color.FromArgb(26, 36, 53);
        Font = new Font("Microsoft YaHei UI", 10F);

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(32, 28, 32, 24), ColumnCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        scroll.Controls.Add(layout);
        Controls.Add(scroll);
        // Docks the control to the top and appends it to the single-column outer layout, so rows
        // appear in call order.
        void Add(Control c) { c.Dock = DockStyle.Top; layout.Controls.Add(c); }
        // Styles a panel as a white padded card and appends it to the outer layout, so cards
        // appear in the order Card is called.
        void Card(TableLayoutPanel panel)
        {
            panel.AutoSize = true;
            panel.ColumnCount = 1;
            panel.BackColor = Color.White;
            panel.Padding = new Padding(20);
            panel.Margin = new Padding(0, 0, 0, 16);
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Add(panel);
        }

        var title = Label("尘境桌面", 27, true);
        title.ForeColor = ForeColor;
        Add(title);
        Add(Label("正式版 1.0   /   棕色尘埃2 × NIKKE", 9, false));
        updateButton.Margin = new Padding(0, 0, 0, 12);
        Add(updateButton);
        // Passes the flag as it stands at click time, so the receiver can tell an available update
        // from a plain check request.
        updateButton.Click += (_, _) => UpdateRequested?.Invoke(updateAvailable);
        Add(Label("把喜欢的角色，带到每天打开的桌面。", 12, false));

        entryPanel.Dock = DockStyle.Top;
        Card(entryPanel);
        AddRow(entryPanel, Label("开始你的桌面陪伴", 15, true));
        AddRow(entryPanel, Label("首次激活免费体验 72 小时，先体验，喜欢再决定。", 9, false));
        AddRow(entryPanel, Label("邀请码（CJTEST- 开头）", 9, true));
        AddRow(entryPanel, invitation, 30);
        AddRow(entryPanel, login, 44);
        AddRow(entryPanel, Label("已有账号？用恢复码找回（CJ1- 开头）", 11, true));
        AddRow(entryPanel, code, 30);
        AddRow(entryPanel, restore, 40);

        accountPanel.Dock = DockStyle.Top;
        Card(accountPanel);
        AddRow(accountPanel, Label("我的账号", 15, true));
        accountSummary.ForeColor = Color.FromArgb(70, 84, 105);
        AddRow(accountPanel, accountSummary);
        AddRow(accountPanel, start, 44);
        var manage = new LinkLabel { Text = "管理账号：保存恢复码、换绑与退出", AutoSize = true, LinkColor = Color.FromArgb(48, 77, 190) };
        AddRow(accountPanel, manage);
        // Hidden until the manage link is clicked; the link toggles visibility and swaps its own
        // caption.
        var accountTools = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Visible = false };
        accountTools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(accountTools, save, 40);
        AddRow(accountTools, transfer, 40);
        AddRow(accountTools, logout, 36);
        AddRow(accountPanel, accountTools);
        manage.LinkClicked += (_, _) => { accountTools.Visible = !accountTools.Visible; manage.Text = accountTools.Visible ? "收起账号管理" : "管理账号：保存恢复码、换绑与退出"; };

        paymentPanel.Dock = DockStyle.Top;
        Card(paymentPanel);
        AddRow(paymentPanel, Label("继续你的桌面陪伴", 15, true));
        AddRow(paymentPanel, Label("12 元 / 月 · 手动续费，无自动扣款", 10, false));
        AddRow(paymentPanel, buy, 44);
        AddRow(paymentPanel, orderNumber, 30);
        AddRow(paymentPanel, checkPayment, 40);

        state.Height = 48;
        state.Margin = new Padding(0, 0, 0, 12);
        Add(state);
        Add(Label("恢复码是你的账号钥匙，请妥善保存，勿分享。\n每个账号同时使用一台电脑；使用需联网，断网最长约 3 分钟。\n本地 MOD 与图片不上传。云端保存授权所需的账号、设备摘要及订单关联。\n需要帮助？通过爱发电商品页私信“尘境桌面”。", 8, false));

        foreach (var b in new[] { restore, save, login, start, buy, transfer, logout, checkPayment })
        {
            b.Font = new Font(Font.FontFamily, 10, FontStyle.Bold);
            // Only login, start and buy get the primary style.
            b.Primary = b == login || b == start || b == buy;
            b.Cursor = Cursors.Hand;
        }
        save.Click += (_, _) => SaveRecovery();
        // Each step awaits the previous one, so a throw stops the chain: AccessGranted fires only
        // after Restore and Renew both succeed, and the code box is cleared only after Restore
        // succeeds.
        restore.Click += async (_, _) => await Run(async () =>
        {
            await client.Restore(code.Text);
            code.Clear();
            await client.Renew();
            AccessGranted?.Invoke();
        });
        login.Click += async (_, _) => await Run(async () =>
        {
            // The trim and upper-casing apply only to the check, and the raw text is sent to
            // CreateAccount. The prefix plus 32 lowercase hex digits passes, while 31 digits or
            // any non-hex letter fails.
            if (!System.Text.RegularExpressions.Regex.IsMatch(invitation.Text.Trim().ToUpperInvariant(), "^CJTEST-[A-F0-9]{32}$"))
                throw new LicenseFailure("invitation", "请输入作者单独提供的完整邀请码。");
            await client.CreateAccount(invitation.Text);
            invitation.Clear();
            // Shown before Renew, so Run stays busy and the controls stay disabled until the user
            // dismisses it.
            MessageBox.Show(this, "账号已创建。请打开“管理账号”，保存恢复码以备份账号钥匙；以后换机需要它。", "请备份恢复码", MessageBoxButtons.OK, MessageBoxIcon.Information);
            await client.Renew();
            AccessGranted?.Invoke();
        });
        start.Click += async (_, _) => await Run(async () => { await client.Renew(); AccessGranted?.Invoke(); });
        transfer.Click += async (_, _) => await Run(async () =>
        {
            // Cancelling returns before Transfer, but Run still refreshes and raises
            // AccountChanged.
            if (MessageBox.Show(this, "换绑后，旧电脑将在最长约3分钟内停止使用。\n十分钟内不能再次换绑。\n确认将授权转到这台电脑？", "换绑电脑", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            await client.Transfer();
            AccessGranted?.Invoke();
        });
        logout.Click += async (_, _) => await LogoutAccount();
        buy.Click += async (_, _) => await Run(async () =>
        {
            var checkout = await client.Checkout();
            // When the server reports an existing purchase, no payment page is opened and access
            // is renewed directly.
            if (checkout.TryGetProperty("alreadyPurchased", out var already) && already.GetBoolean())
            {
                await client.Renew();
                AccessGranted?.Invoke();
                return;
            }
            var uri = new Uri(checkout.GetProperty("url").GetString()!);
            // Accepts only https, a host exactly equal to one of the three listed, and the path
            // /order/create. A mismatch throws InvalidOperationException, which Run shows as the
            // generic network message.
            if (uri.Scheme != "https" || !new[] { "afdian.com", "afdian.net", "ifdian.net" }.Contains(uri.Host) || uri.AbsolutePath != "/order/create")
                throw new InvalidOperationException("支付链接校验失败");
            // The cart is stored before the browser launches, so the timer started next has a key
            // to poll.
            cart = checkout.GetProperty("cart").GetString()!;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            paymentTimer.Start();
            state.Text = "已打开支付页面。付款后此窗口会自动检查并激活，请勿重复付款。";
        });
        checkPayment.Click += async (_, _) => await Run(async () =>
        {
            // With no cart in memory, a fresh checkout is requested to get one, which also catches
            // an existing purchase.
            if (cart.Length == 0)
            {
                var checkout = await client.Checkout();
                if (checkout.TryGetProperty("alreadyPurchased", out var already) && already.GetBoolean())
                {
                    await client.Renew();
                    AccessGranted?.Invoke();
                    return;
                }
                cart = checkout.GetProperty("cart").GetString()!;
            }
            var order = orderNumber.Text.Trim();
            // An empty box is allowed and becomes null. Otherwise the order number must be 10 to
            // 64 digits, so a 9-digit number is rejected with a LicenseFailure.
            if (order.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(order, "^[0-9]{10,64}$"))
                throw new LicenseFailure("order", "请填写完整的爱发电订单号。");
            await CheckPayment(order.Length == 0 ? null : order);
        });
        paymentTimer.Tick += async (_, _) =>
        {
            // Skips the tick while another action runs or no cart is pending.
            if (busy || cart.Length == 0) return;
            await Run(() => CheckPayment());
        };
        FormClosing += (_, e) =>
        {
            // While a wallpaper is active, a user close only hides the window. Closes for other
            // reasons proceed.
            if (HaveWallpaper && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        };
        RefreshControls();
        // Starts polling whenever the client holds a pending cart. RefreshControls stops the timer
        // again on its next call if the user is not logged in.
        cart = client.PendingCart;
        if (cart.Length > 0) paymentTimer.Start();
        // The initial status depends on login first, then on whether the commercial configuration
        // is ready.
        state.Text = client.LoggedIn ? "请联网核验，继续使用你的桌面。" : CommercialConfig.Ready ? "新用户输入作者提供的邀请码；已有账号可导入恢复码。" : "筹备版：在线服务尚未配置，登录与购买未开放。";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ResumeLayout(true);
    }

    internal void Explain(string message)
    {
        // Calls after disposal are ignored.
        if (!IsDisposed)
        {
            state.Text = message;
            RefreshControls();
        }
    }

    internal void RefreshControls()
    {
        if (IsDisposed) return;
        // Picks up a cart that the client set or cleared outside this window.
        if (cart != client.PendingCart)
            cart = client.PendingCart;
        if (cart.Length > 0 && client.LoggedIn)
            paymentTimer.Start();
        else
            paymentTimer.Stop();
        // Ready requires both configuration and an idle window, so during Run nearly every action
        // button is disabled.
        var ready = CommercialConfig.Ready && !busy;
        // The payment card is shown when payment is required or the entitlement is a subscription,
        // so a perpetual entitlement with no requirement hides it.
        var pay = client.LoggedIn && (client.PaymentRequired || client.Lease.Entitlement == "subscription");
        entryPanel.Visible = !client.LoggedIn;
        accountPanel.Visible = client.LoggedIn;
        paymentPanel.Visible = pay;
        buy.Visible = checkPayment.Visible = orderNumber.Visible = pay;
        // The placeholder account name is shown as a generic logged-in label, and an invalid lease
        // asks for online verification.
        accountSummary.Text = (client.AccountName == "尚未登录" ? "已登录" : client.AccountName) + "\n" + (client.Lease.Valid ? client.Lease.Summary : "请联网核验账号状态");
        restore.Enabled = ready;
        // Saving depends only on a recovery code being present, not on configuration readiness.
        save.Enabled = !busy && client.RecoveryCode.Length > 0;
        login.Enabled = ready && !client.LoggedIn;
        start.Enabled = ready && client.LoggedIn;
        transfer.Enabled = logout.Enabled = ready && client.LoggedIn;
        buy.Enabled = ready && client.LoggedIn && client.Lease.Entitlement != "perpetual";
        checkPayment.Enabled = ready && client.LoggedIn && client.Lease.Entitlement != "perpetual";
        orderNumber.Enabled = !busy;
        code.Enabled = !busy;
        invitation.Enabled = ready && !client.LoggedIn;
        login.Text = client.LoggedIn ? client.AccountName : "凭邀请码开始72小时体验";
        start.Text = client.Lease.Valid ? "返回桌面" : "联网核验并继续";
        buy.Text = client.Lease.Entitlement == "perpetual" ? "原买断授权有效" : client.Lease.Entitlement == "subscription" ? "¥12 / 月 · 续费" : "¥12 / 月 · 开通";
    }

    /// <summary>
    /// Exceptions from PaymentStatus or Renew propagate to Run. On a paid result, the cart and
    /// timer are cleared before Renew so later ticks stop polling.
    /// </summary>
    async Task CheckPayment(string? orderId = null)
    {
        var result = await client.PaymentStatus(cart, orderId);
        if (result.GetProperty("paid").GetBoolean()) { cart = ""; paymentTimer.Stop(); await client.Renew(); state.Text = client.Lease.Summary; AccessGranted?.Invoke(); }
        else state.Text = "尚未查到当前账号的成功付款，请稍候；已付款请勿重复支付。必要时填写订单号补查。";
    }

    /// <summary>
    /// If WithDialogOwner skips the action because a dialog is open or the form is disposed,
    /// confirmed stays false and nothing is logged out.
    /// </summary>
    internal Task LogoutAccount() => Run(async () =>
    {
        bool confirmed = false;
        WithDialogOwner(() => confirmed = MessageBox.Show(this, "请先保存恢复码，否则退出后可能无法找回账号。\n确认退出账号并停止壁纸？", "退出账号", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK);
        if (!confirmed) return;
        // The cart and timer are cleared before the await, so no tick polls the old cart during
        // logout.
        cart = "";
        paymentTimer.Stop();
        await client.Logout();
        state.Text = "已退出账号。";
    });

    /// <summary>
    /// Not wrapped in Run, so it works while busy. Write errors are caught and reported in the
    /// status line.
    /// </summary>
    internal void SaveRecovery()
    {
        if (client.RecoveryCode.Length == 0) return;
        WithDialogOwner(() =>
        {
            using SaveFileDialog dialog = new() { FileName = "尘境桌面-恢复码.txt", Filter = "文本文件|*.txt", Title = "保存账号钥匙，请选择私密位置" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                File.WriteAllText(dialog.FileName, "尘境桌面账号恢复码（请勿分享）：\n" + client.RecoveryCode + "\n\n在新电脑打开尘境桌面，输入恢复码后确认换绑。\n此文件包含账号钥匙，请保存在私密位置。", System.Text.Encoding.UTF8);
                state.Text = "恢复码已保存。不要将此文件放入分享的软件压缩包。";
            }
            catch { state.Text = "保存失败，请选择可写的位置后重试。"; }
        });
    }

    /// <summary>
    /// Makes the window visible, restored and topmost so a dialog has an on-screen owner.
    /// Afterwards it re-hides the window only if it was hidden and a wallpaper is active, and
    /// restores TopMost. Exceptions from the action propagate after cleanup.
    /// </summary>
    internal void WithDialogOwner(Action action)
    {
        if (dialogOpen || IsDisposed) return;
        var wasVisible = Visible;
        var wasTopMost = TopMost;
        dialogOpen = true;
        try
        {
            TopMost = true;
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            BringToFront();
            Activate();
            action();
        }
        finally
        {
            if (!IsDisposed)
            {
                if (!wasVisible && HaveWallpaper) Hide();
                TopMost = wasTopMost;
            }
            dialogOpen = false;
        }
    }

    /// <summary>
    /// A call made while busy returns immediately. A LicenseFailure shows its own message, and any
    /// other exception shows a generic network message. The finally block runs on success, failure
    /// and early return alike.
    /// </summary>
    async Task Run(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        RefreshControls();
        try { await action(); }
        catch (LicenseFailure f) { state.Text = f.Message; }
        catch (Exception) { state.Text = "暂时无法完成操作，请检查网络后重试。"; }
        finally { busy = false; RefreshControls(); AccountChanged?.Invoke(); }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not in the Controls tree, so it is disposed here explicitly.
        if (disposing) paymentTimer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// A maximum width of 550 wraps long text, while a height of 0 leaves height unlimited.
    /// </summary>
    Label Label(string text, float size = 10, bool bold = false) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(550, 0),
        Font = new Font(Font.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = Color.FromArgb(70, 84, 105),
        Margin = new Padding(0, 0, 0, 14)
    };

    /// <summary>
    /// A positive height turns off AutoSize and fixes the height; 0 keeps the control's own sizing.
    /// The margin set here replaces the 14-pixel margin from Label, while labels added through Add
    /// keep theirs.
    /// </summary>
    internal static void AddRow(TableLayoutPanel panel, Control c, int height = 0)
    {
        c.Dock = DockStyle.Top;
        c.Margin = new Padding(0, 0, 0, 10);
        if (height > 0) { c.AutoSize = false; c.Height = height; }
        panel.Controls.Add(c);
    }
}
