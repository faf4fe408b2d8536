/*
 * Feeds hand-written HTTP messages from memory streams to SignServerRequestParser and checks what
 * it exposes: the method, the path as RequestUrl, host and port, Origin, a response's status line,
 * and the body decoded with its declared charset. The tests also fix which inputs are refused and
 * with which exception: an unsupported method, an unknown path, or a POST without Content-Length.
 */
using System.IO;
using System.Linq;
using System.Text;
using CALVALIN.SignServer.Http.Exceptions;
using CALVALIN.SignServer.Http.Parsing;
using Xunit;

namespace CALVALIN.Tests
{
    public class RequestParserTests
    {
        private static SignServerRequestParser Parse(string head, params byte[] body)
        {
            // The head is encoded as ASCII, but the body bytes are appended raw, so non-ASCII
            // bytes reach the parser undecoded.
            return new SignServerRequestParser(new MemoryStream(Encoding.ASCII.GetBytes(head).Concat(body).ToArray()));
        }

        [Fact]
        public void PostRequestGivesItsHeaderFieldsAndDecodesTheBodyWithItsCharset()
        {
            // Decoded as ISO-8859-1, the bytes 0x61 0xE9 0x62 give "a", "é", "b", whereas a lone
            // 0xE9 is not valid UTF-8, so the expected "aéb" shows the charset parameter is
            // honored.
            var request = Parse("POST /getHash HTTP/1.1\r\nHost: localhost:8090\r\nOrigin: http://page.test\r\n" +
                "Content-Type: text/plain; charset=iso-8859-1\r\nContent-Length: 3\r\n\r\n", 0x61, 0xE9, 0x62);

            Assert.Equal("POST", request.Method);
            Assert.Equal(SignServerRequestParser.RequestUrl.GetHash, request.Url);
            Assert.Equal("localhost", request.Host);
            Assert.Equal(8090, request.Port);
            Assert.Equal("http://page.test", request.Origin);
            Assert.Equal("a\u00e9b", request.Data);
        }

        [Fact]
        public void OptionsIsTakenAsPostAndGetOrOptionsWithoutLengthHasNoBody()
        {
            // OPTIONS is reported as POST; without Content-Length it gets null Data, whereas a
            // POST lacking the header is refused in the last test.
            Assert.Equal("POST", Parse("OPTIONS /getCerts HTTP/1.1\r\nContent-Length: 0\r\n\r\n").Method);
            Assert.Null(Parse("OPTIONS /getSigns HTTP/1.1\r\nHost: localhost\r\n\r\n").Data);
            var certs = Parse("GET /getCerts HTTP/1.1\r\nHost: localhost\r\n\r\n");
            Assert.Equal(SignServerRequestParser.RequestUrl.GetCerts, certs.Url);
            Assert.Null(certs.Data);

            // A Host without a port yields 80, and the bare path "/" maps to Ping.
            var head = "GET / HTTP/1.1\r\nHost: localhost\r\n\r\n";
            var stream = new MemoryStream(Encoding.ASCII.GetBytes(head + "rest"));
            var ping = new SignServerRequestParser(stream);
            Assert.Equal(SignServerRequestParser.RequestUrl.Ping, ping.Url);
            Assert.Equal(80, ping.Port);
            Assert.Null(ping.Data);
            // The stream position equal to the head length shows the parser stopped at the blank
            // line and left "rest" unread.
            Assert.Equal(head.Length, stream.Position);
        }

        [Fact]
        public void ResponseGivesItsStatusLine()
        {
            // A first line that starts with the HTTP version is read as a response, giving
            // StatusCode and StatusMessage.
            var response = Parse("HTTP/1.1 404 Not Found\r\nContent-Length: 2\r\n\r\nno");

            Assert.Equal(404, response.StatusCode);
            Assert.Equal("Not Found", response.StatusMessage);
            Assert.Equal("no", response.Data);
        }

        [Fact]
        public void UnknownMethodPathOrMissingLengthIsRefused()
        {
            Assert.Throws<RequestTypeException>(() => Parse("PUT /getHash HTTP/1.1\r\nContent-Length: 0\r\n\r\n"));
            Assert.Throws<RequestUrlException>(() => Parse("POST /other HTTP/1.1\r\nContent-Length: 0\r\n\r\n"));
            Assert.Throws<RequestTypeException>(() => Parse("POST /getSigns HTTP/1.1\r\nHost: localhost\r\n\r\n"));
        }
    }
}
