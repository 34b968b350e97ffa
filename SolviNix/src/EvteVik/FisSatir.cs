/*
 * Holds one receipt preview line: its text, bold and double-height flags, an alignment code that
 * defaults to "l", and an extra type string. Both constructors turn null text or a null type into
 * empty strings.
 */
using System.Net.Sockets;
using System.Windows.Forms;

namespace EvteVik
{
    /// <summary>Fiş önizlemesindeki tek satır: metin, iki biçim bayrağı, hizalama ve ek alan.</summary>
    public sealed class FisSatir
    {
        public bool Kalin;
        public bool CiftBoy;
        public string Yazi = "";
        public string Hiza = "l";
        public string Tur = "";
        public FisSatir(string yazi, bool kalin, bool ciftBoy, string hiza) { Yazi = yazi ?? ""; Kalin = kalin; CiftBoy = ciftBoy; Hiza = string.IsNullOrEmpty(hiza) ? "l" : hiza; }
        public FisSatir(string yazi, bool kalin, bool ciftBoy, string hiza, string tur) : this(yazi, kalin, ciftBoy, hiza) { Tur = tur ?? ""; }
    }
}
