/*
 * Opens an SDK session and sends a customer query whose name has non-ASCII letters. It checks that
 * the request recorded by RequestProcessor2 encodes them and that the parsed answer echoes the
 * request id with status 0. Once the connection is closed, ExecuteQuery returns an empty string.
 */
using System.Threading;
using System.Xml;
using Interop.QBXMLRP2;
using TaskQueue;
using Xunit;

namespace TaskQueue.Tests
{
    public class SdkSessionTests
    {
        [Fact]
        public void J9_QueryGoesOutEncodedAndAnswerComesBack_NothingAfterClose()
        {
            CancellationToken token = CancellationToken.None;
            XmlDocument request = new XmlDocument();
            request.LoadXml("<QBXML><QBXMLMsgsRq onError=\"stopOnError\"><CustomerQueryRq requestID=\"7\"><FullName>Café Zoë</FullName></CustomerQueryRq></QBXMLMsgsRq></QBXML>");

            Assert.True(TQAPI.OpenSDKConnection(ref token));
            string response = TQAPI.ExecuteQuery(request, ref token);

            // 233 and 235 are the Unicode code points of é and ë, written as decimal character
            // references.
            Assert.Contains("<FullName>Caf&#233; Zo&#235;</FullName>", RequestProcessor2.LastRequest);
            XmlDocument answer = new XmlDocument();
            answer.LoadXml(response);
            XmlElement rs = (XmlElement)answer.GetElementsByTagName("CustomerQueryRs")[0];
            Assert.Equal("7", rs.GetAttribute("requestID"));
            Assert.Equal("0", rs.GetAttribute("statusCode"));

            TQAPI.CloseSDKConnection();
            Assert.Equal(string.Empty, TQAPI.ExecuteQuery(request, ref token));
        }
    }
}
