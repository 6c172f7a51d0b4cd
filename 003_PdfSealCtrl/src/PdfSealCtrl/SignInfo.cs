/*
 * Holds a settable list of SignInfoData records as its only member.
 */
using System.Collections.Generic;

namespace PdfSealCtrl
{
    class SignInfo
    {
        public List<SignInfoData> signInfos { get; set; }
    }
}
