using System.Data;
using System.IO;
using Common;

namespace FormSystem.DAL.Forms
{
    /// <summary>
    /// XML词库: the word bank read from the XML file that Mtd.filePathWordBank names.
    /// </summary>
    public class D_WordBank_XML
    {
        public D_WordBank_XML()
        {
        }

        /// <summary>
        /// The word bank is a file, so the connection string is not needed.
        /// </summary>
        public D_WordBank_XML(string connectionString)
        {
        }

        /// <summary>
        /// 是否使用XML词库: true when the word-bank file exists.
        /// </summary>
        public bool IfUseXmlWordBank()
        {
            return !string.IsNullOrEmpty(Mtd.filePathWordBank) && File.Exists(Mtd.filePathWordBank);
        }

        /// <summary>
        /// 读取XML词库: one row per word element, with the columns WordCode, LanguageCode and LanguageText.
        /// </summary>
        public void _ReadXmlToDtMultiWordBank(string path, ref DataTable dtMultiWordBank)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(path);
            dtMultiWordBank = ds.Tables[0];
        }
    }
}
