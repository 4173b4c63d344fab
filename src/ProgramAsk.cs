using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// 제어판 이거뭐야 (제어판 "이거" 모르는 사람용)
//
// 사용법: 제어판의 '프로그램 및 기능' 창에서 궁금한 프로그램을 마우스로 한 번 누른 뒤,
//         키보드 맨 윗줄의 F1 키를 누르면 인터넷 창이 열리며
//         "X 이 뭔가요? 지워도 되나요?" 를 알려준다.
//
// 이 프로그램은 딱 이 일만 한다.
//  - '프로그램 및 기능'(appwiz.cpl) 창이 앞에 있을 때만 F1을 가로챈다. 다른 창에서는 전혀 손대지 않는다.
//  - 콘솔 창을 띄우지 않는다 (WinExe, 트레이 아이콘만 남는다).
//  - 키보드 WH_KEYBOARD_LL 훅을 쓰지 않고 RegisterHotKey를 쓴다.
//  - 자동 시작은 Startup 폴더의 바로가기 한 개다.
//  - 인터넷 창으로 Google 검색 주소를 연다.
static class ProgramAsk
{
    const string AppId = "ProgramAsk";
    const string DisplayName = "제어판 이거뭐야";
    const string QuestionTail = " 이 프로그램은 뭔가요? 지워도 되나요?";

    const string AppwizClsid = "7B81BE6A-CE2B-4676-A29E-EB907A5126C5";
    const string StartupArg = "--startup";

    static readonly string StartupLink = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        DisplayName + ".lnk");

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);

    const int VK_F1 = 0x70;
    const int HotkeyId = 1;

    static HotkeyWindow ui;
    static bool hotkeyOn;

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();

        // Only the shortcut passes this argument, so its absence means the user started the
        // program by hand.
        bool startup = args.Length > 0 && args[0] == StartupArg;

        bool created;
        using (new Mutex(true, @"Local\" + AppId, out created))
        {
            // A second launch finds the mutex already taken. A manual launch shows the guide and
            // exits; a login launch exits silently. The "Local\" prefix keeps this to the current
            // session.
            if (!created)
            {
                // 직접 다시 실행한 것이면 안내를 보여 주고, 이미 켜져 있으면 말없이 조용히 끝낸다.
                if (!startup) ShowGuide(false);
                return;
            }

            // This must be read before SetAutoStart creates the shortcut. Otherwise every manual
            // run would look like an earlier install.
            bool firstEver = !File.Exists(StartupLink);

            if (!startup)
            {
                SetAutoStart();
                ShowGuide(firstEver);
            }

            RunResident();
        }
    }

    // 로그인할 때 자동으로 켜지도록 시작 프로그램 폴더에 바로가기를 만든다.
    // UAC 승격이 필요 없는 쓰기만 한다(관리자 권한 없이 바로가기 하나).
    static void SetAutoStart()
    {
        try
        {
            // The shortcut is written through the WScript.Shell COM object. Any failure is
            // ignored, so the program still runs without autostart.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic lnk = shell.CreateShortcut(StartupLink);
            lnk.TargetPath = Application.ExecutablePath;
            lnk.Arguments = StartupArg;
            lnk.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            lnk.Description = "제어판에서 프로그램을 고르고 F1을 누르면 구글에 물어봅니다.";
            lnk.Save();
        }
        catch { }
    }

    static void TurnOffCompletely()
    {
        // Only the shortcut is removed. The program itself keeps running until Application.Exit.
        try { if (File.Exists(StartupLink)) File.Delete(StartupLink); } catch { }
        BigMessage("자동 시작을 껐습니다.\n\n" +
                   "다시 쓰고 싶으면 이 프로그램 파일을 한 번 실행하면 되고,\n" +
                   "필요 없으면 파일을 그냥 지우면 됩니다.");
        Application.Exit();
    }

    static void RunResident()
    {
        ui = new HotkeyWindow();
        ui.ShowInTaskbar = false;
        ui.WindowState = FormWindowState.Minimized;
        ui.FormBorderStyle = FormBorderStyle.FixedToolWindow;
        // The form must exist to own the hotkey and receive WM_HOTKEY, but it is never shown. The
        // tray icon is the only visible part.
        ui.Load += delegate { ui.Visible = false; };

        ui.HotkeyPressed += delegate
        {
            AskAbout(GetForegroundWindow());
        };

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("사용법 보기", null, delegate { ShowGuide(false); });
        // Exiting leaves the shortcut in place, so the next login starts the program again.
        menu.Items.Add("잠시 끄기 (다음 부팅 때 다시 켜집니다)", null, delegate { Application.Exit(); });
        menu.Items.Add("완전히 끄기 (자동 시작 해제)", null, delegate { TurnOffCompletely(); });

        NotifyIcon tray = new NotifyIcon();
        tray.Icon = AppIcon();
        tray.Text = DisplayName + " — 프로그램 고르고 F1";
        tray.ContextMenuStrip = menu;
        tray.Visible = true;
        tray.DoubleClick += delegate { ShowGuide(false); };

        // 포커스를 붙잡지 않는다. 250ms마다 전면 창이 '프로그램 및 기능'인지 보고
        // F1 단축키 등록 여부만 바꾼다. 훅(WH_KEYBOARD_LL)은 쓰지 않는다.
        System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
        poll.Interval = 250;
        poll.Tick += delegate { SyncHotkey(); };
        poll.Start();

        // The hotkey is released while ui.Handle still exists: the form is disposed by the time
        // the message loop has ended.
        ui.FormClosed += delegate { if (hotkeyOn) UnregisterHotKey(ui.Handle, HotkeyId); };

        Application.Run(ui);

        poll.Stop();
        tray.Visible = false;
    }

    // '프로그램 및 기능'(appwiz.cpl)이 전면에 있을 때만 F1을 잡는다.
    // 평소에는 F1을 가로채지 않는다.
    static void SyncHotkey()
    {
        bool want = IsAppwizWindow(GetForegroundWindow());
        // Registration changes only when the foreground state flips. F1 is left alone for every
        // other window.
        if (want == hotkeyOn) return;

        if (want)
        {
            // Registration can fail if another program already owns plain F1. hotkeyOn then stays
            // false, so the next tick tries again.
            hotkeyOn = RegisterHotKey(ui.Handle, HotkeyId, 0, VK_F1);
        }
        else
        {
            UnregisterHotKey(ui.Handle, HotkeyId);
            hotkeyOn = false;
        }
    }

    static bool IsAppwizWindow(IntPtr h)
    {
        if (h == IntPtr.Zero) return false;

        StringBuilder cls = new StringBuilder(64);
        GetClassName(h, cls, cls.Capacity);
        // Programs and Features is hosted in an Explorer window. A class name check rules out
        // other windows before the title is compared.
        if (cls.ToString() != "CabinetWClass") return false;

        StringBuilder ttl = new StringBuilder(256);
        GetWindowText(h, ttl, ttl.Capacity);
        string t = ttl.ToString();
        // The titles are matched in Korean and English. "X - Programs and Features" also counts,
        // for titles that carry a prefix.
        return t == "프로그램 및 기능" || t.EndsWith(" - 프로그램 및 기능") ||
               t == "Programs and Features" || t.EndsWith(" - Programs and Features");
    }

    static Icon AppIcon()
    {
        try
        {
            // If the icon can't be read from the executable, the stock question icon is used
            // instead.
            Icon ic = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (ic != null) return ic;
        }
        catch { }
        return SystemIcons.Question;
    }

    static void AskAbout(IntPtr fg)
    {
        string name = null;

        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            foreach (dynamic w in (System.Collections.IEnumerable)shell.Windows())
            {
                try
                {
                    // Only the Explorer window that is in front counts; other open windows are
                    // skipped even if they show the same folder.
                    if ((long)w.HWND != fg.ToInt64()) continue;
                    string url = (string)w.Document.Folder.Self.Path;
                    // The folder path of the Programs and Features view contains this CLSID.
                    // Checking it rejects any other Explorer folder whose title happens to match.
                    if (url.IndexOf(AppwizClsid, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    // Only the first selected entry is used. With nothing selected, name stays
                    // null and the hint dialog is shown.
                    foreach (dynamic s in (System.Collections.IEnumerable)w.Document.SelectedItems())
                    {
                        name = (string)s.Name;
                        break;
                    }
                }
                catch { }
                if (name != null) break;
            }
        }
        catch { }

        if (String.IsNullOrEmpty(name))
        {
            BigMessage("먼저 궁금한 프로그램을 마우스로 한 번 눌러서 고른 다음,\n" +
                       "키보드 맨 위의 F1 키를 눌러 주세요.");
            return;
        }

        // Quoting the name keeps a multi-word program name together as one search phrase.
        // EscapeDataString encodes the spaces, quotes and Hangul for the query string.
        string query = "\"" + name + "\"" + QuestionTail;
        try
        {
            Process.Start("https://www.google.com/search?q=" + Uri.EscapeDataString(query));
        }
        catch { BigMessage("인터넷 창을 열지 못했습니다."); }
    }

    // ----- 안내 창 (글씨는 크고 또렷하게) -----

    static void ShowGuide(bool justInstalled)
    {
        string head = justInstalled ? "설치가 끝났습니다!" : "사용법";
        BigMessage(
            head + "\n\n" +
            "1. 제어판의 '프로그램 및 기능'을 엽니다.\n" +
            "2. 궁금한 프로그램을 마우스로 한 번 누릅니다.\n" +
            "3. 키보드 맨 위의 F1 키를 누릅니다.\n\n" +
            "→ 인터넷 창이 열리며 그 프로그램이 무엇인지,\n    지워도 되는지 알려줍니다.",
            justInstalled ? "제어판 열기" : null);
    }

    static void BigMessage(string text)
    {
        BigMessage(text, null);
    }

    static void BigMessage(string text, string extraButton)
    {
        Form f = new Form();
        f.Text = DisplayName;
        f.Icon = AppIcon();
        f.Font = new Font("맑은 고딕", 15F);
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.TopMost = true;
        f.AutoSize = true;
        f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        f.Padding = new Padding(24);

        FlowLayoutPanel flow = new FlowLayoutPanel();
        flow.FlowDirection = FlowDirection.TopDown;
        flow.AutoSize = true;

        Label l = new Label();
        l.Text = text;
        l.AutoSize = true;
        l.Margin = new Padding(0, 0, 0, 20);
        flow.Controls.Add(l);

        FlowLayoutPanel btns = new FlowLayoutPanel();
        btns.AutoSize = true;

        if (extraButton != null)
        {
            Button b0 = new Button();
            b0.Text = extraButton;
            b0.AutoSize = true;
            b0.Padding = new Padding(12, 6, 12, 6);
            b0.Click += delegate
            {
                // Opens Programs and Features directly. This button is offered only right after
                // install.
                try { Process.Start("control.exe", "appwiz.cpl"); } catch { }
                f.Close();
            };
            btns.Controls.Add(b0);
        }

        Button b1 = new Button();
        b1.Text = "확인";
        b1.AutoSize = true;
        b1.Padding = new Padding(12, 6, 12, 6);
        b1.Click += delegate { f.Close(); };
        btns.Controls.Add(b1);
        f.AcceptButton = b1;

        flow.Controls.Add(btns);
        f.Controls.Add(flow);
        // The dialog is modal and TopMost, so the message stays in front of the Explorer window
        // until it is closed.
        f.ShowDialog();
        // Closing a modal form doesn't dispose it, and the form doesn't dispose the font and icon
        // it was given.
        f.Font.Dispose();
        f.Icon.Dispose();
        f.Dispose();
    }
}
