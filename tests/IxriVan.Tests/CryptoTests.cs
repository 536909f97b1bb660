/*
 * Crypto tests that run against the shared program fixture, which supplies a stub token, a
 * certificate in the user store and the running service. Signed produces a signed copy of a fixed
 * declaration whose DocumentID is V-1, so its signature is found by the selector SID-V-1.
 * HexAndErrorInfoTests needs no fixture.
 */
using System;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using IxriVan.Crypto;
using IxriVan.Crypto.Avest;
using IxriVan.Crypto.CryptoAPI;
using IxriVan.Crypto.Xml;
using Xunit;

namespace IxriVan.Tests
{
    [Collection("program")]
    public class CryptoTests
    {
        private readonly ProgramFixture fixture;

        public CryptoTests(ProgramFixture fixture)
        {
            this.fixture = fixture;
        }

        private static string Signed()
        {
            // Declaring cat_ru keeps the document well formed; Sign replaces xml with the signed
            // text through ref.
            string xml = "<TransitDeclaration xmlns:cat_ru=\"urn:a\"><cat_ru:DocumentID>V-1</cat_ru:DocumentID><Data>Проверка</Data></TransitDeclaration>";
            Assert.True(SeldarexHelper.Sign(ref xml));
            return xml;
        }

        [Fact]
        public void VerifyXmlReportsEachOutcome()
        {
            string xml = Signed();
            var signedXml = new Crypto.SignedXml();

            Assert.Equal((int)ErrorCode.OperationSucceeded, signedXml.VerifyXml(xml, "SID-V-1", (uint)VerifyOptions.CheckCertificate));
            // Changing signed text breaks the digest and returns InvalidSignature as a code rather
            // than throwing.
            Assert.Equal((int)ErrorCode.InvalidSignature, signedXml.VerifyXml(xml.Replace("Проверка", "Подмена"), "SID-V-1", 0));
            Assert.Equal((int)ErrorCode.CannotFindSignatureDataCorrespondingSelector, signedXml.VerifyXml(xml, "SID-X", 0));
            // Empty input counts as a wrong argument, while malformed XML such as an unclosed <a>
            // gives InternalError.
            Assert.Equal((int)ErrorCode.WrongArgument, signedXml.VerifyXml("", "SID-V-1", 0));
            Assert.Equal((int)ErrorCode.InternalError, signedXml.VerifyXml("<a>", "SID-V-1", 0));
        }

        [Fact]
        public void VerifyXmlJudgesTheCertificateNowWhenTheTimeIsUnsigned()
        {
            // Adds a signing time after KeyInfo, outside the signed data. The check must still
            // pass, so a time placed there is not used to judge the certificate.
            string xml = Signed().Replace("</KeyInfo>", "</KeyInfo><Object><SigningTime>2000-01-01T00:00:00Z</SigningTime></Object>");

            Assert.Equal((int)ErrorCode.OperationSucceeded, new Crypto.SignedXml().VerifyXml(xml, "SID-V-1", (uint)VerifyOptions.CheckCertificate));
        }

        [Fact]
        public void VerifyXmlKeepsTheWhitespaceThatWasSigned()
        {
            // PreserveWhitespace keeps the newlines and indentation inside Data, so the digest
            // covers them and verification has to keep them as well.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml("<Doc>\n  <Data ID=\"W-1\">\n    <Item>1</Item>\n  </Data>\n</Doc>");
            var signed = new STBSignedXml(doc);

            // Zero means ComputeSignature succeeded; W-1 is the ID of the element to sign, and the
            // selector below shows that the signature ID becomes SID-W-1.
            Assert.Equal(0, signed.ComputeSignature(CertificateUtils.MtGetValidCertificate(), new[] { "W-1" }, SignatureOptions.IncludeCertificate));
            Assert.Equal((int)ErrorCode.OperationSucceeded, new Crypto.SignedXml().VerifyXml(signed.GetXml(), "SID-W-1", 0));
        }

        [Fact]
        public void SignatureDialogShowsValidStatusAndSigner()
        {
            STBXmlSignature signature = new STBSignedXml(Signed()).Signatures["SID-V-1"];

            new Crypto.SignedXml().DisplayXml("<a>", "SID-V-1", IntPtr.Zero);
            using (var form = new SignedXmlUIForm(signature))
            {
                form.Show();
                // Processes pending window messages so the shown form finishes loading before its
                // controls are read.
                Application.DoEvents();

                Assert.Equal("Эта электронная цифровая подпись действительна.", form.Controls.Find("lblStatus", true)[0].Text);
                Assert.Equal(ProgramFixture.Subject, form.Controls.Find("edName", true)[0].Text);
            }
        }

        [Fact]
        public void HashesDependOnDataAndInitVector()
        {
            Assert.NotNull(CertificateUtils.MtGetValidCertificate());
            byte[] data = { 1, 2, 3 }, other = { 1, 2, 4 }, initVector = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

            using (var hbelt = new HBelt_AvCSP())
            {
                byte[] first = hbelt.ComputeHash(data);
                // Repeated calls on one HBelt_AvCSP instance must give equal hashes, so each
                // ComputeHash starts from fresh state.
                Assert.Equal(first, hbelt.ComputeHash(data));
                Assert.NotEqual(first, hbelt.ComputeHash(other));
            }
            byte[] plain = new STB_1176_1_AvCSP().ComputeHash(data);
            Assert.NotEqual(plain, new STB_1176_1_AvCSP().ComputeHash(other));
            var withInitVector = new STB_1176_1_AvCSP(initVector);
            // An init vector changes the result for the same data, while two instances built with
            // the same vector must agree.
            Assert.NotEqual(plain, withInitVector.ComputeHash(data));
            Assert.Equal(new STB_1176_1_AvCSP(initVector).ComputeHash(data), withInitVector.ComputeHash(data));
        }

        [Fact]
        public void ContainersAreListedWhateverTheirNameLength()
        {
            Assert.NotNull(CertificateUtils.MtGetValidCertificate());
            // Adds a second container with a longer name than user1; the list must hold both, in
            // this order.
            fixture.MakeContainer("user1-second");
            try
            {
                Assert.Equal(new[] { "user1", "user1-second" }, Utils.GetContainersList(AvCSP.StaticProv));
            }
            finally
            {
                // Removes the extra container file from the token folder so that later tests in
                // the shared fixture see only user1.
                System.IO.File.Delete(System.IO.Path.Combine(fixture.Folder, "token", "user1-second"));
            }
        }

        [Fact]
        public void CertificateIsFoundByKeyIdAndBelProIsUsedWhenPreferred()
        {
            Assert.Equal(fixture.Certificate, CertificateUtils.GetCertificate(Utils.GetPublicKeyId(fixture.Certificate)));

            SeldarexHelper.Settings.PreferredProvider = AppSettings.PROV_AVPASS;
            try
            {
                Assert.Equal(fixture.Certificate, CertificateUtils.MtGetValidCertificate());
                // With the BelPro preference, getting a certificate must also switch the provider
                // that AvCSP.seldarexProvider uses.
                Assert.Equal(SeldarexHelper.PROV_AVEST_BEL_PRO_TYPE_NAME, AvCSP.seldarexProvider.ProviderName);
            }
            finally
            {
                // Restored in finally because the settings are shared by every test in the
                // collection.
                SeldarexHelper.Settings.PreferredProvider = AppSettings.PROV_AVBIGN;
            }
        }
    }

    public class HexAndErrorInfoTests
    {
        [Fact]
        public void HexEncodingRules()
        {
            // Whitespace between digits is skipped and a trailing odd digit is dropped, so 1fa
            // gives only 0x1F.
            Assert.Equal(new byte[] { 0x1F, 0xA0 }, Hex.DecodeHexString("1f a0"));
            Assert.Equal(new byte[] { 0x1F }, Hex.DecodeHexString("1fa"));
            // The ToInt and FromInt forms reverse the byte order, so 1F A0 decodes to A0 1F;
            // encoding produces upper case.
            Assert.Equal(new byte[] { 0xA0, 0x1F }, Hex.DecodeHexStringToInt("1F\tA0"));
            Assert.Equal("1FA0", Hex.EncodeHexString(new byte[] { 0x1F, 0xA0 }));
            Assert.Equal("A01F", Hex.EncodeHexStringFromInt(new byte[] { 0x1F, 0xA0 }));
            Assert.Null(Hex.EncodeHexString(null));
        }

        [Fact]
        public void GetErrorInfoMapsEveryCode()
        {
            var signedXml = new Crypto.SignedXml();

            Assert.Equal("Операция завершена успешно", signedXml.GetErrorInfo((int)ErrorCode.OperationSucceeded));
            Assert.Equal("Неверная подпись", signedXml.GetErrorInfo((int)ErrorCode.InvalidSignature));
            Assert.Equal("Операция отменена пользователем", signedXml.GetErrorInfo((int)ErrorCode.OperationCanceled));
            Assert.Equal("Сертификат отозван", signedXml.GetErrorInfo((int)ErrorCode.CertificateRevoked));
            // A code outside the enum, such as -100, gets the generic unknown-error text.
            Assert.Equal("Неизвестная ошибка", signedXml.GetErrorInfo(-100));
            // Every enum value must map to its own message, and none of them may be the
            // unknown-error text.
            var messages = Enum.GetValues(typeof(ErrorCode)).Cast<int>().Select(code => signedXml.GetErrorInfo(code)).ToList();
            Assert.Equal(messages.Count, messages.Distinct().Count());
            Assert.DoesNotContain("Неизвестная ошибка", messages);
        }
    }
}
