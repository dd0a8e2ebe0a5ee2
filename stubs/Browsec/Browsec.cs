// Stand-in for the VPN connection app (Browsec): one Connect/Disconnect button.
// While connected it sets the system proxy in Windows' Internet Settings
// (ProxyEnable 1, ProxyServer 127.0.0.1:<port>, port from the first argument,
// default 8118) and clears it on disconnect and on exit.
using System;
using System.Windows.Forms;
using Microsoft.Win32;

static class Browsec
{
    [STAThread]
    static void Main(string[] args)
    {
        string server = "127.0.0.1:" + (args.Length > 0 ? args[0] : "8118");
        var form = new Form { Text = "Browsec", Width = 260, Height = 120 };
        var button = new Button { Text = "Connect", Dock = DockStyle.Fill };
        button.Click += delegate
        {
            bool connect = button.Text == "Connect";
            SetProxy(connect ? server : null);
            button.Text = connect ? "Disconnect" : "Connect";
        };
        form.Controls.Add(button);
        form.FormClosed += delegate { SetProxy(null); };
        SetProxy(null);
        Application.Run(form);
    }

    static void SetProxy(string server)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
        {
            k.SetValue("ProxyEnable", server == null ? 0 : 1, RegistryValueKind.DWord);
            if (server == null) k.DeleteValue("ProxyServer", false);
            else k.SetValue("ProxyServer", server);
        }
    }
}
