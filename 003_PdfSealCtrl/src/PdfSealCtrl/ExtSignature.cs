/*
 * Reports the hash and encryption algorithm names for an iTextSharp external signature: "SHA1" and
 * "RSA" while the type is 0, and "SM3" and "SM2" for any other value set through SetSigType.
 */
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace PdfSealCtrl
{
    internal class ExtSignature : iTextSharp.text.pdf.security.IExternalSignature
    {
        /// <summary>
        /// Starts at 0, so the SHA1/RSA pair is reported until SetSigType is called.
        /// </summary>
        int iType = 0;

        public string GetHashAlgorithm()
        {
            if( iType == 0 )
                return "SHA1";
            else
                return "SM3";
        }

        public string GetEncryptionAlgorithm()
        {
            if( iType == 0 )
                return "RSA";
            else
                return "SM2";
        }

        public byte[] Sign( byte[] message )
        {
            return System.Text.Encoding.Default.GetBytes( "" );
        }

        public void SetSigType( int type )
        {
            iType = type;
        }

        public int GetSigType()
        {
            return iType;
        }
    }
}
