/*
 * Tests of SeldarexHelper.Sign across the document types it handles. SignRefusalTests needs no
 * fixture: every case must throw SeldarexException with an exact message and leave the ref
 * argument as it was. SignDocumentTypeTests uses the shared fixture's key and checks, for each
 * accepted document, the new root name, the signed element's ID, and that the result verifies
 * under SID- plus that ID.
 */
using System;
using System.Xml;
using Xunit;

namespace IxriVan.Tests
{
    public class SignRefusalTests
    {
        /// <summary>
        /// Each case pairs a document with its expected refusal text: an existing Signature child,
        /// an unknown root, missing or empty ID elements, missing ID attributes, a missing kind or
        /// form code, and CVDFormCode 3, which is refused while 1 and 2 are accepted below.
        /// </summary>
        [Theory]
        [InlineData("<GoodsDeclaration><a/><Signature/></GoodsDeclaration>", "XML-документ уже подписан")]
        [InlineData("<Foo xmlns:csdo=\"urn:x\"><csdo:EDocId>1</csdo:EDocId></Foo>", "Неподдерживаемый тип документа: Foo")]
        [InlineData("<Foo/>", "Не удаётся найти элемент <csdo:EDocId> либо <cat_ru:DocumentID>")]
        [InlineData("<DocumentRevocationRequest/>", "Не удаётся найти элемент <RequestInfo>")]
        [InlineData("<WorkProcessExtract/>", "Не удаётся найти элемент <report_by:DocumentID>")]
        [InlineData("<UVD_ZTK/>", "Не удаётся найти элемент <Declarant>")]
        [InlineData("<UVD_ZTK><Declarant/></UVD_ZTK>", "Не удаётся найти элемент <Declarant> c аттрибутом ID")]
        [InlineData("<GuaranteeCertificate/>", "Сертификат обеспечения: не удаётся найти элемент <cat:DocumentID>")]
        [InlineData("<GuaranteeCertificate xmlns:cat=\"urn:x\"><cat:DocumentID/></GuaranteeCertificate>", "Сертификат обеспечения: <cat:DocumentID> пустой")]
        [InlineData("<DocumentsArchiveRequest/>", "Не удаётся найти элемент <Document>")]
        [InlineData("<DocumentsArchiveRequirement><Document/></DocumentsArchiveRequirement>", "Не удаётся найти элемент <Document> c аттрибутом id")]
        [InlineData("<GoodsDeclaration xmlns:csdo=\"urn:x\"><csdo:EDocId>1</csdo:EDocId></GoodsDeclaration>", "Документ в контейнере GoodsDeclaration не содержит элемента <casdo:DeclarationKindCode>")]
        [InlineData("<CustomsValueDeclaration xmlns:csdo=\"urn:x\"><csdo:EDocId>1</csdo:EDocId></CustomsValueDeclaration>", "Документ в контейнере CustomsValueDeclaration не содержит элемента <casdo:CVDFormCode>")]
        [InlineData("<CustomsValueDeclaration xmlns:csdo=\"urn:x\" xmlns:casdo=\"urn:y\"><csdo:EDocId>1</csdo:EDocId><casdo:CVDFormCode>3</casdo:CVDFormCode></CustomsValueDeclaration>", "Неподдерживаемое значение элемента <casdo:CVDFormCode>")]
        public void SignRefusesWithItsMessage(string xml, string message)
        {
            // Kept so the text can be compared after the throw.
            string original = xml;

            var ex = Assert.Throws<SeldarexException>(() => SeldarexHelper.Sign(ref xml));

            Assert.Equal(message, ex.Message);
            // On refusal, xml must still hold the original text.
            Assert.Equal(original, xml);
        }
    }

    [Collection("program")]
    public class SignDocumentTypeTests
    {
        /// <summary>
        /// Declares every prefix the cases use, so each document loads and its prefixed elements
        /// can be found.
        /// </summary>
        private const string Ns = " xmlns:cat_ru=\"urn:a\" xmlns:csdo=\"urn:b\" xmlns:casdo=\"urn:c\" xmlns:cacdo=\"urn:d\" xmlns:cat=\"urn:e\" xmlns:report_by=\"urn:f\"";

        /// <summary>
        /// Each case gives a document, the root name expected after signing, and the signer ID. The
        /// three GoodsDeclaration cases differ in ID element, kind code and a change-details
        /// element, and give TD, KDT and DT; the 32 hex digits of Stat_CU come back as a dashed
        /// 8-4-4-4-12 GUID.
        /// </summary>
        [Theory]
        [InlineData("<DocumentRevocationRequest" + Ns + "><RequestInfo Id=\"R-1\">x</RequestInfo></DocumentRevocationRequest>", "DocumentRevocationRequest", "R-1")]
        [InlineData("<WorkProcessExtract" + Ns + "><Body><report_by:DocumentID>W-1</report_by:DocumentID></Body></WorkProcessExtract>", "WorkProcessExtract", "W-1")]
        [InlineData("<UVD_ZTK" + Ns + "><Declarant ID=\"U-1\">x</Declarant></UVD_ZTK>", "UVD_ZTK", "U-1")]
        [InlineData("<GuaranteeCertificate" + Ns + "><Body><cat:DocumentID>G-1</cat:DocumentID></Body></GuaranteeCertificate>", "GuaranteeCertificate", "G-1")]
        [InlineData("<GoodsDeclaration" + Ns + "><cat_ru:DocumentID>T-1</cat_ru:DocumentID><casdo:DeclarationKindCode>ТТ</casdo:DeclarationKindCode></GoodsDeclaration>", "TD", "T-1")]
        [InlineData("<GoodsDeclaration" + Ns + "><csdo:EDocId>K-1</csdo:EDocId><casdo:DeclarationKindCode>ИМ</casdo:DeclarationKindCode><cacdo:GDCChangeDetails/></GoodsDeclaration>", "KDT", "K-1")]
        [InlineData("<GoodsDeclaration" + Ns + "><csdo:EDocId>D-1</csdo:EDocId><casdo:DeclarationKindCode>ИМ</casdo:DeclarationKindCode></GoodsDeclaration>", "DT", "D-1")]
        [InlineData("<CustomsValueDeclaration" + Ns + "><csdo:EDocId>C-1</csdo:EDocId><casdo:CVDFormCode>1</casdo:CVDFormCode></CustomsValueDeclaration>", "DTC1", "C-1")]
        [InlineData("<CustomsValueDeclaration" + Ns + "><csdo:EDocId>C-2</csdo:EDocId><casdo:CVDFormCode>2</casdo:CVDFormCode></CustomsValueDeclaration>", "DTC2", "C-2")]
        [InlineData("<Stat_CU" + Ns + "><cat_ru:DocumentID>0123456789abcdef0123456789abcdef</cat_ru:DocumentID></Stat_CU>", "SD", "01234567-89ab-cdef-0123-456789abcdef")]
        public void SignPicksContainerAndSignerId(string xml, string container, string signerId)
        {
            // Sign replaces xml with the signed document, whose root now carries the container
            // name.
            Assert.True(SeldarexHelper.Sign(ref xml));

            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal(container, doc.DocumentElement.Name);
            // The reference URI is # plus the signer ID, so it points at the signed element.
            Assert.Equal("#" + signerId, ((XmlElement)doc.GetElementsByTagName("Reference")[0]).GetAttribute("URI"));
            Assert.Equal(0, new Crypto.SignedXml().VerifyXml(xml, "SID-" + signerId, 0));
        }

        [Fact]
        public void DocumentsArchiveRequestGetsANewUpperCaseId()
        {
            string xml = "<DocumentsArchiveRequest><Document id=\"a-1\">x</Document></DocumentsArchiveRequest>";

            Assert.True(SeldarexHelper.Sign(ref xml));

            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // The reference still targets #a-1, while the Document element's id is checked
            // separately below.
            Assert.Equal("PD", doc.DocumentElement.Name);
            Assert.Equal("#a-1", ((XmlElement)doc.GetElementsByTagName("Reference")[0]).GetAttribute("URI"));
            string id = ((XmlElement)doc.GetElementsByTagName("Document")[0]).GetAttribute("id");
            // Parsing id and printing it back in upper case must reproduce it, so id must be a
            // GUID in dashed upper-case form.
            Assert.Equal(Guid.Parse(id).ToString().ToUpper(), id);
        }
    }
}
