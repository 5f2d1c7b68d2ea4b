/*
 * These tests check the QR encoder's input length limit and its Reed-Solomon error-correction
 * bytes through syndrome checks.
 */
using Xunit;

namespace TorveFen.Tests
{
    public class QrCodeTests
    {
        [Fact]
        public void TooLongTextGivesNull()
        {
            // 78 characters is the longest text accepted.
            Assert.Null(QrCode.Encode(new string('x', 79)));
            Assert.NotNull(QrCode.Encode(new string('x', 78)));
        }

        [Fact]
        public void ReedSolomonCodewordHasZeroSyndromes()
        {
            byte[] data = { 0x40, 0x53, 0x16, 0x86, 0x56, 0x6C };
            byte[] ec = QrCode.RsEncode(data, 7);
            var full = new byte[data.Length + ec.Length];
            data.CopyTo(full, 0); ec.CopyTo(full, data.Length);
            // A valid codeword gives zero at all seven syndromes; flipping one bit must break the
            // first.
            for (int p = 0; p < 7; p++) Assert.Equal(0, QrCode.Syndrome(full, p));
            full[2] ^= 1;
            Assert.NotEqual(0, QrCode.Syndrome(full, 0));
        }
    }
}
