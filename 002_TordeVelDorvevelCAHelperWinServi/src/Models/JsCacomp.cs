/*
 * Holds one certificate-key vendor entry, deserialized from the server's JSON list or built from
 * the fallback list.
 */
namespace TordeVel.Dorvevel.CAHelper.WinService2.Models
{
    public class JsCacomp
    {
        public int id { get; set; }
        public string cacode { get; set; }
        /// <summary>
        /// The scan reads only capid and cavid, as hexadecimal product and vendor ids, and uses id
        /// to tell entries apart.
        /// </summary>
        public string capid { get; set; }
        public string cavid { get; set; }
        public string compname { get; set; }
        public string shortname { get; set; }
        public string startname { get; set; }
        public string delfname { get; set; }
        public string deskname { get; set; }
        public string telphone { get; set; }
        public string productCode { get; set; }
        public string fzcomp { get; set; }
        public int delbefore { get; set; }
        public int deleted { get; set; }
        public int status { get; set; }
    }
}
