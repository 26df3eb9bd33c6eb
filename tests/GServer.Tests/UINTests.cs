using System.IO;
using GServer;
using Xunit;

namespace GServer.Tests
{
    public class UINTests
    {
        [Fact]
        public void MD5OfTextAndFileAgree()
        {
            Assert.Equal("B04FD23C98500190", UIN.MD5String("abc").ToString());
            Assert.Equal("762A4BBC2A40415D", UIN.MD5String("hello").ToString());
            Assert.Equal(UIN.EmptyUin, UIN.MD5String(""));
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "abc");
                Assert.Equal(UIN.MD5String("abc"), UIN.MD5File(file));
                Assert.Equal(UIN.MD5String("abc"), UIN.MD5Array(new byte[] { 97, 98, 99 }));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
