/*
 * Checks that AESEncrypt changes a mixed Chinese and ASCII string and that AESDecrypt gives back
 * the same text.
 */
using pelsaTia.Client.Common;
using Xunit;

namespace pelsaTia.Tests
{
    public class EncryptHelperTests
    {
        [Fact]
        public void EncryptThenDecryptGivesPlainText()
        {
            string cipher = EncryptHelper.AESEncrypt("密码Pw123");
            Assert.NotEqual("密码Pw123", cipher);
            Assert.Equal("密码Pw123", EncryptHelper.AESDecrypt(cipher));
        }
    }
}
