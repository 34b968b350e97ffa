/*
 * Shows a dialog for picking a server address, either from a scan of the local network or typed by
 * hand. StartScan runs Program.Scan on a background thread and posts progress text and the final
 * results back to the UI thread with BeginInvoke. _found and the list rows are cleared together
 * and filled in the same order, so a row index also indexes _found. Pick normalizes the typed
 * address and checks it with Program.IsServer; only when that succeeds does it set Url and close
 * with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Management;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SolviNix
{
    internal class FindForm : Form
    {
        public string Url;
        Label _status = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 12, 10, 0), Font = new Font("Segoe UI", 10f) };
        ListBox _list = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11f), IntegralHeight = false };
        TextBox _addr = new TextBox { Font = new Font("Segoe UI", 11f), Width = 260 };
        Button _scan = new Button { Text = "Tekrar ara", Width = 100, Height = 32 };
        Button _ok = new Button { Text = "Bağlan", Width = 100, Height = 32 };
        List<Tuple<string, string>> _found = new List<Tuple<string, string>>();
        public FindForm(string last)
        {
            Text = "MimeroPOS Gelişmiş — sunucuyu bul";
            Width = 560; Height = 400;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5f);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 92, Padding = new Padding(10, 6, 10, 6),
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
            var l = new Label { Text = "Ya da sunucu adresini yazın (ör. 192.168.1.10):", AutoSize = true, Margin = new Padding(0, 6, 0, 2) };
            bar.Controls.Add(l);
            bar.SetFlowBreak(l, true);
            bar.Controls.Add(_addr);
            bar.Controls.Add(_ok);
            bar.Controls.Add(_scan);
            if (last != null) _addr.Text = last;
            Controls.Add(_list); Controls.Add(bar); Controls.Add(_status);
            _list.DoubleClick += (s, e) => Pick();
            _list.SelectedIndexChanged += (s, e) => { if (_list.SelectedIndex >= 0) _addr.Text = _found[_list.SelectedIndex].Item1; };
            _ok.Click += (s, e) => Pick();
            _scan.Click += (s, e) => StartScan();
            AcceptButton = _ok;
            // Scanning starts on Shown, when the window handle exists, so BeginInvoke calls from
            // the worker thread have a handle to post to.
            Shown += (s, e) => StartScan();
        }
        void StartScan()
        {
            // Rescanning stays disabled until the results are posted back, so two scans cannot add
            // their results to the same list.
            _scan.Enabled = false;
            _list.Items.Clear(); _found.Clear();
            _status.Text = "Yerel ağda MimeroPOS Gelişmiş Web sunucusu aranıyor…";
            new Thread(() =>
            {
                // BeginInvoke throws once the form's handle is gone, for example after the dialog
                // has closed mid-scan. The empty catches drop those updates instead of crashing
                // the worker thread.
                var r = Program.Scan(m => { try { BeginInvoke(new Action(() => _status.Text = m)); } catch { } });
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        _found.AddRange(r);
                        foreach (var f in r) _list.Items.Add((f.Item2.Length > 0 ? f.Item2 + "  —  " : "") + f.Item1);
                        _status.Text = r.Count == 0 ? "Sunucu bulunamadı. Sunucu bilgisayarı açık ve aynı ağda mı? Adresi aşağıya yazabilirsiniz."
                            : r.Count == 1 ? "1 sunucu bulundu. Bağlan'a basın." : r.Count + " sunucu bulundu. Birini seçin.";
                        // Selecting row 0 raises SelectedIndexChanged, which copies its address
                        // into _addr, so pressing Enter or Bağlan connects to it.
                        if (r.Count > 0) _list.SelectedIndex = 0;
                        _scan.Enabled = true;
                    }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }
        void Pick()
        {
            var addr = Program.Normalize(_addr.Text);
            if (addr == null) { MessageBox.Show("Geçerli bir adres yazın (ör. 192.168.1.10).", "MimeroPOS"); return; }
            this.Cursor = Cursors.WaitCursor;
            // This check blocks the UI thread, so the wait cursor is the only feedback while it
            // runs.
            bool ok = Program.IsServer(addr, 3000);
            this.Cursor = Cursors.Default;
            if (!ok)
            {
                MessageBox.Show(addr + " adresinde MimeroPOS Gelişmiş Web bulunamadı.\n\nSunucu bilgisayarında programın çalıştığından ve güvenlik duvarında izin verildiğinden emin olun (Cihazlar ekranı).",
                                "MimeroPOS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Url receives the normalized form of the address, not the raw text that was typed.
            Url = addr; DialogResult = DialogResult.OK; Close();
        }
    }
}
