namespace PdfSealCtrl
{
    /// <summary>
    /// One seal as GetSignInfo and GetSealInfo report it; property names are the serialized keys.
    /// </summary>
    class SignInfoData
    {
        public string fieldName { get; set; }
        public int signType { get; set; }
        public string signer { get; set; }
        public string signTime { get; set; }
        public int page { get; set; }
        public string cert { get; set; }
        public string sealImage { get; set; }
    }
}
