/*
 * Checks the string helpers: escaping and unescaping, accent and odd-character removal, word
 * splitting, capitalization, tag renumbering, length-limited substrings and a cached
 * enum-to-string converter. Each assertion pairs an input with its exact expected output.
 */
using System;
using System.Globalization;
using System.Linq;
using Common.Text;
using Microsoft.MT;
using Xunit;

namespace Tests.Foundation
{
    public class StringTests
    {
        [Fact]
        public void StringExtrasEscapesNormalizesAndCleans()
        {
            string raw = "a|b/c \"d\\e\u0085f";
            string esc = StringExtras.EscapeString(raw);
            // Each of |, /, space, double quote, backslash and U+0085 becomes a backslash, 0x and
            // four hex digits; the letters pass through, and unescaping restores the input.
            Assert.Equal(@"a\0x007cb\0x002fc\0x0020\0x0022d\0x005ce\0x0085f", esc);
            Assert.Equal(raw, StringExtras.UnEscapeString(esc));

            // Accents are dropped and the ﬁ ligature splits into f and i.
            Assert.Equal("cafe naive Angstrom fi", StringExtras.RemoveAccents("café naïve Ångström ﬁ"));
            // full-width letters become ASCII, spaces and controls collapse, a char of no script becomes a space
            Assert.Equal("a bA c d", StringExtras.RemoveWeirdChars("  a\u3000\u3000b\uff21\u0001c\u0378 d "));
            // No-break, ideographic and em spaces all split words, and empty pieces are dropped.
            Assert.Equal(new[] { "a", "b", "c", "d" }, StringExtras.SplitIntoWords(" a\u00a0b\u3000 c\u2003d "));

            Assert.Equal("Hello", StringExtras.MakeCap("hello", 0, false, CultureInfo.InvariantCulture));
            Assert.Equal("you", StringExtras.MakeCap("You", 0, true, CultureInfo.InvariantCulture));
            // A position past the end of the word leaves it as it was; the third argument true
            // lowercases instead of capitalizing.
            Assert.Equal("hi", StringExtras.MakeCap("hi", 5, false, CultureInfo.InvariantCulture));
            Assert.Equal(new[] { "CHS", "ENU", "DEU" }, new[] { "zhi", "enw", "deu" }.Select(StringExtras.NormalizeTLA));

            int n;
            // Tags are renumbered c1, c2 in order with spaces around them, and n gets the tag
            // count; an unclosed tag gives -1, and a close before its open gives -2.
            Assert.Equal("x  <c1> y </c1>   <c2/>  z", StringExtras.SentMatchTags("x <a1>y</a1> <b2/> z", out n));
            Assert.Equal(2, n);
            StringExtras.SentMatchTags("<a1>y", out n);
            Assert.Equal(-1, n);
            StringExtras.SentMatchTags("y</a1><a1>", out n);
            Assert.Equal(-2, n);

            // Searching from index 1 skips the first ab and finds the second at 3.
            Assert.Equal(3, StringExtras.IndexOf("abcabc", "ab", 1));
            Assert.Equal(-1, StringExtras.IndexOf("abcabc", "abd"));
            Assert.True(StringExtras.StartsWith("abc", "ab"));
            // A lone high surrogate fails; a full surrogate pair passes.
            Assert.False(StringExtras.CheckSurrogate("a\ud800b"));
            Assert.True(StringExtras.CheckSurrogate("a\ud83d\ude00"));
        }

        [Fact]
        public void SubstringsLimitLengthBreaksAtWords()
        {
            // Pieces break at spaces and stay within 8 characters, so the 10-character word is cut
            // across two pieces.
            Assert.Equal(new[] { "aaa bbb", "ccc dddd", "dddddd", "e" }, "aaa bbb ccc dddddddddd e".SubstringsLimitLength(5, 8));
            Assert.Equal(new[] { "short" }, "short".SubstringsLimitLength(5, 8));
            // The last two arguments take the span starting at index 4 with length 3.
            Assert.Equal(new[] { "bbb" }, "aaa bbb ccc dddd".SubstringsLimitLength(5, 8, 4, 3));   // only the range asked for
            Assert.Equal(new[] { "b" }, "abc".SubstringsLimitLength(5, 8, 1, 1));
        }

        enum Color { Red, Green, Blue }

        [Fact]
        public void EnumExtensionsConvertBothWays()
        {
            var ee = new EnumExtensions<Color>();
            Assert.Equal("Green", ee.ToStringFast(Color.Green));
            // A value with no name prints as its number.
            Assert.Equal("7", ee.ToStringFast((Color)7));
            Assert.Equal(Color.Blue, ee.ParseFast("Blue"));
            // null parses to the default value; parsing is case-sensitive, and one bad name fails
            // the whole array.
            Assert.Equal(Color.Red, ee.ParseFast(null));
            Assert.Equal(new[] { Color.Blue, Color.Red }, ee.ParseArray(new[] { "Blue", "Red" }));
            Assert.Throws<ArgumentOutOfRangeException>(() => ee.ParseFast("blue"));
            Assert.Throws<ArgumentOutOfRangeException>(() => ee.ParseArray(new[] { "Red", "Pink" }));
            // A type that is not an enum is refused in the constructor.
            Assert.Throws<ArgumentOutOfRangeException>(() => new EnumExtensions<int>());
        }
    }
}
