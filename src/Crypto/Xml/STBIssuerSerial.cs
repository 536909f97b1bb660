/*
 * Holds an issuer name and certificate serial number taken from an XML signature's key info. The
 * internal constructor rejects null or empty values, but the default struct value leaves both
 * properties null.
 */
using System;

namespace IxriVan.Crypto.Xml
{
    public struct STBIssuerSerial
    {
        private string issuerName;
        private string serialNumber;

        internal STBIssuerSerial(string issuerName, string serialNumber)
        {
            if (issuerName == null || issuerName.Length == 0)
                throw new ArgumentException("Arg_EmptyOrNullString", "issuerName");
            if (serialNumber == null || serialNumber.Length == 0)
                throw new ArgumentException("Arg_EmptyOrNullString", "serialNumber");
            this.issuerName = issuerName;
            this.serialNumber = serialNumber;
        }

        public string IssuerName
        {
            get { return issuerName; }
        }

        public string SerialNumber
        {
            get { return serialNumber; }
        }
    }
}
