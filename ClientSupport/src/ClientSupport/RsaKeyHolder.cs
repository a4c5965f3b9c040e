using System.Xml.Serialization;

namespace ClientSupport
{
    static class RsaKeyHolder
    {
        public const string RsaPublicKeyXml = "<RSAKeyValue><Modulus>w93QWhuy+nU0UXVvD+MkenNCOmEDHdDjq57ZNchg/MOkhf7Tzc28aBSFgs2KK62TCu8IkfQSJ0JpYyYZBjGvH/v/RspfrlZwwU6ntExBeMRA9nyCrMPE02nVAVa4d9hDiyhTJsVmjCSB1PiBfFmCy9YwRcjE9LhXDLurBBHwcxSI2unJRhFR/OKU3HmZq3lTNAbtamuZv6+pBIuSCeYUiSHohBMw49Q7yXpR8xUgZuzsRKcJkXxfjUpeBpbT7KkrUu86XHZz7AvvlZUKSaRJwrOMDa6lZO+YneBDJyi6L/2oUw+N4jkMaO5zdnf2499vNTG4fVLLnnv5yRbVcn51dQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }

    enum IpLookupMethod
    {
        Default,
        Primary,
        Alternate,
        Manual,
    }
}
