using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ColorTuner.Core
{
    /// <summary>
    /// Short codes that carry a look between people, e.g. "CT-1TT4-T2H0-70EQ" (the Solbenor preset).
    /// The seven values are packed as one mixed-radix number into base-32 symbols, followed by
    /// three check symbols.
    /// Codes without Shadow boost keep the older 12-symbol form, so codes made before it still
    /// decode; a shadow value makes the code one symbol longer.
    /// </summary>
    public static class ShareCode
    {
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        // How many values each field can take, in packing order: vibrance, saturation, brightness,
        // contrast, gamma, temperature in 100 K steps, shadows.
        static readonly int[] Radix = { 101, 301, 101, 101, 151, 51, 101 };
        const int CheckSymbols = 3;
        // A prime below 32^3. Each data symbol is weighted by its position (1..10), so a single
        // wrong symbol shifts the sum by at most 31 * 10, never by a multiple of the prime.
        const int CheckModulus = 32749;
        static readonly Regex Shape = new Regex("^CT-([0-9A-Z]{4})-([0-9A-Z]{4})-([0-9A-Z]{4,5})$");

        public static string Encode(ColorSettings settings)
        {
            var s = settings.Clone();
            s.Clamp();
            int[] values = { s.Vibrance, s.Saturation, s.Brightness + 50, s.Contrast + 50, s.Gamma - 50, (s.Temperature - 4000) / 100, s.Shadows };
            int fields = s.Shadows > 0 ? 7 : 6;
            ulong n = 0;
            for (int i = 0; i < fields; i++) n = n * (ulong)Radix[i] + (ulong)values[i];

            int dataLen = DataSymbols(fields);
            var sym = new int[dataLen + CheckSymbols];
            for (int i = dataLen - 1; i >= 0; i--) { sym[i] = (int)(n & 31); n >>= 5; }
            int check = Check(sym, dataLen);
            for (int i = sym.Length - 1; i >= dataLen; i--) { sym[i] = check & 31; check >>= 5; }

            string body = new string(sym.Select(x => Alphabet[x]).ToArray());
            return "CT-" + body.Substring(0, 4) + "-" + body.Substring(4, 4) + "-" + body.Substring(8);
        }

        public static bool TryDecode(string code, out ColorSettings settings)
        {
            settings = null;
            if (code == null) return false;
            var m = Shape.Match(code.Trim().ToUpperInvariant().Replace(' ', '-'));
            if (!m.Success) return false;
            string body = m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value;

            var sym = body.Select(c => Alphabet.IndexOf(c)).ToArray();
            if (sym.Any(x => x < 0)) return false;
            int fields = sym.Length == 12 ? 6 : 7;
            int dataLen = DataSymbols(fields);

            int check = 0;
            for (int i = dataLen; i < sym.Length; i++) check = check * 32 + sym[i];
            if (check != Check(sym, dataLen)) return false;

            ulong n = 0, limit = 1;
            for (int i = 0; i < dataLen; i++) n = n * 32 + (ulong)sym[i];
            for (int i = 0; i < fields; i++) limit *= (ulong)Radix[i];
            if (n >= limit) return false;

            var v = new int[7];
            for (int i = fields - 1; i >= 0; i--) { v[i] = (int)(n % (ulong)Radix[i]); n /= (ulong)Radix[i]; }
            settings = new ColorSettings
            {
                Vibrance = v[0], Saturation = v[1], Brightness = v[2] - 50, Contrast = v[3] - 50,
                Gamma = v[4] + 50, Temperature = 4000 + v[5] * 100, Shadows = v[6]
            };
            return true;
        }

        // 6 fields fit 42 bits (9 symbols), 7 fields fit 48 bits (10 symbols).
        static int DataSymbols(int fields) { return fields == 6 ? 9 : 10; }

        static int Check(int[] sym, int dataLen)
        {
            int sum = 0;
            for (int i = 0; i < dataLen; i++) sum += (i + 1) * sym[i];
            return sum % CheckModulus;
        }
    }
}
