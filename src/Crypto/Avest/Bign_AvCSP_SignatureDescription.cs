/*
 * Links the Bign_AvCSP key, the HBelt_AvCSP digest and the formatter and deformatter classes by
 * assembly-qualified name, the form SignatureDescription uses to create them.
 */
using System;
using System.Security.Cryptography;

namespace IxriVan.Crypto.Avest
{
    public sealed class Bign_AvCSP_SignatureDescription: SignatureDescription
    {
        public Bign_AvCSP_SignatureDescription()
        {
            // Names without an assembly resolve only within this assembly or mscorlib.
            FormatterAlgorithm = Type.GetType("IxriVan.Crypto.Avest.Bign_AvCSP_SignatureFormatter").AssemblyQualifiedName;
            DeformatterAlgorithm = Type.GetType("IxriVan.Crypto.Avest.Bign_AvCSP_SignatureDeformatter").AssemblyQualifiedName;
            DigestAlgorithm = Type.GetType("IxriVan.Crypto.Avest.HBelt_AvCSP").AssemblyQualifiedName;
            KeyAlgorithm = Type.GetType("IxriVan.Crypto.Avest.Bign_AvCSP").AssemblyQualifiedName;
        }
    }
}
