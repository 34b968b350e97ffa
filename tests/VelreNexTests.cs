/*
 * Tests the import tool both as a process and through its private static methods. Calistir runs
 * the built exe under mono against a package file from PaketDosyasi and returns the exit code and
 * output. The dialog tests go through Pencere, which ensures an X display exists, runs the method
 * on an STA thread and uses a timer to find the dialog by title and drive its controls. Paket
 * holds one table entity and one customer entity, their state values and two screens, so customer
 * and screen filters can be counted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// VelreNex: the import tool's jobs, run as the program runs them (the exe, or its own methods for the dialogs).
public class VelreNexTests
{
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
    /// <summary>
    /// Screen item 2 points at EntityId 0, so it belongs to no entity but still counts as an item
    /// of screen Bahçe.
    /// </summary>
    const string Paket = "{\"format\":\"ensaripos-samba-v1\",\"includeCustomers\":true,\"tables\":{" +
        "\"EntityTypes\":[{\"Id\":1,\"Name\":\"Masalar\"},{\"Id\":2,\"Name\":\"Müşteriler\"}]," +
        "\"Entities\":[{\"Id\":10,\"EntityTypeId\":1,\"Name\":\"Masa 1\"},{\"Id\":11,\"EntityTypeId\":2,\"Name\":\"Ali\"}]," +
        "\"EntityStateValues\":[{\"EntityId\":10},{\"EntityId\":11}]," +
        "\"EntityScreens\":[{\"Id\":1,\"Name\":\"Salon\"},{\"Id\":2,\"Name\":\"Bahçe\"}]," +
        "\"EntityScreenItems\":[{\"EntityScreenId\":1,\"EntityId\":10},{\"EntityScreenId\":2,\"EntityId\":0}]}}";

    static string Root()
    {
        var d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "All.slnx"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }
    static string PaketDosyasi()
    {
        // A fresh GUID name per call keeps runs apart; the file is written without a byte order
        // mark.
        var f = Path.Combine(Path.GetTempPath(), "velrenex-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(f, Paket, new UTF8Encoding(false));
        return f;
    }
    static int Calistir(string args, out string cikti, string pin = null)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root(), "VelreNex/bin/Debug/VelreNex.exe") + "\" " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, StandardOutputEncoding = Encoding.UTF8 };
        if (pin != null) psi.EnvironmentVariables["EPOS_PIN"] = pin;
        using (var p = Process.Start(psi))
        {
            // Closing stdin makes any read by the tool hit end of input instead of waiting.
            p.StandardInput.Close();
            // Output is read asynchronously before waiting, so a full pipe buffer cannot block the
            // child and stall WaitForExit.
            var t = p.StandardOutput.ReadToEndAsync();
            Assert.True(p.WaitForExit(60000), "VelreNex did not end");
            cikti = t.Result;
            return p.ExitCode;
        }
    }
    static object Cagir(string ad, params object[] a)
    {
        return typeof(VelreNex.Program).GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a);
    }
    /// <summary>
    /// Flattens the control tree depth first, each parent before its children.
    /// </summary>
    static IEnumerable<Control> Hepsi(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Hepsi(x))); }

    // Runs a dialog of the program on an STA thread under X (Xvfb is started when no DISPLAY is set);
    // el works the dialog once it is open.
    static readonly Lazy<bool> Ekran = new Lazy<bool>(() =>
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return true;
        // -terminate: the server ends with this process's X connection
        var x = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -terminate -nolisten tcp -screen 0 1024x768x24") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // -displayfd 1 makes Xvfb write the chosen display number to its stdout, and that number
        // becomes DISPLAY for this process and its dialogs.
        Environment.SetEnvironmentVariable("DISPLAY", ":" + x.StandardOutput.ReadLine());
        return true;
    });
    static object Pencere(string baslik, Action<Form> el, Func<object> ac)
    {
        Assert.True(Ekran.Value);
        object sonuc = null; Exception hata = null;
        var th = new Thread(() =>
        {
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            // Polls every 200 ms until a visible form whose title contains baslik appears, then
            // stops, so el runs only once.
            t.Tick += (s, e) =>
            {
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text.Contains(baslik) && x.Visible);
                if (f == null) return;
                t.Stop();
                // If el fails, the form is closed so that ac can return and the thread can end;
                // the error is kept for the caller.
                try { el(f); } catch (Exception ex) { hata = ex; f.Close(); }
            };
            t.Start();
            try { sonuc = ac(); } catch (Exception ex) { hata = ex; }
            t.Dispose();
        });
        // WinForms dialogs need a single-threaded apartment.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        Assert.True(th.Join(60000), "dialog did not close");
        // A failure from el or ac is rethrown wrapped with the dialog title.
        if (hata != null) throw new Exception(baslik, hata);
        return sonuc;
    }

    [Fact]
    public void Json_paketi_dosyaya_yazilir_musterisiz_yalniz_musterileri_atar()
    {
        var girdi = PaketDosyasi(); var cikis = girdi + ".out.json";
        string o;
        // /musterisiz drops customer data; exit code 0 means the package was written to the /dosya
        // path.
        Assert.Equal(0, Calistir("/sessiz /json:" + girdi + " /dosya:" + cikis + " /musterisiz", out o));
        var pkg = Js.Deserialize<Dictionary<string, object>>(File.ReadAllText(cikis));
        var tables = (Dictionary<string, object>)pkg["tables"];
        Assert.False((bool)pkg["includeCustomers"]);
        // ReadJson gives ArrayLists: the table entity and its state value stay, the customer goes
        Assert.Equal("Masa 1", ((Dictionary<string, object>)((ArrayList)tables["Entities"]).Cast<object>().Single())["Name"]);
        Assert.Single((ArrayList)tables["EntityStateValues"]);
        // Both screen items stay, including the one with EntityId 0.
        Assert.Equal(2, ((ArrayList)tables["EntityScreenItems"]).Count);
    }

    [Fact]
    public void Kaynak_penceresi_json_dosyasini_secer()
    {
        var f = PaketDosyasi();
        var k = Pencere("Aktarım kaynağı", w =>
        {
            var c = Hepsi(w).ToList();
            c.OfType<TextBox>().Last().Text = f;
            c.OfType<RadioButton>().Single(r => r.Text.Contains(".json")).Checked = true;
            c.OfType<Button>().Single(b => b.Text == "Devam").PerformClick();
        }, () => Cagir("KaynakSec"));
        Assert.NotNull(k);
        Assert.Equal("json", k.GetType().GetField("Tur").GetValue(k));
        Assert.Equal(f, k.GetType().GetField("Dosya").GetValue(k));
    }

    [Fact]
    public void Secim_penceresi_json_paketinin_ekranlarini_listeler_ve_secimle_sinirlar()
    {
        var pkg = (Dictionary<string, object>)Cagir("ReadJson", PaketDosyasi());
        string[] ekranlar = null;
        var tamam = (bool)Pencere("aktarım seçimi", w =>
        {
            var c = Hepsi(w).ToList();
            var liste = c.OfType<CheckedListBox>().Single();
            ekranlar = liste.Items.Cast<object>().Select(x => x.ToString()).ToArray();
            // Unchecking the second item, Bahçe, leaves only Salon. ChooseImport edits pkg in
            // place, and the checks below read that edited object.
            liste.SetItemChecked(1, false);
            c.OfType<Button>().Single(b => b.Text == "Seçilenleri aktar").PerformClick();
        }, () => Cagir("ChooseImport", pkg));
        Assert.True(tamam);
        Assert.Equal(new[] { "Salon", "Bahçe" }, ekranlar);
        var tables = (Dictionary<string, object>)pkg["tables"];
        Assert.Equal("Salon", ((Dictionary<string, object>)((IEnumerable)tables["EntityScreens"]).Cast<object>().Single())["Name"]);
        Assert.Single(((IEnumerable)tables["EntityScreenItems"]).Cast<object>());
        // Entities are not limited by the screen choice, so both remain.
        Assert.Equal(2, ((IEnumerable)tables["Entities"]).Cast<object>().Count());
    }
}
