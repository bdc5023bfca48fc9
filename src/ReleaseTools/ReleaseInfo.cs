/*
 * Holds release constants as compile-time values: a version string, a key identifier and an RSA
 * public key in the RSAKeyValue XML format.
 */
using System;

namespace ReleaseTools
{
    static class ReleaseInfo
    {
        /// <summary>
        /// Const values are copied into calling assemblies at compile time, so changing one
        /// requires recompiling its users.
        /// </summary>
        public const string Version = "0.29.7";
        public const string KeyId = "4f745e9c17bd3cf510b8343b3c1a41a4407fcf4e3f1ff4f99ac0d336cfb96636";
        /// <summary>
        /// Only Modulus and Exponent are present, so this key holds no private parameters and
        /// cannot sign.
        /// </summary>
        public const string PublicKeyXml = "<RSAKeyValue><Modulus>5j/gz3vRksOwO0TxOTDdiUbHMP1LovklplW7Ote56iUokAJeQp4MWaJETHuPAd7TRLF8plfG8VtWtML3ChzltdXXvrHaM0VkUJ32lLM3H/sx0cF92x0e4RJfFx7o6Zha4vDje6ArrHee1mGSWRYxqeLxKyDusxBN+40Liy3WBejnfPKouHgpl9QRgn3TUy5nUedbHhsMqGnTEx8FStoj9mAa1H0pTjWyGo/o9g8kZJTLuhAaoghlqks6K80PTGnu4hJ9mHn/J0iLjFQmW8jCedqKkmOwLpUhQ+PRYJWrQOsx/tXwa6hTXdD+U84iDrxIuRjjkIEXCXj+j301G794eYIgACyyOR7qaszb9pFDcSoL2km98e9+lhvWobYHibV9K0NtJjnWCGBwDY2r8y1mv4xl0pHYeLmreT595oQc6eOAR6taL6Mg/8GlnrTR2jLimvBxHyvMI9QHTRTy4zWxO1tj9cX9raNfCZjPsteDdMwKrmqVlUMIMfvF0Pu53JjB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
