/*
 * Tests validateXMLSignature against documents signed with certificates built fresh on each run: a
 * root, an intermediate named Signer, and a leaf. Sign embeds an enveloped signature whose key
 * info carries the leaf and the given chain, and Validate captures Trace output while validating.
 * Each test checks both the result and which trace line shows how far validation got. Because the
 * root is generated, even a correct signature fails at pinning, so the signature, chain count,
 * name and pin failures are told apart by their trace messages.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Mono.Security.X509;
using Mono.Security.X509.Extensions;
using xmlSignature;
using Xunit;

public class XmlValidateTests
{
    /// <summary>
    /// Subject name the intermediate must carry to pass the name check; an intermediate with any
    /// other name fails it.
    /// </summary>
    const string Signer = "CN=Sample Client Autoupdate Signer";

    sealed class Issued
    {
        public X509Certificate2 Certificate;
        public RSA Key;
    }

    /// <summary>
    /// Creates a 2048-bit key and a version 3 certificate, valid from a day ago for 30 days,
    /// self-signed when issuer is null and marked as a certificate authority when asked.
    /// </summary>
    static Issued Issue(string subject, Issued issuer, bool authority)
    {
        var key = RSA.Create();
        key.KeySize = 2048;
        var builder = new X509CertificateBuilder(3)
        {
            SerialNumber = Guid.NewGuid().ToByteArray(),
            SubjectName = subject,
            IssuerName = issuer == null ? subject : issuer.Certificate.Subject,
            NotBefore = DateTime.Now.AddDays(-1),
            NotAfter = DateTime.Now.AddDays(30),
            SubjectPublicKey = key,
            Hash = "SHA256",
        };
        if (authority)
            builder.Extensions.Add(new BasicConstraintsExtension { CertificateAuthority = true });
        byte[] der = builder.Sign(issuer == null ? key : issuer.Key);
        return new Issued { Certificate = new X509Certificate2(der), Key = key };
    }

    static string Sign(Issued leaf, params Issued[] chain)
    {
        var doc = new XmlDocument();
        doc.LoadXml("<Update><Version>4.2</Version><Url>https://updates.example/client.msi</Url></Update>");
        var signed = new SignedXml(doc) { SigningKey = leaf.Key };
        // An empty reference URI with the enveloped transform signs the whole document except the
        // signature element appended below.
        var reference = new Reference("");
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signed.AddReference(reference);
        var certificates = new KeyInfoX509Data(leaf.Certificate);
        foreach (var issued in chain)
            certificates.AddCertificate(issued.Certificate);
        signed.KeyInfo = new KeyInfo();
        signed.KeyInfo.AddClause(certificates);
        signed.ComputeSignature();
        doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
        return doc.OuterXml;
    }

    static (bool valid, string trace) Validate(string xml)
    {
        var text = new StringBuilder();
        // The listener is flushed before reading so buffered text reaches the builder, and removed
        // in finally so one test's trace never ends up in another's.
        var listener = new TextWriterTraceListener(new System.IO.StringWriter(text));
        Trace.Listeners.Add(listener);
        try
        {
            bool valid = xmlValidate.validateXMLSignature(xml);
            listener.Flush();
            return (valid, text.ToString());
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }
    }

    /// <summary>
    /// Static initializers run in textual order, and each certificate needs the one before it as
    /// issuer.
    /// </summary>
    static readonly Issued Root = Issue("CN=Test Root", null, true);
    static readonly Issued Intermediate = Issue(Signer, Root, true);
    static readonly Issued Leaf = Issue("CN=Test Leaf", Intermediate, false);

    [Fact]
    public void AGoodSignatureFromAnotherRootStopsAtThePin()
    {
        var (valid, trace) = Validate(Sign(Leaf, Intermediate, Root));
        Assert.False(valid);
        Assert.Contains("CheckSignatureReturningKey return = True", trace);
        Assert.Contains("Certificate Pinning check failed", trace);
    }

    [Fact]
    public void ATamperedDocumentFailsTheSignature()
    {
        // Editing the URL after signing breaks the digest, so validation stops at the signature
        // check and never reaches pinning.
        string xml = Sign(Leaf, Intermediate, Root).Replace("client.msi", "other.msi");
        var (valid, trace) = Validate(xml);
        Assert.False(valid);
        Assert.Contains("CheckSignatureReturningKey return = False", trace);
        Assert.DoesNotContain("Pinning", trace);
    }

    [Fact]
    public void UnsignedOrMalformedDocumentsAreRejected()
    {
        Assert.False(Validate("<Update><Version>4.2</Version></Update>").valid);
        Assert.False(Validate("<Update>").valid);
    }

    [Fact]
    public void AChainOfAnotherLengthFailsTheCount()
    {
        var direct = Issue("CN=Direct Leaf", Root, false);
        // A leaf signed by the root directly gives a two-certificate chain, which the test expects
        // to fail the count check.
        var (valid, trace) = Validate(Sign(direct, Root));
        Assert.False(valid);
        Assert.Contains("Chain element count not valid ,count = 2", trace);
    }

    [Fact]
    public void AnIntermediateOfAnotherNameFailsTheNameCheck()
    {
        var other = Issue("CN=Some Other Signer", Root, true);
        var leaf = Issue("CN=Other Leaf", other, false);
        var (valid, trace) = Validate(Sign(leaf, other, Root));
        Assert.False(valid);
        Assert.Contains("Certificate Name check failed", trace);
    }
}
