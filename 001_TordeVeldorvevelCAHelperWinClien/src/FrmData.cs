/*
 * Provides a small tool window that loads an XML file's text into a rich text box and writes it
 * back out as a binary file. The text is Base64-encoded into an MdData object together with the
 * current time. The object is then serialized with BinaryFormatter to a file the user picks.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using TordeVel.dorvevel.CAHelper.WinClient.Models;
using TordeVel.dorvevel.CAHelper.WinClient.Utils;
namespace TordeVel.dorvevel.CAHelper.WinClient
{
    public partial class FrmData : Form
    {
        public FrmData()
        {
            InitializeComponent();
        }

        private void toolStripMenuItem1_Click(object sender, EventArgs e)
        {
            OpenFileDialog open = new OpenFileDialog();
            open.Filter = "xml文件|*.xml";
            if (open.ShowDialog() == DialogResult.OK)
            {
                // The file is read as UTF-8, and its full text replaces whatever the box held
                // before.
                using (var sr = new StreamReader(open.FileName, Encoding.UTF8))
                {
                    this.richTextBox1.Text = sr.ReadToEnd();
                }
            }
        }

        private void toolStripMenuItem2_Click(object sender, EventArgs e)
        {
            MdData data = new MdData();
            //Base64编码
            data.Content = SystemHelper.StrToBase64(this.richTextBox1.Text);
            // Timestamp of when the file was generated.
            data.datetime = DateTime.Now;
            SaveFileDialog save = new SaveFileDialog();
            // Default name offered in the save dialog; the user can change it.
            save.FileName = "Interop.test.dll";
            save.Filter = "所有文件|*.*";
            if (save.ShowDialog() == DialogResult.OK)
            {
                string fileName = save.FileName;
                // BinaryFormatter output can only be read back by deserializing it as the same
                // MdData type.
                BinaryFormatter bf = new BinaryFormatter();
                using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
                {
                    bf.Serialize(fileStream, data);
                    fileStream.Dispose();
                }
                MessageBox.Show("已经保存","提示");
            }
        }
    }
}
