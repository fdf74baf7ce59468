using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace UpdateTKSoftware.Tests
{
    static class Firmware
    {
        public const string Password = "_tkfirmware_";

        /// <summary>
        /// Writes a ZIP whose entries are deflated and encrypted with the traditional PKWARE method.
        /// Names use '/' as ZIP files do.
        /// </summary>
        public static void Write(string path, string password, params (string Name, string Text)[] files)
        {
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                zip.Password = password;
                zip.UseZip64 = UseZip64.Off;
                foreach ((string name, string text) in files)
                {
                    zip.PutNextEntry(new ZipEntry(name));
                    byte[] data = Encoding.ASCII.GetBytes(text);
                    zip.Write(data, 0, data.Length);
                }
            }
        }
    }
}
