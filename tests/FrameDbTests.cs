using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DBLib.Tests
{
    public class FrameDbTests
    {
        // requests to the example application, in System.Web's runtime
        [Fact]
        public void KeepsOneConnectionPerRequest()
        {
            var host = Example.Host.Create(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example")));
            string first = host.Get("connections.axd"), second = host.Get("connections.axd");
            string Instance(string page) => Regex.Match(page, "DBLib ([0-9a-f-]{36}) \\(kept for the request\\)").Groups[1].Value;
            Assert.NotEqual("", Instance(first));
            Assert.NotEqual(Instance(first), Instance(second));
            Assert.Equal(2, Regex.Matches(first, "NLS_SORT = XCZECH_PUNCTUATION").Count);
            Assert.Matches("GetConnectionRtl: trace rows = \\d+\\n.*GetConnectionTS:  trace rows = \\d+", first);
            Assert.Contains("GetConnectionDWH: SQLLib, next id = ", first);
            Assert.Contains("GetConnectionWF:  OracleLibSeq, next id = ", first);
            Assert.Contains("GetConnectionCOV: SQLLib, trace rows = ", second);
            Assert.Equal("works", host.OutsideRequest());
        }
    }
}
