using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace WebApiRest.Services.PassStoreKS
{
    /// <summary>
    /// Firma electrónica XAdES-BES de los comprobantes, como la pide el SRI: firma enveloped (ds:Signature al final del
    /// elemento raíz), C14N inclusiva, RSA-SHA1 y tres referencias SHA1: las SignedProperties, el KeyInfo y el comprobante
    /// (#comprobante). La clave y el certificado salen del archivo .p12 del emisor.
    /// </summary>
    public class Signer
    {
        private const string Xades = "http://uri.etsi.org/01903/v1.3.2#";

        /// <summary>Firma el XML de xmlIn y escribe el firmado en xmlOut; falla si el .p12 o su clave no sirven.</summary>
        public Task Sign(string xmlIn, string xmlOut, string p12Path, string p12Password)
        {
            return Task.Run(() =>
            {
                var certificados = new X509Certificate2Collection();
                certificados.Import(p12Path, p12Password, X509KeyStorageFlags.Exportable);
                var certificado = certificados.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey)
                    ?? throw new CryptographicException("El archivo .p12 no tiene un certificado con su clave privada.");
                var documento = new XmlDocument { PreserveWhitespace = true };
                documento.Load(xmlIn);
                documento.DocumentElement.AppendChild(documento.ImportNode(Firmar(documento, certificado), true));
                using (var escritor = XmlWriter.Create(xmlOut, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    documento.Save(escritor);
            });
        }

        private static XmlElement Firmar(XmlDocument documento, X509Certificate2 certificado)
        {
            var id = "Signature" + new Random().Next(100000, 1000000);
            var firma = new FirmaXades(documento) { SigningKey = certificado.GetRSAPrivateKey() };
            firma.Signature.Id = id;
            firma.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            firma.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            firma.KeyInfo = new KeyInfo { Id = id + "-KeyInfo" };
            firma.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            firma.KeyInfo.AddClause(new RSAKeyValue(certificado.GetRSAPublicKey()));
            firma.AddObject(new DataObject(null, null, null, PropiedadesFirmadas(id, certificado)));
            Referencia(firma, "#" + id + "-SignedProperties").Type = "http://uri.etsi.org/01903#SignedProperties";
            Referencia(firma, "#" + id + "-KeyInfo");
            var comprobante = Referencia(firma, "#comprobante");
            comprobante.Id = id + "-Reference-comprobante";
            comprobante.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            firma.ComputeSignature();
            return firma.GetXml();
        }

        private static Reference Referencia(SignedXml firma, string uri)
        {
            var referencia = new Reference(uri) { DigestMethod = SignedXml.XmlDsigSHA1Url };
            firma.AddReference(referencia);
            return referencia;
        }

        /// <summary>xades:QualifyingProperties: hora de la firma, certificado firmante y formato del comprobante.</summary>
        private static XmlElement PropiedadesFirmadas(string id, X509Certificate2 certificado)
        {
            string resumen;
            using (var sha1 = SHA1.Create())
                resumen = Convert.ToBase64String(sha1.ComputeHash(certificado.RawData));
            var propiedades = new XmlDocument();
            propiedades.LoadXml(
                $"<xades:QualifyingProperties xmlns:xades=\"{Xades}\" xmlns:ds=\"{SignedXml.XmlDsigNamespaceUrl}\" Target=\"#{id}\">" +
                $"<xades:SignedProperties Id=\"{id}-SignedProperties\"><xades:SignedSignatureProperties>" +
                $"<xades:SigningTime>{DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)}</xades:SigningTime>" +
                "<xades:SigningCertificate><xades:Cert><xades:CertDigest>" +
                $"<ds:DigestMethod Algorithm=\"{SignedXml.XmlDsigSHA1Url}\"/><ds:DigestValue>{resumen}</ds:DigestValue></xades:CertDigest>" +
                $"<xades:IssuerSerial><ds:X509IssuerName>{SecurityElement.Escape(certificado.Issuer)}</ds:X509IssuerName>" +
                $"<ds:X509SerialNumber>{BigInteger.Parse("0" + certificado.SerialNumber, NumberStyles.HexNumber)}</ds:X509SerialNumber>" +
                "</xades:IssuerSerial></xades:Cert></xades:SigningCertificate></xades:SignedSignatureProperties>" +
                $"<xades:SignedDataObjectProperties><xades:DataObjectFormat ObjectReference=\"#{id}-Reference-comprobante\">" +
                "<xades:Description>contenido comprobante</xades:Description><xades:MimeType>text/xml</xades:MimeType>" +
                "</xades:DataObjectFormat></xades:SignedDataObjectProperties></xades:SignedProperties></xades:QualifyingProperties>");
            return propiedades.DocumentElement;
        }

        /// <summary>
        /// SignedXml que, al firmar, halla el KeyInfo y las SignedProperties (que aún no están en el documento) en una copia
        /// del documento con la firma ya en su lugar, para que su forma canónica sea la misma que verá quien verifique.
        /// </summary>
        private class FirmaXades : SignedXml
        {
            private XmlDocument conFirma;

            public FirmaXades(XmlDocument documento) : base(documento) { }

            public override XmlElement GetIdElement(XmlDocument documento, string id)
            {
                var elemento = base.GetIdElement(documento, id);
                if (elemento != null || documento == conFirma)
                    return elemento;
                if (conFirma == null)
                {
                    conFirma = (XmlDocument)documento.CloneNode(true);
                    var firma = conFirma.CreateElement("Signature", XmlDsigNamespaceUrl);
                    firma.AppendChild(conFirma.ImportNode(KeyInfo.GetXml(), true));
                    foreach (DataObject objeto in Signature.ObjectList)
                        firma.AppendChild(conFirma.ImportNode(objeto.GetXml(), true));
                    conFirma.DocumentElement.AppendChild(firma);
                }
                return base.GetIdElement(conFirma, id);
            }
        }
    }
}
