// Stand-in for the Portable.Licensing NuGet package, which is not served here. A licence is an XML
// document with Type, Expiration and Signature elements; the signature is SHA256withECDSA over the
// document without its Signature element, checked with BouncyCastle. It makes no keys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Security;
using Portable.Licensing.Validation;

namespace Portable.Licensing
{
    public enum LicenseType
    {
        Trial = 1,
        Standard = 2
    }

    public class License
    {
        private readonly XElement xml;

        private License(XElement xml)
        {
            this.xml = xml;
        }

        public static License Load(string xmlString)
        {
            return new License(XElement.Parse(xmlString, LoadOptions.None));
        }

        public LicenseType Type
        {
            get { return (LicenseType)Enum.Parse(typeof(LicenseType), (string)xml.Element("Type") ?? "", false); }
        }

        /// <summary>
        /// Expiration is internal here and is used only by ExpirationDate(), whereas in
        /// Portable.Licensing it is a public property that callers can read.
        /// </summary>
        internal DateTime Expiration
        {
            get { return DateTime.Parse((string)xml.Element("Expiration"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal); }
        }

        internal bool VerifySignature(string publicKey)
        {
            try
            {
                var signed = new XElement(xml);
                var signature = signed.Element("Signature");
                signature.Remove();
                var data = Encoding.UTF8.GetBytes(signed.ToString(SaveOptions.DisableFormatting));
                var signer = SignerUtilities.GetSigner("SHA256withECDSA");
                signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey)));
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(Convert.FromBase64String(signature.Value));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace Portable.Licensing.Validation
{
    public interface IValidationFailure
    {
        string Message { get; }
    }

    internal class ValidationFailure : IValidationFailure
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// The chain that Validate() starts: each check is added in turn, When() puts a condition on the
    /// last one, and AssertValidLicense() runs them and gives the failures.
    /// </summary>
    public class ValidationChain
    {
        private readonly License license;
        private readonly List<Func<License, IValidationFailure>> checks = new List<Func<License, IValidationFailure>>();

        internal ValidationChain(License license)
        {
            this.license = license;
        }

        public ValidationChain ExpirationDate()
        {
            return Add(lic => lic.Expiration < DateTime.UtcNow ? new ValidationFailure { Message = "Licence expired" } : null);
        }

        public ValidationChain Signature(string publicKey)
        {
            return Add(lic => lic.VerifySignature(publicKey) ? null : new ValidationFailure { Message = "Licence signature is not valid" });
        }

        public ValidationChain When(Predicate<License> condition)
        {
            var check = checks[checks.Count - 1];
            checks[checks.Count - 1] = lic => condition(lic) ? check(lic) : null;
            return this;
        }

        public ValidationChain And()
        {
            return this;
        }

        public IEnumerable<IValidationFailure> AssertValidLicense()
        {
            return checks.Select(check => check(license)).Where(failure => failure != null);
        }

        private ValidationChain Add(Func<License, IValidationFailure> check)
        {
            checks.Add(check);
            return this;
        }
    }

    public static class LicenseValidationExtensions
    {
        public static ValidationChain Validate(this License license)
        {
            return new ValidationChain(license);
        }
    }
}
