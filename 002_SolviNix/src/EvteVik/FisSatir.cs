using System.Net.Sockets;
using System.Windows.Forms;

namespace EvteVik
{
    /// <summary>Fiş önizlemesindeki tek satır: metin, iki biçim bayrağı, hizalama ve ek alan.</summary>
    public sealed class FisSatir
    {
        public bool B;
        public bool D;
        public string T = "";
        public string A = "l";
        public string K = "";
        /// <summary>
        /// Null text becomes empty, and a null or empty alignment falls back to "l".
        /// </summary>
        public FisSatir(string t, bool b, bool d, string a) { T = t ?? ""; B = b; D = d; A = string.IsNullOrEmpty(a) ? "l" : a; }
        /// <summary>
        /// A null extra field becomes empty.
        /// </summary>
        public FisSatir(string t, bool b, bool d, string a, string k) : this(t, b, d, a) { K = k ?? ""; }
    }
}
