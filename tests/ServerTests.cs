using System.Net;
using Xunit;
using static Velbezo.Tests.TestServer;

namespace Velbezo.Tests
{
    public class ServerTests
    {
        [Fact]
        public void StartsAndServesAStaticFileWithItsAcceptedType()
        {
            using (var server = new TestServer())
            {
                server.File("hello.txt", "hello world");
                server.Start();

                var response = server.Send("GET", "/hello.txt");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("hello world", Body(response));
                Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
            }
        }
    }
}
