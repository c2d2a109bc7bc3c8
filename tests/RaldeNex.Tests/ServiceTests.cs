/*
 * Tests post requests through ServiceFixture and check the decoded reply dictionary's retCode,
 * retMsg and data entries. One test compares host info with the local machine's DNS name and
 * network adapters, and the other checks error codes and messages in the language asked.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Xunit;

namespace RaldeNex.Tests
{
    /// <summary>
    /// xUnit runs test classes in the same named collection one at a time, never in parallel.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        [Fact]
        public void GetHostInfoAnswersOverHttpsWithHostNameAndAdapters()
        {
            var reply = ServiceFixture.Post("GetHostInfo", "lang", "EN");

            Assert.Equal(0, reply["retCode"]);
            Assert.Equal("Success", reply["retMsg"]);
            var data = (Dictionary<string, object>)reply["data"];
            Assert.Equal(Dns.GetHostName(), data["hostName"]);
            var adapters = ((IEnumerable)data["macInfos"]).Cast<Dictionary<string, object>>().Select(m => m["id"] + "|" + m["name"] + "|" + m["mac"]);
            // Assert.Equal compares the two sequences element by element, so the reply must list
            // adapters in enumeration order.
            var expected = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.Id + "|" + n.Name + "|" + n.GetPhysicalAddress());
            Assert.Equal(expected, adapters);

            // A bare key and a repeated lang must still be accepted.
            var flagged = ServiceFixture.PostBody("GetHostInfo", "flag&lang=CN&lang=EN", "application/x-www-form-urlencoded");
            Assert.Equal("Success", flagged["retMsg"]);
        }

        [Fact]
        public void FrontAnswersErrorsInTheLanguageAsked()
        {
            var unknownCN = ServiceFixture.Post("NoSuchRoute", "lang", "CN");
            Assert.Equal((int)Model.RetCode.InputError, unknownCN["retCode"]);
            Assert.Equal("输入错误", unknownCN["retMsg"]);

            // With no lang pair, the message comes back in English.
            var unknownEN = ServiceFixture.Post("NoSuchRoute");
            Assert.Equal("Input error", unknownEN["retMsg"]);

            var missingField = ServiceFixture.Post("Sign", "lang", "CN", "userId", "123456");
            Assert.Equal((int)Model.RetCode.InputError, missingField["retCode"]);

            // A JSON body is refused with ContentTypeError.
            var notForm = ServiceFixture.PostBody("GetHostInfo", "{\"lang\":\"CN\"}", "application/json");
            Assert.Equal((int)Model.RetCode.ContentTypeError, notForm["retCode"]);
            Assert.Equal("Content type analyse error", notForm["retMsg"]);
        }
    }
}
