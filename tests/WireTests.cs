/*
 * Checks the text framing of Wire messages: Build writes the TPVTC1 prefix, a verb, arguments and
 * optional padding up to a size, and Parse reads them back or rejects other data.
 */
using System.Text;
using Xunit;

namespace ElneRen.TunnelCheck.Tests
{
    public class WireTests
    {
        [Fact]
        public void BuildPadsToTheSizeAfterThePadMarkAndCutsWhatIsTooLong()
        {
            Assert.Equal("TPVTC1 INFO", Encoding.ASCII.GetString(Wire.Build("INFO", "", 0)));
            // The 24 bytes are 15 of header and arguments, one pipe, then eight dots; a size of 8
            // cuts the same message to its first eight bytes.
            Assert.Equal("TPVTC1 ECHO 1 2|........", Encoding.ASCII.GetString(Wire.Build("ECHO", "1 2", 24)));
            Assert.Equal("TPVTC1 E", Encoding.ASCII.GetString(Wire.Build("ECHO", "1 2", 8)));
        }

        [Fact]
        public void ParseReadsTheWordsBeforeThePadMarkOnly()
        {
            byte[] d = Encoding.ASCII.GetBytes("TPVTC1  MAPPED a 1.2.3.4:5|x y z....");
            string verb; string[] args;
            // The double space after the prefix and everything after the pipe are ignored.
            Assert.True(Wire.Parse(d, d.Length, out verb, out args));
            Assert.Equal("MAPPED", verb);
            Assert.Equal(new[] { "a", "1.2.3.4:5" }, args);

            // Only the length given is read.
            Assert.True(Wire.Parse(d, 15, out verb, out args));
            // Fifteen bytes end right after MAPPED and a space, leaving the verb but no arguments.
            Assert.Equal("MAPPED", verb);
            Assert.Empty(args);
        }

        [Theory]
        [InlineData("hello there, this is not ours")]
        [InlineData("TPVTC1")]
        [InlineData("TPVTC1 |INFO")]
        [InlineData("TPVTC2 INFO")]
        [InlineData("TPV")]
        public void ParseTurnsAwayStrayData(string stray)
        {
            byte[] d = Encoding.ASCII.GetBytes(stray);
            string verb; string[] args;
            Assert.False(Wire.Parse(d, d.Length, out verb, out args));
            Assert.Null(verb);
            // A null buffer is rejected too, without throwing.
            Assert.False(Wire.Parse(null, 0, out verb, out args));
        }
    }
}
