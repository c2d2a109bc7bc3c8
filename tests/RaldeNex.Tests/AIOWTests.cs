/*
 * Drives the running service's AIOW routes against CertAdminClass. Each test makes its own medium
 * folder of users and posts form requests through ServiceFixture. The tests check retCode and
 * data, plus side effects in the medium, the audit log and leftover temporary files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RaldeNex.Model;
using Xunit;

namespace RaldeNex.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time. NewMedium needs this, because it points the
    /// process-wide AIOW_MEDIUM variable at each test's own folder.
    /// </summary>
    [Collection("service")]
    public class AIOWTests
    {
        private const string Password = "medium1";

        /// <summary>
        /// A new medium folder for the AIOW stand-in holding the users "name/id", each an SM2
        /// PKCS#12 protected by the MD5 hash of Password, as the medium keeps them.
        /// </summary>
        private static string NewMedium(params string[] users)
        {
            // A fresh GUID name keeps the media of different tests apart, since no folder is
            // deleted afterwards.
            string medium = Path.Combine(ServiceFixture.Bin, "medium-" + Guid.NewGuid().ToString("N"));
            foreach (string user in users)
            {
                // Example: Wang Wu/200001 gives the folder Wang Wu holding 200001.pfx, whose
                // certificate carries 20000100 (the id plus 00), as the ExportCertAIOW test checks
                // for the serial number.
                string[] nameAndId = user.Split('/');
                Directory.CreateDirectory(Path.Combine(medium, nameAndId[0]));
                File.WriteAllBytes(Path.Combine(medium, nameAndId[0], nameAndId[1] + ".pfx"), ServiceFixture.MakePfx(true, nameAndId[1] + "00", nameAndId[0], Password, false));
            }
            Environment.SetEnvironmentVariable("AIOW_MEDIUM", medium);
            return medium;
        }

        private static Dictionary<string, object> Data(Dictionary<string, object> reply)
        {
            Assert.Equal(0, reply["retCode"]);
            // No *.tmp file may remain in Bin after a successful call.
            Assert.Empty(Directory.GetFiles(ServiceFixture.Bin, "*.tmp"));
            return (Dictionary<string, object>)reply["data"];
        }

        [Fact]
        public void GetUserItemsAIOWListsTheMediumsUsers()
        {
            NewMedium("Wang Wu/200001", "Zhao Liu/200002");

            var reply = ServiceFixture.Post("GetUserItemsAIOW");

            Assert.Equal(0, reply["retCode"]);
            // Sorted before comparing, because the medium's directory listing has no fixed order.
            var items = ((IEnumerable)reply["data"]).Cast<Dictionary<string, object>>().Select(i => i["userId"] + "|" + i["name"] + "|" + i["isAIOW"]).OrderBy(i => i);
            Assert.Equal(new[] { "200001|Wang Wu|True", "200002|Zhao Liu|True" }, items);
        }

        [Fact]
        public void SignAIOWImportsTheMediumsCertificateAndSigns()
        {
            NewMedium("Sun Qi/200011");

            var data = Data(ServiceFixture.Post("SignAIOW", "plainText", "pay", "userId", "200011", "userName", "Sun Qi", "passwd", Password));

            Assert.Equal("200011", data["userId"]);
            Assert.True(new BCX509Certificate(Convert.FromBase64String((string)data["cert"])).Verify(Encoding.UTF8.GetBytes("pay"), Convert.FromBase64String((string)data["signText"])));
            // The first sign imports the medium's user and is logged as IMPTAIOWCER; repeating it
            // with the same id then answers UserExistsError.
            Assert.Contains("UserID=200011 UserName=Sun Qi ActionType=IMPTAIOWCER", ServiceFixture.AuditLog());
            Assert.Equal((int)RetCode.UserExistsError, ServiceFixture.Post("SignAIOW", "plainText", "pay", "userId", "200011", "userName", "Sun Qi", "passwd", Password)["retCode"]);
        }

        [Fact]
        public void SignAIOWCompatibleSignsTheTextFollowedByTheTicks()
        {
            NewMedium("Zhou Ba/200021");

            var data = Data(ServiceFixture.Post("SignAIOWCompatible", "plainText", "pay", "userId", "200021", "userName", "Zhou Ba", "passwd", Password));

            byte[] signed = Convert.FromBase64String((string)data["plainText"]);
            // pay is 3 UTF-8 bytes, so the remaining 8 of the 11 returned bytes are the appended
            // ticks.
            Assert.Equal(11, signed.Length);
            Assert.True(new BCX509Certificate(Convert.FromBase64String((string)data["cert"])).Verify(signed, Convert.FromBase64String((string)data["signText"])));
        }

        [Fact]
        public void ExportCertAIOWExportsTheMediumsCertificate()
        {
            NewMedium("Wu Jiu/200031");

            var data = Data(ServiceFixture.Post("ExportCertAIOW", "userId", "200031", "userName", "Wu Jiu", "passwd", Password, "isGM", "false"));

            Assert.Equal("Wu Jiu", data["name"]);
            // The exported PFX is opened with ServiceFixture.Hash of the password, matching isGM
            // false.
            BCX509Certificate cert = new BCX509Certificate(Convert.FromBase64String((string)data["pfx"]), ServiceFixture.Hash(Password, false));
            Assert.Equal("20003100", cert.GetNameInfo(BCX509Certificate.BCX509NameType.SERIALNUMBER, false));
        }

        [Fact]
        public void ChangePasswordAIOWImportsTheCertificateUnderTheNewPassword()
        {
            NewMedium("Zheng Shi/200041");

            Data(ServiceFixture.Post("ChangePasswordAIOW", "userId", "200041", "userName", "Zheng Shi", "passwd", Password, "newPasswd", "medium2"));

            // CheckPassword without a cert field checks the locally imported user, so the new
            // password succeeds and the old one gives PasswordError.
            Assert.Equal(0, ServiceFixture.Post("CheckPassword", "userId", "200041", "passwd", "medium2")["retCode"]);
            Assert.Equal((int)RetCode.PasswordError, ServiceFixture.Post("CheckPassword", "userId", "200041", "passwd", Password)["retCode"]);
        }

        [Fact]
        public void DeleteCertAIOWRemovesTheUserFromTheMedium()
        {
            string medium = NewMedium("Qian Yi/200051", "Feng Er/200052");

            Data(ServiceFixture.Post("DeleteCertAIOW", "userId", "200051", "userName", "Qian Yi", "passwd", Password));

            Assert.False(File.Exists(Path.Combine(medium, "Qian Yi", "200051.pfx")));
            var items = ((IEnumerable)ServiceFixture.Post("GetUserItemsAIOW")["data"]).Cast<Dictionary<string, object>>();
            Assert.Equal("200052", items.Single()["userId"]);
        }

        [Fact]
        public void TheMediumsFailuresAnswerTheirCodes()
        {
            NewMedium("Chen Shi/200061");
            Func<string, string, Dictionary<string, object>> sign = (userId, passwd) => ServiceFixture.Post("SignAIOW", "lang", "CN", "plainText", "x", "userId", userId, "userName", "Chen Shi", "passwd", passwd);

            // Result 2 from CertAdminClass for a wrong password becomes PasswordError for both
            // signing and deleting.
            Assert.Equal((int)RetCode.PasswordError, sign("200061", "wrong-one")["retCode"]);
            Assert.Equal((int)RetCode.PasswordError, ServiceFixture.Post("DeleteCertAIOW", "userId", "200061", "userName", "Chen Shi", "passwd", "wrong-one")["retCode"]);
            var notOnMedium = ServiceFixture.Post("DeleteCertAIOW", "lang", "CN", "userId", "200069", "userName", "Nobody", "passwd", Password);
            // Result 1 becomes AIOWError, with the medium's reason as retMsg even though lang is
            // CN, and the raw result 1 as data.
            Assert.Equal((int)RetCode.AIOWError, notOnMedium["retCode"]);
            Assert.Equal("user not found", notOnMedium["retMsg"]);
            Assert.Equal(1, notOnMedium["data"]);
            // A userId containing ../ ends in InnerError, and the next assertion shows it leaves
            // no temporary file behind.
            Assert.Equal((int)RetCode.InnerError, sign("../200061", Password)["retCode"]);
            Assert.Empty(Directory.GetFiles(ServiceFixture.Bin, "*.tmp"));

            // A folder that does not exist makes AIOWInitialize fail, and its reason comes back as
            // retMsg.
            Environment.SetEnvironmentVariable("AIOW_MEDIUM", Path.Combine(ServiceFixture.Bin, "no-medium"));
            var noMedium = ServiceFixture.Post("GetUserItemsAIOW");
            Assert.Equal((int)RetCode.AIOWError, noMedium["retCode"]);
            Assert.Equal("AIOW medium not found", noMedium["retMsg"]);
        }
    }
}
