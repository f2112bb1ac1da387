using pelsaTia.Share;
using Xunit;

namespace pelsaTia.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void PhoneRule()
        {
            Assert.True("13812345678".IsPhoneNumber());
            Assert.False("1381234567".IsPhoneNumber());
        }
    }
}
