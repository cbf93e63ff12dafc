/*
 * Tests ShareCode, which turns a ColorSettings into a code of "CT-" plus symbols grouped by
 * dashes. The last three symbols carry a check value. The tests cover the round trip, tolerant
 * input, refusal of malformed codes, refusal of every single-symbol typo, and clamping before
 * encoding. The assembly attribute below turns off parallel runs for every test class here, so
 * tests that share the settings files and the display ramp never overlap.
 */
using ColorTuner.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ColorTuner.Tests
{
    public class ShareCodeTests
    {
        /// <summary>
        /// These 32 symbols carry 5 bits each. I, L, O and U are not among them.
        /// </summary>
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// With Shadows at 0 the code has 12 symbols: 3 + 4 + 1 + 4 + 1 + 4 = 17 characters. Any
        /// Shadows value adds one symbol, giving 18.
        /// </summary>
        [Theory]
        [InlineData(0, 17)]
        [InlineData(35, 18)]
        public void A_look_round_trips_and_only_shadows_lengthen_the_code(int shadows, int length)
        {
            var s = new ColorSettings { Vibrance = 100, Saturation = 0, Brightness = -50, Contrast = 50, Gamma = 200, Temperature = 4000, Shadows = shadows };
            string code = ShareCode.Encode(s);

            Assert.Equal(length, code.Length);
            Assert.StartsWith("CT-", code);
            Assert.True(ShareCode.TryDecode(code, out var back));
            Assert.True(back.SameAs(s));
            // Decoding accepts lowercase, spaces in place of dashes, and whitespace around the
            // code.
            Assert.True(ShareCode.TryDecode(" " + code.ToLowerInvariant().Replace('-', ' ') + " ", out var loose));
            Assert.True(loose.SameAs(s));
        }

        /// <summary>
        /// The rows cover these cases: symbols of the right count but wrong content, a wrong
        /// prefix, one symbol too few, one symbol too many, a U outside the alphabet, empty input
        /// and null.
        /// </summary>
        [Theory]
        [InlineData("CT-AAAA-BBBB-CCCC")]
        [InlineData("XX-0000-0000-0000")]
        [InlineData("CT-0000-0000-000")]
        [InlineData("CT-0000-0000-0000-0")]
        [InlineData("CT-0000-0000-00U0")]
        [InlineData("")]
        [InlineData(null)]
        public void A_malformed_or_unchecked_code_is_refused(string code)
        {
            Assert.False(ShareCode.TryDecode(code, out var s));
            // A refused code also sets the out value to null.
            Assert.Null(s);
        }

        [Fact]
        public void Values_past_the_ranges_are_refused_even_with_a_right_check()
        {
            // The largest 9-symbol number with its own valid check lies past every range.
            var sym = new int[12];
            // Nine data symbols at 31 give a check of 31 * (1 + ... + 9) = 31 * 45 = 1395. That
            // value is under 32749, so it stays as it is. Split into 5-bit parts, it becomes the
            // symbols 1, 11 and 19.
            for (int i = 0; i < 9; i++) sym[i] = 31;
            int sum = 0;
            for (int i = 0; i < 9; i++) sum += (i + 1) * sym[i];
            // 32749 is below 2^15, so every check value fits in three 5-bit symbols.
            int check = sum % 32749;
            sym[9] = check >> 10; sym[10] = (check >> 5) & 31; sym[11] = check & 31;
            var c = new char[12];
            for (int i = 0; i < 12; i++) c[i] = Alphabet[sym[i]];
            string body = new string(c);

            Assert.False(ShareCode.TryDecode("CT-" + body.Substring(0, 4) + "-" + body.Substring(4, 4) + "-" + body.Substring(8), out _));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(60)]
        public void Every_one_symbol_typo_is_caught(int shadows)
        {
            // Each symbol position, dashes skipped, is swapped for each of the other 31 symbols.
            // For a 17-character code that makes 12 * 31 = 372 typos.
            var s = new ColorSettings { Vibrance = 85, Saturation = 140, Brightness = 3, Contrast = 8, Gamma = 110, Temperature = 6700, Shadows = shadows };
            string code = ShareCode.Encode(s);
            for (int pos = 3; pos < code.Length; pos++)
            {
                if (code[pos] == '-') continue;
                foreach (char c in Alphabet)
                {
                    if (c == code[pos]) continue;
                    var typo = code.Substring(0, pos) + c + code.Substring(pos + 1);
                    Assert.False(ShareCode.TryDecode(typo, out _), typo);
                }
            }
        }

        [Fact]
        public void Encoding_clamps_first_so_temperature_travels_in_100K_steps()
        {
            // The round trip shows the clamp comes first: 6549 comes back as 6500 and Vibrance 140
            // as 100.
            Assert.True(ShareCode.TryDecode(ShareCode.Encode(new ColorSettings { Temperature = 6549, Vibrance = 140 }), out var back));
            Assert.Equal(6500, back.Temperature);
            Assert.Equal(100, back.Vibrance);
        }
    }
}
